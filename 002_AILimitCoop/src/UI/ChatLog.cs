/*
 * Keeps a bounded, oldest-first list of chat lines and picks which ones to draw. Add cleans and
 * stores messages, Visible returns the newest few and sets each line's opacity from its age, and
 * CleanMessage limits length by text elements. ChatKeyGate and ChatSendLimiter are separate
 * helpers for key handling and send pacing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace AILimitCoop.UI;

public sealed class ChatLine
{
    public string Name = "Player", Text = ""; public uint Accent = 0xBBA579;
    public double At; public float Opacity = 1;
    /// <summary>
    /// Layout cache. Add resets WrapWidth to -1 and clears First and Second, so a reused line is
    /// measured again.
    /// </summary>
    internal float WrapWidth = -1f, NameWidth; internal string First, Second;
}

public sealed class ChatLog
{
    public const int Capacity = 40, MaxLength = 96, ClosedLines = 5, OpenLines = 8;
    public const double VisibleSeconds = 12, FadeSeconds = 2;
    private readonly List<ChatLine> _lines = new List<ChatLine>(Capacity);
    public int Count => _lines.Count;

    public void Add(string name, uint accent, string text, double now)
    {
        text = CleanMessage(text);
        if (text.Length == 0) return;
        // At Capacity the oldest line object is recycled instead of allocated, then moved to the
        // end.
        ChatLine line = _lines.Count == Capacity ? _lines[0] : new ChatLine();
        if (_lines.Count == Capacity) _lines.RemoveAt(0);
        line.Name = PartyPresentation.Clean(name, 24); line.Text = text; line.Accent = accent;
        line.At = now; line.Opacity = 1f; line.WrapWidth = -1f;
        line.First = line.Second = null; _lines.Add(line);
    }

    public void Clear() => _lines.Clear();

    public void Visible(List<ChatLine> into, double now, bool open)
    {
        into.Clear();
        int start = Math.Max(0, _lines.Count - (open ? OpenLines : ClosedLines));
        for (int i = start; i < _lines.Count; i++)
        {
            ChatLine line = _lines[i];
            // Opacity is written onto the stored line itself. With the log open every line is
            // fully opaque, and lines at zero opacity are skipped.
            line.Opacity = open ? 1f : Fade(now - line.At);
            if (line.Opacity > 0f) into.Add(line);
        }
    }

    public static float Fade(double age)
    {
        if (age >= VisibleSeconds) return 0f;
        if (age <= VisibleSeconds - FadeSeconds) return 1f;
        // Example: an age of 11 gives (12 - 11) / 2 = 0.5, and ages up to 10 stay at 1.
        return (float)((VisibleSeconds - age) / FadeSeconds);
    }

    public static string CleanMessage(string text, int maxElements = MaxLength)
    {
        if (string.IsNullOrWhiteSpace(text)) return "";
        var sb = new StringBuilder(Math.Min(text.Length, maxElements * 2));
        var elements = StringInfo.GetTextElementEnumerator(text.Trim());
        int count = 0;
        while (count < maxElements && elements.MoveNext())
        {
            string e = elements.GetTextElement();
            if (char.IsControl(e[0]))
            {
                // Each run of control characters becomes one space, and that space counts toward
                // the limit.
                if (sb.Length > 0 && sb[sb.Length - 1] != ' ') { sb.Append(' '); count++; }
                continue;
            }
            sb.Append(e); count++;
        }
        return sb.ToString().Trim();
    }
}

public sealed class ChatKeyGate
{
    public bool Armed { get; private set; }
    public void Opened() => Armed = false;
    public void Closed() => Armed = false;
    /// <summary>
    /// Armed turns true only once the key is seen released after the last open or close.
    /// </summary>
    public void Observe(bool keyHeld) { if (!keyHeld) Armed = true; }
}

public sealed class ChatSendLimiter
{
    public const double Interval = 0.35;
    double _last = double.NegativeInfinity;
    public bool TryAcquire(double now)
    {
        // The first call always passes. After a send at 1.0, a call at 1.2 is refused and one at
        // 1.4 passes.
        if (now - _last < Interval) return false;
        _last = now; return true;
    }
}
