/*
 * Counts every first-chance managed exception in the current app domain, including ones later
 * caught.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace AILimitCoop.Util;

/// <summary>Diagnostics-only first-chance managed exception counter.</summary>
internal static class ManagedExceptionCounter
{
    static long _count;
    static int _installed;
    public static long Count => Interlocked.Read(ref _count);

    public static void Install()
    {
        // The exchange makes repeated Install calls attach the handler only once.
        if (Interlocked.Exchange(ref _installed, 1) != 0) return;
        AppDomain.CurrentDomain.FirstChanceException += (_, _) => Interlocked.Increment(ref _count);
    }
}
