namespace PronounGuides;

/// <summary>
/// Collects the Date header of server responses so time-limited checks (lease renewal and expiry)
/// do not rely only on the local clock. A server time ahead of the local clock moves the effective
/// "now" forward; a local clock that is ahead is kept as it is, so the effective time is never
/// earlier than the local one.
/// </summary>
public static class DateHeaderSink
{
    /// <summary>Server dates before this are taken as bogus and ignored.</summary>
    private static readonly DateTimeOffset EarliestPlausibleDate = new DateTimeOffset(2024, 1, 1, 0, 0, 0, TimeSpan.Zero);

    private static readonly object Sync = new object();

    private static long observedOffsetSeconds;

    /// <summary>
    /// Records the offset between a response's Date header and the local clock. The device id is
    /// the caller's tag for the reading; one offset is kept for the whole process. Returns false
    /// when there is no date or it is implausible.
    /// </summary>
    public static bool TryApplyObservedTime(DateTimeOffset? serverDate, string? deviceId)
    {
        if (serverDate is not DateTimeOffset date || date < EarliestPlausibleDate)
        {
            return false;
        }
        long offset = date.ToUnixTimeSeconds() - DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        lock (Sync)
        {
            observedOffsetSeconds = offset;
        }
        return true;
    }

    /// <summary>
    /// The effective Unix time for the given local time: moved forward by the last observed server
    /// offset when the server was ahead.
    /// </summary>
    public static long A(DateTimeOffset now)
    {
        long offset;
        lock (Sync)
        {
            offset = observedOffsetSeconds;
        }
        return now.ToUnixTimeSeconds() + Math.Max(0L, offset);
    }
}
