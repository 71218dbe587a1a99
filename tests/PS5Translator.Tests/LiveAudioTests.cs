using DictionaryCatalog;
using Xunit;

namespace PS5Translator.Tests;

public class LiveAudioTests
{
    [Fact]
    public void StereoFloat48kBecomesMono16kPcmChunks()
    {
        var resampler = new PcmResampler(48000, 2, isFloat: true, bitsPerSample: 32, chunkBytes: 6400);
        // 200 ms of stereo float at 48 kHz, both channels at 0.5.
        var input = new byte[9600 * 2 * 4];
        for (int i = 0; i < 9600 * 2; i++)
        {
            BitConverter.TryWriteBytes(input.AsSpan(i * 4, 4), 0.5f);
        }

        var chunks = resampler.Resample(input);

        var chunk = Assert.Single(chunks);
        Assert.Equal(6400, chunk.Length);
        Assert.Equal((short)(0.5f * 32767f), BitConverter.ToInt16(chunk, 100));
    }
}
