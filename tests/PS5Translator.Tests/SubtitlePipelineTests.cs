using App;
using DictionaryCatalog;
using PronounGuides;
using PS5Translator.Core.Abstractions;
using PS5Translator.Core.LanServer;
using PS5Translator.Core.Pipeline;
using PS5Translator.Core.Translation;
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

    // Serves the same picture as numbered frames, as a running capture source does.
    private sealed class TestFrameSource(byte[] pixels, int width, int height) : IFrameSource
    {
        private ulong sequence;
        public int Captures;
        public string SourceName => "test-capture";
        public bool IsRunning { get; private set; }
        public Task StartAsync(CancellationToken ct = default) { IsRunning = true; return Task.CompletedTask; }
        public ValueTask<FrameSnapshot?> CaptureFrameAsync(ulong frameId, CancellationToken ct = default) => CaptureFrameAsync(frameId, default, ct);
        public ValueTask<FrameSnapshot?> CaptureFrameAsync(ulong frameId, NormalizedRect region, CancellationToken ct = default)
        {
            Interlocked.Increment(ref Captures);
            return ValueTask.FromResult<FrameSnapshot?>(new FrameSnapshot(pixels, width, height, width * 4, ++sequence, DateTimeOffset.UtcNow, null, 0, 0));
        }
    }

    // Reads back fixed lines for any image.
    private sealed class TestOcr(params OcrLine[] lines) : IOcrEngine
    {
        public int Calls;
        public string Name => "test-ocr";
        public bool IsAvailable => true;
        public Task<OcrResult> RecognizeText(ReadOnlyMemory<byte> bgraPixels, int width, int height, int stride, string language = "en-US", CancellationToken cancellationToken = default)
        {
            Interlocked.Increment(ref Calls);
            return Task.FromResult(new OcrResult(string.Join("\n", lines.Select(l => l.Text)), lines, 0.95, Name));
        }
    }

    // A keyless provider that answers from a table, as a local LLM would.
    private sealed class TableProvider(Dictionary<string, string> table) : ITranslationProvider
    {
        public string ProviderId => "table";
        public bool RequiresApiKey => false;
        public IReadOnlyList<string> DefaultModelChain => new[] { "table-model" };
        public Task<string> TranslateAsync(TranslationRequest request, string apiKey, string model, CancellationToken cancellationToken = default)
            => Task.FromResult(table[request.SourceText]);
        public Task<IReadOnlyList<string>> TranslateBatchAsync(IReadOnlyList<string> lines, GameGlossary glossary, string apiKey, string model, string? tonePrefix, CancellationToken cancellationToken = default)
            => Task.FromResult<IReadOnlyList<string>>(lines.Select(l => table[l]).ToArray());
    }

    private static TranslationService Translator(Dictionary<string, string> table)
        => new(new RetryAwareKeyRotator(), new ITranslationProvider[] { new TableProvider(table) });

    private static OcrLine Line(string text, int x, int y, int w, int h) => new(text, new PixelRect(x, y, w, h), Array.Empty<OcrWord>());

    // A 640x360 game frame with a subtitle line of white strokes in the default subtitle area.
    private static byte[] MakeGameFrame() => MakeFrame(640, 360, 12, Enumerable.Range(0, 40).Select(i => (150 + i * 9, 296, 3, 16, (byte)250)).ToArray());

    [Fact]
    public async Task LiveSubtitles_StartReadsFramesTranslatesAndPublishes_ResetClears_StopEnds()
    {
        const string source = "We must leave the village before dawn.";
        const string vietnamese = "Chúng ta phải rời làng trước bình minh.";
        var frames = new TestFrameSource(MakeGameFrame(), 640, 360);
        var ocr = new TestOcr(Line(source, 70, 16, 340, 22));
        var pipeline = new SubtitlePipeline(frames, ocr, null, new LivePipelineOptions { PollIntervalMs = 5 }, Translator(new() { [source] = vietnamese }));
        var shown = new TaskCompletionSource<SubtitleBroadcastMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        var cleared = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var logged = new List<TranslationLogEntry>();
        pipeline.OnSubtitleReady += m => { if (m.Type == "subtitle") shown.TrySetResult(m); else cleared.TrySetResult(); };
        pipeline.OnTranslationLogged += e => { lock (logged) logged.Add(e); };

        await pipeline.StartAsync(CancellationToken.None);
        Assert.True(frames.IsRunning);
        Assert.True(pipeline.IsRunning);
        var dbg = new System.Collections.Concurrent.ConcurrentQueue<string>();
        pipeline.OnDiagnosticLogged += d => dbg.Enqueue("D:" + d);
        pipeline.OnStatusMessage += d => dbg.Enqueue("S:" + d);
        if (await Task.WhenAny(shown.Task, Task.Delay(3000)) != shown.Task) Assert.Fail($"DBG captures={frames.Captures} ocr={ocr.Calls} {string.Join(" | ", dbg)}");
        var message = await shown.Task.WaitAsync(TimeSpan.FromSeconds(4));

        Assert.Equal(source, message.En);
        Assert.Equal(vietnamese, message.Vi);
        Assert.Equal("ai", message.Source);
        Assert.NotNull(message.Box);
        Assert.Equal(vietnamese, Assert.Single(logged).TranslatedVi);

        await pipeline.ResetAsync(CancellationToken.None);
        await cleared.Task.WaitAsync(TimeSpan.FromSeconds(2));

        await pipeline.StopAsync();
        Assert.False(pipeline.IsRunning);
        var captures = frames.Captures;
        await Task.Delay(60);
        Assert.Equal(captures, frames.Captures);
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
