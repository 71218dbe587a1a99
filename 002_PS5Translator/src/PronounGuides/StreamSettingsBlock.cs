/*
 * Unsafe struct holding an int seed followed by five inline byte buffers totalling 480 bytes.
 */
namespace PronounGuides;

public unsafe struct StreamSettingsBlock
{
    public int Seed;
    public fixed byte KeyBuffer[64];
    public fixed byte MediumBuffer[128];
    public fixed byte SmallBuffer[16];
    public fixed byte TagBuffer[16];
    public fixed byte LargeBuffer[256];
}
