// Stand-in for Unity's legacy key numbering (UnityEngine.KeyCode, as IMGUI key events carry it) and the
// link between it and the Input System's keys, so the legacy view (Event.keyCode, the loader's Input)
// reads the same keyboard and mouse state the host sets.
using System.Collections.Generic;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Percent = 37, Ampersand = 38, Quote = 39,
        LeftParen = 40, RightParen = 41, Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1 = 49, Alpha2 = 50, Alpha3 = 51, Alpha4 = 52, Alpha5 = 53, Alpha6 = 54, Alpha7 = 55, Alpha8 = 56, Alpha9 = 57,
        Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
        A = 97, B = 98, C = 99, D = 100, E = 101, F = 102, G = 103, H = 104, I = 105, J = 106, K = 107, L = 108, M = 109,
        N = 110, O = 111, P = 112, Q = 113, R = 114, S = 115, T = 116, U = 117, V = 118, W = 119, X = 120, Y = 121, Z = 122,
        LeftCurlyBracket = 123, Pipe = 124, RightCurlyBracket = 125, Tilde = 126, Delete = 127,
        Keypad0 = 256, Keypad1 = 257, Keypad2 = 258, Keypad3 = 259, Keypad4 = 260, Keypad5 = 261, Keypad6 = 262, Keypad7 = 263, Keypad8 = 264, Keypad9 = 265,
        KeypadPeriod = 266, KeypadDivide = 267, KeypadMultiply = 268, KeypadMinus = 269, KeypadPlus = 270, KeypadEnter = 271, KeypadEquals = 272,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276, Insert = 277, Home = 278, End = 279, PageUp = 280, PageDown = 281,
        F1 = 282, F2 = 283, F3 = 284, F4 = 285, F5 = 286, F6 = 287, F7 = 288, F8 = 289, F9 = 290, F10 = 291, F11 = 292, F12 = 293, F13 = 294, F14 = 295, F15 = 296,
        Numlock = 300, CapsLock = 301, ScrollLock = 302, RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306,
        RightAlt = 307, LeftAlt = 308, RightCommand = 309, LeftCommand = 310, LeftWindows = 311, RightWindows = 312, AltGr = 313,
        Help = 315, Print = 316, SysReq = 317, Break = 318, Menu = 319,
        Mouse0 = 323, Mouse1 = 324, Mouse2 = 325, Mouse3 = 326, Mouse4 = 327, Mouse5 = 328, Mouse6 = 329,
        JoystickButton0 = 330, JoystickButton1 = 331, JoystickButton2 = 332, JoystickButton3 = 333, JoystickButton4 = 334,
        JoystickButton5 = 335, JoystickButton6 = 336, JoystickButton7 = 337, JoystickButton8 = 338, JoystickButton9 = 339,
    }
}

namespace UnityEngine.StandIn
{
    /// <summary>Unity's key numbers for the Input System's keys and mouse buttons, both ways.</summary>
    public static class LegacyKeys
    {
        static readonly Dictionary<Key, int> ToCode = new();
        static readonly Dictionary<int, Key> ToKey = new();

        static void Pair(Key key, KeyCode code) { ToCode[key] = (int)code; ToKey[(int)code] = key; }

