/*
 * The UI keeps chat in a fixed-size history of recycled rows and returns the newest rows with a
 * fade based on age. ChatLog cleans and truncates each message by text elements before storing it.
 * ChatKeyGate stops the chat key from reopening chat until the key has been released.
 * ChatSendLimiter spaces out outgoing sends.
 */
using System;
using System.Collections.Generic;

namespace AILimitCoop.UI;

/// <summary>One chat row. Message is bounded by text elements before it can enter the ring or UI.</summary>
public sealed class ChatLine
{
    public string Name = "Player";
    public string Text = "";
    public uint Accent = 0xBBA579u;
    public double At;
    public float Opacity = 1f;
    /// <summary>
    /// A WrapWidth of -1 with First and Second null means no wrapped layout is cached, and Add
    /// restores this state whenever it reuses a row.
    /// </summary>
    internal float NameWidth, WrapWidth = -1f;
    internal string? First, Second;
}

/// <summary>Fixed-capacity chat history; old buffers and strings become garbage bounded by <see cref="Capacity"/>.</summary>
public sealed class ChatLog
{
    public const int Capacity = 40, MaxLength = 96, ClosedLines = 5, OpenLines = 8;
    public const double VisibleSeconds = 12, FadeSeconds = 2;
    private readonly List<ChatLine> _lines = new(Capacity);
    public int Count => _lines.Count;

    public void Add(string name, uint accent, string text, double now)
    {
        text = CleanMessage(text);
        if (text.Length == 0) return;
        ChatLine line;
        // When the log is full, the oldest row object is removed and refilled, so the history
        // never grows beyond Capacity.
        if (_lines.Count == Capacity) { line = _lines[0]; _lines.RemoveAt(0); }
        else line = new();
        line.Name = PartyPresentation.Clean(name, 24);
        line.Text = text; line.Accent = accent; line.At = now; line.Opacity = 1;
        line.WrapWidth = -1; line.First = line.Second = null;
        _lines.Add(line);
    }

    public void Clear() => _lines.Clear();
    public void Visible(List<ChatLine> into, double now, bool open)
    {
        into.Clear();
        // Only the newest 8 rows (open) or 5 rows (closed) are considered. Closed rows that have
        // fully faded are dropped.
        for (int i = Math.Max(0, _lines.Count - (open ? OpenLines : ClosedLines)); i < _lines.Count; i++)
        {
            var line = _lines[i]; line.Opacity = open ? 1 : Fade(now - line.At);
            if (line.Opacity > 0) into.Add(line);
        }
    }
    /// <summary>
    /// Rows stay fully opaque for 10 seconds, then fade linearly over 2 seconds: at age 11 the
    /// opacity is 0.5, and from 12 on it is 0.
    /// </summary>
    public static float Fade(double age) => age >= VisibleSeconds ? 0 : age <= VisibleSeconds - FadeSeconds ? 1 : (float)((VisibleSeconds - age) / FadeSeconds);
    public static string CleanMessage(string? text, int maxElements = MaxLength)
    {
        if (string.IsNullOrWhiteSpace(text)) return "";
        var result = new System.Text.StringBuilder(Math.Min(text!.Length, maxElements * 2));
        // The iteration works on text elements, so a character built from several chars counts as
        // one toward maxElements.
        var iterator = System.Globalization.StringInfo.GetTextElementEnumerator(text.Trim());
        for (int count = 0; count < maxElements && iterator.MoveNext();)
        {
            string element = iterator.GetTextElement();
            // Any run of control elements becomes a single space, and that space counts toward the
            // limit. A leading run adds nothing.
            if (char.IsControl(element, 0)) { if (result.Length > 0 && result[result.Length - 1] != ' ') { result.Append(' '); count++; } }
            else { result.Append(element); count++; }
        }
        return result.ToString().Trim();
    }
}

/// <summary>Keeps the same key that closed the chat from reopening it on the following frame.</summary>
public sealed class ChatKeyGate
{
    public bool Armed { get; private set; }
    public void Opened() => Armed = false;
    public void Closed() => Armed = false;
    /// <summary>
    /// Armed becomes true only after a frame in which the key is seen released.
    /// </summary>
    public void Observe(bool keyHeld) { if (!keyHeld) Armed = true; }
}

/// <summary>Throttles outgoing chat messages.</summary>
public sealed class ChatSendLimiter
{
    public const double Interval = .35;
    /// <summary>
    /// Negative infinity lets the first TryAcquire succeed. After that, calls made within 0.35
    /// seconds of the last successful one are refused.
    /// </summary>
    private double _last = double.NegativeInfinity;
    public bool TryAcquire(double now)
    {
        if (now - _last < Interval) return false;
        _last = now; return true;
    }
}
