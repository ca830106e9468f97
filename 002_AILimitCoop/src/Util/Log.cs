/*
 * Log routes every message through LogPrivacy.Redact before it reaches the BepInEx source or the
 * trace file. Nothing is written until Init provides a source.
 */
using System;
using BepInEx.Logging;

namespace AILimitCoop.Util;

/// <summary>Thin wrapper so the rest of the code doesn't depend on ManualLogSource directly.</summary>
public static class Log
{
    private static ManualLogSource? _source;
    public static bool Verbose;
    private static string? _tracePath;

    public static void Init(ManualLogSource source, string? tracePath = null)
    {
        _source = source;
        _tracePath = tracePath;
        if (_tracePath != null)
        {
            // This overwrites any earlier trace file. If writing fails, _tracePath is cleared and
            // Trace does nothing from then on.
            try { System.IO.File.WriteAllText(_tracePath, $"{DateTime.Now:HH:mm:ss.fff} trace start\n"); }
            catch { _tracePath = null; }
        }
    }

    /// <summary>Verbose file-only log (flush per write — survives hard game crashes).</summary>
    public static void Trace(string msg)
    {
        if (_tracePath == null) return;
        try { System.IO.File.AppendAllText(_tracePath, $"{DateTime.Now:HH:mm:ss.fff} {LogPrivacy.Redact(msg)}\n"); }
        catch { }
    }

    public static void Info(string msg) => _source?.LogInfo(LogPrivacy.Redact(msg));
    public static void Msg(string msg) => _source?.LogMessage(LogPrivacy.Redact(msg));
    public static void Warn(string msg) => _source?.LogWarning(LogPrivacy.Redact(msg));
    public static void Error(string msg) => _source?.LogError(LogPrivacy.Redact(msg));
    /// <summary>
    /// The exception's type, message and stack trace are joined into one line, and the whole text
    /// is redacted.
    /// </summary>
    public static void Error(string context, Exception ex) => _source?.LogError(LogPrivacy.Redact($"{context}: {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}"));

    public static void Debug(string msg)
    {
        // Debug lines go out at Info level with a "[dbg]" prefix, and only while Verbose is set.
        if (Verbose) _source?.LogInfo("[dbg] " + LogPrivacy.Redact(msg));
    }
}