        static LegacyKeys()
        {
            for (var i = 0; i < 26; i++) Pair(Key.A + i, KeyCode.A + i);
            // The Input System's Key enum puts Digit0 after Digit9, while KeyCode puts Alpha0
            // before Alpha1, so the digits pair by offset from 1 and zero is paired on its own.
            for (var i = 0; i < 9; i++) Pair(Key.Digit1 + i, KeyCode.Alpha1 + i);
            Pair(Key.Digit0, KeyCode.Alpha0);
            for (var i = 0; i < 10; i++) Pair(Key.Numpad0 + i, KeyCode.Keypad0 + i);
            for (var i = 0; i < 12; i++) Pair(Key.F1 + i, KeyCode.F1 + i);
            Pair(Key.Space, KeyCode.Space); Pair(Key.Enter, KeyCode.Return); Pair(Key.Tab, KeyCode.Tab);
            Pair(Key.Backquote, KeyCode.BackQuote); Pair(Key.Quote, KeyCode.Quote); Pair(Key.Semicolon, KeyCode.Semicolon);
            Pair(Key.Comma, KeyCode.Comma); Pair(Key.Period, KeyCode.Period); Pair(Key.Slash, KeyCode.Slash);
            Pair(Key.Backslash, KeyCode.Backslash); Pair(Key.LeftBracket, KeyCode.LeftBracket); Pair(Key.RightBracket, KeyCode.RightBracket);
            Pair(Key.Minus, KeyCode.Minus); Pair(Key.Equals, KeyCode.Equals);
            Pair(Key.LeftShift, KeyCode.LeftShift); Pair(Key.RightShift, KeyCode.RightShift);
            Pair(Key.LeftAlt, KeyCode.LeftAlt); Pair(Key.RightAlt, KeyCode.RightAlt);
            Pair(Key.LeftCtrl, KeyCode.LeftControl); Pair(Key.RightCtrl, KeyCode.RightControl);
            Pair(Key.LeftMeta, KeyCode.LeftWindows); Pair(Key.RightMeta, KeyCode.RightWindows); Pair(Key.ContextMenu, KeyCode.Menu);
            Pair(Key.Escape, KeyCode.Escape); Pair(Key.LeftArrow, KeyCode.LeftArrow); Pair(Key.RightArrow, KeyCode.RightArrow);
            Pair(Key.UpArrow, KeyCode.UpArrow); Pair(Key.DownArrow, KeyCode.DownArrow); Pair(Key.Backspace, KeyCode.Backspace);
            Pair(Key.PageDown, KeyCode.PageDown); Pair(Key.PageUp, KeyCode.PageUp); Pair(Key.Home, KeyCode.Home); Pair(Key.End, KeyCode.End);
            Pair(Key.Insert, KeyCode.Insert); Pair(Key.Delete, KeyCode.Delete); Pair(Key.CapsLock, KeyCode.CapsLock);
            Pair(Key.NumLock, KeyCode.Numlock); Pair(Key.PrintScreen, KeyCode.Print); Pair(Key.ScrollLock, KeyCode.ScrollLock);
            Pair(Key.Pause, KeyCode.Pause); Pair(Key.NumpadEnter, KeyCode.KeypadEnter); Pair(Key.NumpadDivide, KeyCode.KeypadDivide);
            Pair(Key.NumpadMultiply, KeyCode.KeypadMultiply); Pair(Key.NumpadPlus, KeyCode.KeypadPlus);
            Pair(Key.NumpadMinus, KeyCode.KeypadMinus); Pair(Key.NumpadPeriod, KeyCode.KeypadPeriod); Pair(Key.NumpadEquals, KeyCode.KeypadEquals);
        }

        /// <summary>Unity's number for an Input System key; 0 (None) for a key the legacy view lacks.</summary>
        public static int CodeOf(Key key) => ToCode.TryGetValue(key, out var c) ? c : 0;

        /// <summary>The control behind a Unity key number: a keyboard key or a mouse button; null for the rest.</summary>
        public static ButtonControl Control(int code)
        {
            // The keyboard indexer creates a missing key control, so a lookup here also makes that
            // key count toward anyKey and the per-frame commit; a null Keyboard.current gives
            // null.
            if (ToKey.TryGetValue(code, out var key)) return Keyboard.current?[key];
            var mouse = Mouse.current;
            return mouse == null ? null : code switch
            {
                (int)KeyCode.Mouse0 => mouse.leftButton,
                (int)KeyCode.Mouse1 => mouse.rightButton,
                (int)KeyCode.Mouse2 => mouse.middleButton,
                (int)KeyCode.Mouse3 => mouse.backButton,
                (int)KeyCode.Mouse4 => mouse.forwardButton,
                _ => null,
            };
        }
    }
}
