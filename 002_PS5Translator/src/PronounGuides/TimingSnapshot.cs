/*
 * Unsafe struct of timing counters and 64-bit times, with 256 inline sample bytes.
 */
namespace PronounGuides;

public unsafe struct TimingSnapshot
{
    public int Sequence;
    public int Version;
    public ulong Timestamp;
    public ulong Duration;
    public ulong Deadline;
    public long Offset;
    public int Retries;
    public int Priority;
    public fixed byte Samples[256];
}
