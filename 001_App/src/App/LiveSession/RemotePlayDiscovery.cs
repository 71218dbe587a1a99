using System;
using System.Diagnostics;

namespace App.LiveSession;

/// <summary>
/// PS5 Remote Play discovery and runtime checks.
/// </summary>
public static partial class RemotePlayDiscovery
{
    /// <summary>How long after the program starts a first Remote Play connection counts as a cold start.</summary>
    public static readonly TimeSpan StartupGrace = TimeSpan.FromSeconds(60);

    private static readonly DateTimeOffset ProcessStartUtc = GetProcessStartUtc();

    /// <summary>
    /// True during the first <see cref="StartupGrace"/> after the program started, while the
    /// Remote Play runtime is still cold and a first frame takes longer to arrive.
    /// </summary>
    public static bool IsWithinStartupGrace(DateTimeOffset nowUtc)
    {
        return nowUtc - ProcessStartUtc < StartupGrace;
    }

    private static DateTimeOffset GetProcessStartUtc()
    {
        try
        {
            using var process = Process.GetCurrentProcess();
            return new DateTimeOffset(process.StartTime.ToUniversalTime(), TimeSpan.Zero);
        }
        catch
        {
            return DateTimeOffset.UtcNow;
        }
    }
}
