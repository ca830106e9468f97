using BepInEx.Unity.IL2CPP.UnityEngine;

namespace AILimitCoop;

/// <summary>
/// The mod's own keys, read straight from the keyboard. A press is reported once: the same key is
/// polled from BeforeInputUpdate and from Update in one frame, and only the first poll that sees
/// it go down gets it.
/// </summary>
public sealed class KeyEdge
{
    /// <summary>Keys seen down at their last poll; a key leaves the set once a poll sees it up.</summary>
    private readonly HashSet<KeyCode> _down = new HashSet<KeyCode>();

    /// <summary>True once per press of the key, at the first poll that finds it down.</summary>
    public bool Pressed(KeyCode key)
    {
        if (!Held(key))
        {
            _down.Remove(key);
            return false;
        }
        // Add is false while the press was already taken, by this poll's twin or an earlier frame.
        return _down.Add(key);
    }

    /// <summary>Whether the key is down now. Keys with no virtual key (None included) never are.</summary>
    public bool Held(KeyCode key) => ToVirtualKey(key) != 0 && Input.GetKeyInt(key);

    /// <summary>Keys are only acted on while the game window has the focus.</summary>
    public static bool GameHasFocus() => UnityEngine.Application.isFocused;

    /// <summary>
    /// The Windows virtual-key code of a key in Unity's numbering, or 0 for a key this reader
    /// doesn't handle (None, joystick buttons, the left and right mouse buttons are left to the game).
    /// </summary>
    public static int ToVirtualKey(KeyCode key)
    {
        int k = (int)key;
        // Letters a..z (97..122) and digits 0..9 (48..57).
        if (k >= 97 && k <= 122) return 0x41 + (k - 97);
        if (k >= 48 && k <= 57) return 0x30 + (k - 48);
        // Keypad 0..9 (256..265), F1..F15 (282..296), and the mouse's middle, back and forward
        // buttons (Mouse2..Mouse4, 325..327).
        if (k >= 256 && k <= 265) return 0x60 + (k - 256);
        if (k >= 282 && k <= 296) return 0x70 + (k - 282);
        if (k == 325) return 0x04;
        if (k == 326 || k == 327) return 0x05 + (k - 326);
        switch (k)
        {
            case 8: return 0x08;    // Backspace
            case 9: return 0x09;    // Tab
            case 12: return 0x0C;   // Clear
            case 13: return 0x0D;   // Return
            case 19: return 0x13;   // Pause
            case 27: return 0x1B;   // Escape
            case 32: return 0x20;   // Space
            case 39: return 0xDE;   // Quote
            case 44: return 0xBC;   // Comma
            case 45: return 0xBD;   // Minus
            case 46: return 0xBE;   // Period
            case 47: return 0xBF;   // Slash
            case 59: return 0xBA;   // Semicolon
            case 61: return 0xBB;   // Equals
            case 91: return 0xDB;   // LeftBracket
            case 92: return 0xDC;   // Backslash
            case 93: return 0xDD;   // RightBracket
            case 96: return 0xC0;   // BackQuote
            case 127: return 0x2E;  // Delete
            case 266: return 0x6E;  // KeypadPeriod
            case 267: return 0x6F;  // KeypadDivide
            case 268: return 0x6A;  // KeypadMultiply
            case 269: return 0x6D;  // KeypadMinus
            case 270: return 0x6B;  // KeypadPlus
            case 271: return 0x0D;  // KeypadEnter
            case 273: return 0x26;  // UpArrow
            case 274: return 0x28;  // DownArrow
            case 275: return 0x27;  // RightArrow
            case 276: return 0x25;  // LeftArrow
            case 277: return 0x2D;  // Insert
            case 278: return 0x24;  // Home
            case 279: return 0x23;  // End
            case 280: return 0x21;  // PageUp
            case 281: return 0x22;  // PageDown
            case 300: return 0x90;  // Numlock
            case 301: return 0x14;  // CapsLock
            case 302: return 0x91;  // ScrollLock
            case 303: return 0xA1;  // RightShift
            case 304: return 0xA0;  // LeftShift
            case 305: return 0xA3;  // RightControl
            case 306: return 0xA2;  // LeftControl
            case 307: return 0xA5;  // RightAlt
            case 308: return 0xA4;  // LeftAlt
            case 316: return 0x2C;  // Print
            case 319: return 0x5D;  // Menu
            default: return 0;
        }
    }
}
