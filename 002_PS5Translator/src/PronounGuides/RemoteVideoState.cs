/*
 * Unsafe struct for video stream state: two native-sized pointers, two inline 16-byte buffers,
 * dimensions, stride, bitrate, codec and encoding settings.
 */
using PS5Translator.Core.RemotePlay;

namespace PronounGuides;

public unsafe struct RemoteVideoState
{
    public nint Handle;
    public fixed byte Trailer[16];
    public fixed byte Header[16];
    public int Width;
    public int Height;
    public int Stride;
    public int Bitrate;
    public Ps5VideoCodec Codec;
    public int KeyFrameInterval;
    public int QualityLevel;
    public int Profile;
    public nint Context;
}
