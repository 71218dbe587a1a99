using App;
using PS5Translator.Core.Abstractions;
using ScreenTranslation;
using Support;
using Xunit;

namespace PS5Translator.Tests;

public class SubtitlePipelineTests
{
    // A dark BGRA frame; each rect is filled with the given grey level.
    private static byte[] MakeFrame(int width, int height, byte background, params (int X, int Y, int W, int H, byte Level)[] rects)
    {
        var pixels = new byte[width * height * 4];
        for (var i = 0; i < pixels.Length; i += 4)
        {
            pixels[i] = pixels[i + 1] = pixels[i + 2] = background;
            pixels[i + 3] = 255;
        }

        foreach (var r in rects)
        {
            for (var y = r.Y; y < r.Y + r.H; y++)
            {
                for (var x = r.X; x < r.X + r.W; x++)
                {
                    var o = (y * width + x) * 4;
                    pixels[o] = pixels[o + 1] = pixels[o + 2] = r.Level;
                }
            }
        }

        return pixels;
    }

    // Thin white strokes on black, like a subtitle line.
    private static byte[] MakeSubtitleStrip(int width, int height, int offset = 0)
    {
        var strokes = new List<(int, int, int, int, byte)>();
        for (var x = 20 + offset; x < width - 20; x += 9)
        {
            strokes.Add((x, height / 2 - 8, 3, 16, 250));
        }

        return MakeFrame(width, height, 10, strokes.ToArray());
    }

    [Fact]
    public void OcrCache_FingerprintsSubtitleFrameAndReusesItsText()
    {
        var strip = MakeSubtitleStrip(320, 48);
        var signature = OcrCache.ComputeSignature(strip, 320, 48, 320 * 4);
        var again = OcrCache.ComputeSignature(strip, 320, 48, 320 * 4);
        var blank = OcrCache.ComputeSignature(MakeFrame(320, 48, 10), 320, 48, 320 * 4);
        var other = OcrCache.ComputeSignature(MakeSubtitleStrip(320, 48, 150), 320, 48, 320 * 4);

        Assert.True(signature.HasInk);
        Assert.Equal(signature, again);
        Assert.False(blank.HasInk);
        Assert.NotEqual(signature.Hash, other.Hash);

        var cache = new OcrCache(4, TimeSpan.FromSeconds(1));
        var now = DateTimeOffset.UtcNow;
        cache.Put(signature.Hash, "Kratos: We must go.", now);
        Assert.True(cache.TryGet(again.Hash, out var text, now.AddMilliseconds(500)));
        Assert.Equal("Kratos: We must go.", text);
        Assert.False(cache.TryGet(again.Hash, out _, now.AddSeconds(2)));
    }

    [Fact]
    public void SubtitleRegionDetector_FindsScreenCornersWarpsAndFingerprintsIt()
    {
        const int width = 320, height = 240;
        var frame = MakeFrame(width, height, 20, (64, 48, 192, 144, 230), (100, 100, 60, 8, 30));
        var detector = new SubtitleRegionDetector();

        var detection = detector.Detect(frame, width, height, width * 4);

        Assert.True(detection.Detected);
        Assert.InRange(detection.ScreenQuad.X0, 0.18f, 0.22f);
        Assert.InRange(detection.ScreenQuad.Y0, 0.18f, 0.22f);
        Assert.InRange(detection.ScreenQuad.X2, 0.78f, 0.82f);
        Assert.InRange(detection.ScreenQuad.Y2, 0.78f, 0.82f);
        Assert.InRange(detection.AspectRatio, 1.2, 1.45);

        var buffer = Array.Empty<byte>();
        Assert.True(SubtitleRegionDetector.WarpFrameToBuffer(frame, width, height, width * 4, detection.ScreenQuad, 96, 72, ref buffer, out var homography));
        Assert.True(buffer[(36 * 96 + 5) * 4] > 200);
        var (u, v) = homography.Project(0, 0);
        Assert.InRange(u, detection.ScreenQuad.X0 - 0.001, detection.ScreenQuad.X0 + 0.001);
        Assert.InRange(v, detection.ScreenQuad.Y0 - 0.001, detection.ScreenQuad.Y0 + 0.001);

        var first = new ulong[SubtitleRegionDetector.SignatureCells];
        var second = new ulong[SubtitleRegionDetector.SignatureCells];
        Assert.True(SubtitleRegionDetector.TryComputeSignature(frame, width, height, width * 4, detection.ScreenQuad, first, out var features, 0d, 0d));
        Assert.True(features > 0);
        var changed = MakeFrame(width, height, 20, (64, 48, 192, 144, 230), (80, 60, 160, 120, 30));
        SubtitleRegionDetector.TryComputeSignature(changed, width, height, width * 4, detection.ScreenQuad, second, out _, 0d, 0d);
        Assert.True(SubtitleRegionDetector.ComputeSignatureDistance(first, second) > 0.05);
        Assert.Equal(0d, SubtitleRegionDetector.ComputeScaledQuadDistance(detection.ScreenQuad, detection.ScreenQuad, width, height));
    }

