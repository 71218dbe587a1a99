using System;
using System.Threading;
using System.Threading.Tasks;

namespace PronounGuides;

internal interface IWatchdogMonitor
{
    bool TryReadLabel(out string? p0);
    /// <summary>
    /// The config is passed by readonly reference, not copied.
    /// </summary>
    nint OpenSession(in RemoteVideoState config);
    void CloseHandle(nint p0);
    void ResetHandle(nint p0);
    void ArmWatchdog(nint p0);
    void SetLabel(nint p0, string p1);
    bool TryQuery(nint p0, out TimingSnapshot p1, out string? p2);
    unsafe int ReadBlock(nint p0, ulong p1, byte* p2, nuint p3, out int p4, out int p5, out int p6, out ulong p7);
    int WatchdogPollDelayMs { get; }
    DateTimeOffset UtcNow { get; }
    Task WaitForPollAsync(int p0, CancellationToken p1);
    /// <summary>
    /// Default body returns 0 without reading the buffer, so implementers may leave it out.
    /// </summary>
    unsafe int ProcessFrame(nint p0, short* p1, int p2) => 0;
}
