/*
 * Counts every first-chance managed exception in the process, including ones that are caught
 * later. Install attaches the handler only once, however many times it is called.
 */
using System;
using System.Threading;

namespace AILimitCoop.Util;

/// <summary>Counts first-chance managed exceptions across the process.</summary>
internal static class ManagedExceptionCounter
{
    private static long _count;
    private static int _installed;

    public static long Count => Interlocked.Read(ref _count);

    public static void Install()
    {
        if (Interlocked.Exchange(ref _installed, 1) != 0) return;
        AppDomain.CurrentDomain.FirstChanceException += (_, _) => Interlocked.Increment(ref _count);
    }
}
