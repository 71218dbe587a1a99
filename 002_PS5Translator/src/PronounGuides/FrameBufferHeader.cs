/*
 * Unsafe struct with six inline fixed byte buffers totalling 448 bytes, followed by length,
 * offset, version and checksum fields.
 */
namespace PronounGuides;

public unsafe struct FrameBufferHeader
{
    public fixed byte Key[64];
    public fixed byte Payload[128];
    public fixed byte Nonce[64];
    public fixed byte Flags[32];
    public fixed byte Tag[32];
    public fixed byte Mac[128];
    public int Length;
    public int Offset;
    public ushort Version;
    public ushort Checksum;
}