    [Fact]
    public void CoverLayoutCalculator_CentersCoverOnSubtitleText()
    {
        var layout = CoverLayoutCalculator.ComputeCoverLayout(1920, 1080, new NormalizedRect(0.4, 0.8, 0.2, 0.1), null, 400, 60);

        Assert.False(layout.HasSourceBox);
        Assert.Equal(960, layout.CoverRect.Left + layout.CoverRect.Width / 2, 3);
        Assert.Equal(918, layout.CoverRect.Top + layout.CoverRect.Height / 2, 3);
    }

    [Fact]
    public void SpeakerParser_SplitsSpeakerLinesAndRejectsNonSpeakers()
    {
        Assert.True(SpeakerParser.TryParseColonLine("Kratos: We must go.", out var speaker, out var dialogue));
        Assert.Equal(("Kratos", "We must go."), (speaker, dialogue));
        Assert.False(SpeakerParser.TryParseColonLine("Meet me at 10:30 tonight", out _, out _));
        Assert.False(SpeakerParser.TryParseColonLine("I said this. Then: that", out _, out _));

        Assert.True(SpeakerParser.TryParseSpeakerDialogue("[Radio] Mimir: Brother, listen.", out var tag, out speaker, out dialogue));
        Assert.Equal(("[Radio]", "Mimir", "Brother, listen."), (tag, speaker, dialogue));

        Assert.True(SpeakerParser.TryParseSpeakerHeader("ATREUS", "Father, look at this!", null, out var header));
        Assert.Equal("ATREUS", header);
        Assert.False(SpeakerParser.TryParseSpeakerHeader("We should go now.", "Father, look at this!", null, out _));
        Assert.Equal("Atreus: Father, look at this!", SpeakerParser.ExtractSpeaker("Atreus\nFather, look\nat this!", new[] { "Atreus" }));

        Assert.True(SpeakerParser.IsSeparatorLine("— — —"));
        Assert.False(SpeakerParser.IsSeparatorLine("- no -"));
        Assert.True(SpeakerParser.ScoreSpeakerName("Kratos") >= 8);
        Assert.True(SpeakerParser.ScoreSpeakerName("HP 20") < 5);
        Assert.Null(SpeakerParser.CleanDialogueText("-----\n  "));
    }

    [Fact]
    public void FrameHelpers_RejectBadInput()
    {
        Assert.Throws<ArgumentException>(() => OcrCache.ComputeSignature(new byte[16], 64, 64));
        Assert.Throws<ArgumentOutOfRangeException>(() => new OcrCache(0));

        var buffer = Array.Empty<byte>();
        Assert.False(SubtitleRegionDetector.WarpFrameToBuffer(new byte[64 * 64 * 4], 64, 64, 256, default, 10, 10, ref buffer, out _));
        Assert.False(new SubtitleRegionDetector().Detect(MakeFrame(64, 64, 40), 64, 64, 256).Detected);
    }
}
