using App;
using App.Media;
using DictionaryCatalog;
using PronounGuides;
using PS5Translator.Core.Abstractions;
using PS5Translator.Core.LanServer;
using PS5Translator.Core.Modules.ScreenAr;
using PS5Translator.Core.Pipeline;
using PS5Translator.Core.Text;
using PS5Translator.Core.Translation;
using PS5Translator.Core.Vision;
using ScreenTranslation;
using Support;
using Xunit;

namespace PS5Translator.Tests;

public class SubtitlePipelineTests
{
    // A dark BGRA frame; each rect is filled with the given grey level.
    private static byte[] MakeFrame(int width, int height, byte background, params (int X, int Y, int W, int H, byte Level)[] rects)
    {
        // BGRA layout, 4 bytes per pixel; equal B, G and R give a grey, and alpha is set to 255 so
        // every pixel is opaque.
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
                    // Byte offset of pixel (x, y) in a tightly packed row of width * 4 bytes.
                    // Rects must lie inside the frame or this index runs past the array.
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
        // Strokes are 3 px wide on a 9 px pitch and centred vertically. For width 320 and offset 0
        // they start at x = 20, 29, … up to 299. An offset of 150 starts them at 170, so the same
        // strip with a different shape hashes differently.
        for (var x = 20 + offset; x < width - 20; x += 9)
        {
            strokes.Add((x, height / 2 - 8, 3, 16, 250));
        }

        return MakeFrame(width, height, 10, strokes.ToArray());
    }

    // Serves the same picture as numbered frames, as a running capture source does.
    private sealed class TestFrameSource(byte[] pixels, int width, int height) : IFrameSource
    {
        /// <summary>
        /// Every capture gets a new sequence number although the pixels never change, so consumers
        /// see fresh frames rather than a repeat.
        /// </summary>
        private ulong sequence;
        public int Captures;
        public string SourceName => "test-capture";
        public bool IsRunning { get; private set; }
        public Task StartAsync(CancellationToken ct = default) { IsRunning = true; return Task.CompletedTask; }
        public ValueTask<FrameSnapshot> CaptureFrameAsync(ulong frameId, CancellationToken ct = default) => CaptureFrameAsync(frameId, default, ct);
        public ValueTask<FrameSnapshot> CaptureFrameAsync(ulong frameId, NormalizedRect region, CancellationToken ct = default)
        {
            // Interlocked because the pipeline's polling loop calls this from its own thread while
            // the test reads the count.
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
            // The same lines come back for any image; Calls lets a test assert how often OCR
            // actually ran.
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
        public Task<IReadOnlyList<string>> TranslateBatchAsync(IReadOnlyList<string> lines, GameGlossary glossary, string apiKey, string model, string tonePrefix, CancellationToken cancellationToken = default)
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
        // A 5 ms poll keeps the loop fast enough for the 4 s waits below.
        var pipeline = new SubtitlePipeline(frames, ocr, null, new LivePipelineOptions { PollIntervalMs = 5 }, Translator(new() { [source] = vietnamese }));
        // RunContinuationsAsynchronously keeps the test's continuation off the pipeline thread
        // that raises the event.
        var shown = new TaskCompletionSource<SubtitleBroadcastMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        var cleared = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var logged = new List<TranslationLogEntry>();
        // Any message that is not of type "subtitle" counts as the clear sent by ResetAsync.
        pipeline.OnSubtitleReady += m => { if (m.Type == "subtitle") shown.TrySetResult(m); else cleared.TrySetResult(); };
        pipeline.OnTranslationLogged += e => { lock (logged) logged.Add(e); };

        await pipeline.StartAsync(CancellationToken.None);
        Assert.True(frames.IsRunning);
        Assert.True(pipeline.IsRunning);
        var message = await shown.Task.WaitAsync(TimeSpan.FromSeconds(4));

        Assert.Equal(source, message.En);
        Assert.Equal(vietnamese, message.Vi);
        // "ai" is the source tier for text that came from the provider rather than a dictionary.
        Assert.Equal("ai", message.Source);
        Assert.NotNull(message.Box);

        await pipeline.ResetAsync(CancellationToken.None);
        await cleared.Task.WaitAsync(TimeSpan.FromSeconds(2));
        // Exactly one log entry, although the same frame was captured and read many times.
        lock (logged) Assert.Equal(vietnamese, Assert.Single(logged).TranslatedVi);

        await pipeline.StopAsync();
        Assert.False(pipeline.IsRunning);
        // After StopAsync the capture count must stay fixed for 60 ms, showing the loop no longer
        // polls.
        var captures = frames.Captures;
        await Task.Delay(60);
        Assert.Equal(captures, frames.Captures);
    }

    [Fact]
    public async Task LiveSubtitles_OcrFailuresAreReportedRedactedAndTheLoopKeepsPolling()
    {
        var frames = new TestFrameSource(MakeGameFrame(), 640, 360);
        // An empty table means any translation attempt would throw, so only the OCR failure path
        // is exercised.
        var pipeline = new SubtitlePipeline(frames, new FailingOcr(), null, new LivePipelineOptions { PollIntervalMs = 1, EnableRealtimeMenuGuard = false }, Translator(new()));
        var diagnostics = new System.Collections.Concurrent.ConcurrentQueue<string>();
        var three = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        pipeline.OnDiagnosticLogged += d =>
        {
            diagnostics.Enqueue(d);
            // Three diagnostics prove the loop survived at least two failures and kept polling.
            if (diagnostics.Count >= 3) three.TrySetResult();
        };
        // Repeated failures also reach the user as an error status.
        var errorStatus = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        pipeline.OnStatusMessage += s => { if (s.Contains("OCR down")) errorStatus.TrySetResult(); };

        await pipeline.StartAsync(CancellationToken.None);
        await three.Task.WaitAsync(TimeSpan.FromSeconds(4));
        await errorStatus.Task.WaitAsync(TimeSpan.FromSeconds(4));

        await pipeline.StopAsync();
        Assert.True(diagnostics.Count >= 3);
        Assert.All(diagnostics, d => Assert.Contains("OCR down", d));
        // The exception text carries a key-like string; diagnostics keep the error text but must
        // leave that string out.
        Assert.All(diagnostics, d => Assert.DoesNotContain("sk-live-1234567890abcdef", d));
        Assert.True(frames.Captures >= 3);
    }

    [Fact]
    public void TextBlockBuilder_BodyNearTheRightEdgeEndsAtTheFrameEdge()
    {
        var lines = new[] { Line("The gate opens at night.", 356, 100, 40, 16), Line("Bring the lantern here.", 356, 120, 40, 16) };
        // Both lines span x 356..396 on a 400 px frame, so the block ends at 396 / 400 = 0.99.
        // Stride is 400 * 4 = 1600, and the quad covers the whole frame.
        var surface = TextBlockBuilder.BuildRectifiedBlock(lines, new byte[400 * 300 * 4], 400, 300, 1600, new NormalizedQuad(0, 0, 1, 0, 1, 1, 0, 1), Homography.Identity, 1);
        var block = Assert.Single(surface.Blocks);
        Assert.Equal(0.99, block.Bounds.Right, 6);
    }

    [Fact]
    public void TextBlockBuilder_JoinsAContinuationListedBeforeItsLineOnce()
    {
        // The continuation is listed first but sits to the right of "Bring the key" on the same
        // row (x 250 vs 100..240).
        var lines = new[] { Line("and the lantern too.", 250, 100, 150, 20), Line("Bring the key", 100, 100, 140, 20), Line("Nothing else here.", 100, 200, 160, 20) };
        var blocks = TextBlockBuilder.BuildCandidates(lines, new byte[640 * 360 * 4], 640, 360, 2560, 1, null, true).SelectMany(s => s.Blocks).ToList();
        // Single proves the continuation was joined into one block and not also kept as a block of
        // its own.
        var joined = Assert.Single(blocks, b => b.SourceEn.Contains("and the lantern too.", StringComparison.Ordinal));
        Assert.StartsWith("Bring the key", joined.SourceEn, StringComparison.Ordinal);
    }

    private sealed class FailingOcr : IOcrEngine
    {
        public string Name => "failing-ocr";
        public bool IsAvailable => true;
        public Task<OcrResult> RecognizeText(ReadOnlyMemory<byte> bgraPixels, int width, int height, int stride, string language = "en-US", CancellationToken cancellationToken = default)
            => throw new InvalidOperationException("OCR down, key sk-live-1234567890abcdef");
    }

    [Fact]
    public void LiveLog_IgnoresEmptyLinesAndRotationKeepsTheNewestLine()
    {
        var dir = Directory.CreateTempSubdirectory("ps5t-log-").FullName;
        var path = Path.Combine(dir, "live.log");
        // 1020 characters plus a newline nearly fill the 1024-byte limit, so writing "newest line"
        // after it forces a rotation.
        var old = new string('a', 1020) + Environment.NewLine;
        // A flush threshold of 1 writes every line straight to disk, so the file sizes seen by
        // rotation are the real ones.
        using (var log = new RollingFileLogger(path, maxBytes: 1024, flushThresholdChars: 1))
        {
            log.WriteLine("");
            // An empty line is ignored and does not even create the file.
            Assert.False(File.Exists(path));
            log.WriteLine(old.TrimEnd());
            log.WriteLine("newest line");
        }

        Assert.Equal("newest line" + Environment.NewLine, File.ReadAllText(path));
        // The rotated file is the only other file in the folder and holds just the old line.
        Assert.Equal(old, File.ReadAllText(Directory.GetFiles(dir).Single(f => f != path)));
        Directory.Delete(dir, true);
    }

    [Fact]
    public void PacingOverride_ReportsEffectiveModeAndDismissReturnsToAdaptive()
    {
        var pipeline = new SubtitlePipeline(new TestFrameSource(MakeGameFrame(), 640, 360), new TestOcr(), null, null, Translator(new()));
        var modes = new List<SubtitlePacingMode>();
        pipeline.OnEffectivePacingModeChanged += modes.Add;
        var notice = new TypewriterPacingState();

        // The manual override raises the first mode change. Dismissing the notice must then raise
        // a second change back to Adaptive.
        pipeline.SetPacingOverride(SubtitlePacingMode.Manual);
        Assert.Null(notice.ApplyPacingMode(SubtitlePacingMode.Adaptive));
        notice.DismissAndStop(pipeline);

        Assert.Equal(new[] { SubtitlePacingMode.Manual, SubtitlePacingMode.Adaptive }, modes);
        Assert.True(notice.IsDismissedInSession);
        Assert.False(notice.IsActive);
        Assert.Equal(SubtitlePacingMode.Adaptive, pipeline.EffectivePacingMode);
    }

    [Fact]
    public async Task MenuGuard_LocksOnOcrConfirmedMenuScreenAndEvaluateFrameClosesItWhenTheScreenIsGone()
    {
        var now = DateTimeOffset.UtcNow;
        // A bright 192x144 screen with dark bars inside it, like menu rows, on a dark 320x240
        // frame.
        var screen = MakeFrame(320, 240, 20, (64, 48, 192, 144, 230), (80, 60, 150, 10, 30), (80, 90, 110, 10, 30), (80, 120, 160, 10, 30), (80, 150, 90, 10, 30), (200, 170, 40, 12, 60));
        var menu = new FrameSnapshot(screen, 320, 240, 1280, 1, now, null, 0, 0);
        var guard = new MenuGuard();
        var ocr = new TestOcr(Line("Inventory", 20, 20, 120, 20), Line("Settings", 20, 60, 110, 20));

        Assert.True(await guard.ConfirmMenuAsync("Inventory", menu, new TestFrameSource(screen, 320, 240), ocr, "en-US", now, CancellationToken.None));
        Assert.True(guard.IsMenuLocked);

        var gameplay = MakeFrame(320, 240, 20);
        // One frame without the screen is not enough to close; the second, a second later, closes
        // the lock.
        Assert.Equal(MenuGuardTransition.None, guard.EvaluateFrame(new FrameSnapshot(gameplay, 320, 240, 1280, 2, now, null, 0, 0), now.AddSeconds(1), true));
        Assert.Equal(MenuGuardTransition.Close, guard.EvaluateFrame(new FrameSnapshot(gameplay, 320, 240, 1280, 3, now, null, 0, 0), now.AddSeconds(2), true));
        Assert.False(guard.IsMenuLocked);
        // A 64-byte buffer is too small for 320x240; it yields None instead of throwing.
        Assert.Equal(MenuGuardTransition.None, guard.EvaluateFrame(new FrameSnapshot(new byte[64], 320, 240, 1280, 4, now, null, 0, 0), now.AddSeconds(3), true));
    }

    [Fact]
    public async Task MenuOverlayService_TranslatesMenuBoxesAndDismissesWhenTheScreenChanges()
    {
        var ocr = new TestOcr(Line("Continue", 64, 90, 128, 24), Line("Load Game", 64, 180, 160, 24));
        var service = new MenuOverlayService(ocr, Translator(new() { ["Continue"] = "Tiếp tục", ["Load Game"] = "Tải màn chơi" }));
        IReadOnlyList<MenuOverlayBox> raised = null;
        var dismissed = false;
        service.OnMenuBoxesUpdated += b => raised = b;
        service.OnMenuDismissed += () => dismissed = true;
        var menu = new FrameSnapshot(MakeFrame(640, 360, 30, (64, 90, 128, 24, 220), (64, 180, 160, 24, 220)), 640, 360, 2560, 1, DateTimeOffset.UtcNow, null, 0, 0);

        var boxes = await service.TranslateFrameAsync(menu);

        Assert.Equal(new[] { "Tiếp tục", "Tải màn chơi" }, boxes.Select(b => b.TranslatedVi));
        Assert.Same(boxes, raised);
        // Pixel bounds divided by the frame size: 64 / 640 = 0.1, 90 / 360 = 0.25, 128 / 640 =
        // 0.2, 24 / 360.
        Assert.Equal(new NormalizedRect(0.1, 0.25, 0.2, 24 / 360d), boxes[0].NormalizedBounds);
        Assert.True(service.IsMenuOverlayActive);
        // The same frame is unchanged. A bright full frame counts as changed, and that check alone
        // raises OnMenuDismissed.
        Assert.False(service.HasFrameChanged(menu));
        Assert.True(service.HasFrameChanged(new FrameSnapshot(MakeFrame(640, 360, 230), 640, 360, 2560, 2, DateTimeOffset.UtcNow, null, 0, 0)));
        Assert.True(dismissed);
        Assert.False(service.IsMenuOverlayActive);
    }

    [Fact]
    public async Task SurfaceTracker_ProcessFrameAsync_PublishesTranslatedScreenTextOnceTheSceneSettles()
    {
        const int width = 640, height = 360;
        var blank = MakeFrame(width, height, 50);
        // 90 strokes in three rows of 30: x = 180 + (i % 30) * 9, y = 130, 170, 210.
        var page = MakeFrame(width, height, 50, Enumerable.Range(0, 90).Select(i => (180 + i % 30 * 9, 130 + i / 30 * 40, 3, 16, (byte)245)).ToArray());
        var ocr = new TestOcr(Line("The ancient gate opens only at night.", 180, 130, 270, 16), Line("Bring the lantern to the old shrine.", 180, 170, 270, 16));
        var translator = Translator(new() { ["The ancient gate opens only at night."] = "Cổng cổ chỉ mở vào ban đêm.", ["Bring the lantern to the old shrine."] = "Mang đèn lồng đến ngôi đền cũ." });
        var tracker = new SurfaceTracker(ocr, () => translator, () => "test-game", _ => null);
        var snapshots = new List<ScreenSnapshot>();
        tracker.OnSurfacesUpdated += s => { lock (snapshots) snapshots.Add(s); };
        tracker.SetOperationMode(ScreenArOperationMode.Render);

        // Frame 1 is blank and the page repeats after it; the loop stops at the first published
        // snapshot or after 14 frames.
        for (ulong i = 1; i <= 14 && snapshots.Count == 0; i++)
        {
            await tracker.ProcessFrameAsync(new FrameSnapshot(i == 1 ? blank : page, width, height, width * 4, i, DateTimeOffset.UtcNow, null, 0, 0));
            // Awaits the background work started by ProcessFrameAsync so that snapshots.Count is
            // current before the next frame.
            await tracker.GetProcessingTask();
        }

        var blocks = Assert.Single(snapshots).Surfaces.SelectMany(s => s.Blocks).ToList();
        Assert.Equal(new[] { "Cổng cổ chỉ mở vào ban đêm.", "Mang đèn lồng đến ngôi đền cũ." }, blocks.Select(b => b.TranslatedVi));
        Assert.True(tracker.HasLockedSurfaces);
        // A settled page is read once, not once per frame.
        Assert.Equal(1, ocr.Calls);
    }

    [Fact]
    public void CleanAndStabilise_FilterKeepsContrastyDialogueAndStabilizerReleasesOnlyNewText()
    {
        // A 486x68 crop with bright strokes and a "faint" patch at level 20 on a level 12
        // background, which has almost no contrast.
        var frame = new BgraImage(MakeFrame(486, 68, 12, Enumerable.Range(0, 40).Select(i => (74 + i * 9, 23, 3, 16, (byte)250)).Append((20, 48, 60, 12, (byte)20)).ToArray()), 486, 68, 486 * 4);
        var ocr = new OcrResult("We must leave the village before dawn.\nfaint", new[]
        {
            Line("We must leave the village before dawn.", 70, 16, 370, 24),
            Line("faint", 20, 48, 60, 12),
        }, 0.9, "test-ocr");

        // The crop sits at (76, 273) in a 640x360 frame. The dialogue line at x 70 inside it lands
        // near 146 / 640 ≈ 0.23.
        var filtered = App.SubtitleFilter.FilterSubtitleOcr(ocr, frame, new PixelRect(76, 273, 486, 68), 640, 360, false, new SmartOcrFilterOptions());

        Assert.Null(filtered.RejectionReason);
        Assert.Equal("We must leave the village before dawn.", filtered.FilteredText);
        Assert.InRange(filtered.Box.X, 0.22, 0.24);

        ulong sequence = 0;
        var stabilizer = new SubtitleStabilizer2(() => ++sequence);
        var t0 = DateTimeOffset.UtcNow;
        // The same text must repeat across about 600 ms before it is released, here with sequence
        // 1.
        Assert.Null(stabilizer.Process("Hello there.", t0));
        Assert.Null(stabilizer.Process("Hello there.", t0.AddMilliseconds(300)));
        var first = stabilizer.Process("Hello there.", t0.AddMilliseconds(600));
        Assert.Equal(("Hello there.", 1ul), (first?.Text, first?.SequenceId));
        // Text that only grows is held back; the flush later releases just the new tail, not the
        // whole line again.
        Assert.Null(stabilizer.Process("Hello there. Follow me now.", t0.AddMilliseconds(700)));
        var tail = stabilizer.TryFlush(t0.AddMilliseconds(1400));
        Assert.Equal("Follow me now.", tail?.Text);
        // Empty text releases nothing.
        Assert.Null(stabilizer.Process("", t0.AddMilliseconds(1500)));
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
        // The signature depends only on the pixels, so the same strip gives an equal result.
        Assert.Equal(signature, again);
        Assert.False(blank.HasInk);
        Assert.NotEqual(signature.Hash, other.Hash);

        // Holds up to 4 entries, each kept for 1 s: a hit at 500 ms and a miss at 2 s.
        var cache = new OcrCache(4, TimeSpan.FromSeconds(1));
        var now = DateTimeOffset.UtcNow;
        cache.Put(signature.Hash, "Kratos: We must go.", now);
        Assert.True(cache.TryGet(again.Hash, out var text, now.AddMilliseconds(500)));
        Assert.Equal("Kratos: We must go.", text);
        Assert.False(cache.TryGet(again.Hash, out _, now.AddSeconds(2)));

        // 16 bytes cannot hold a 64x64 BGRA frame.
        Assert.Throws<ArgumentException>(() => OcrCache.ComputeSignature(new byte[16], 64, 64));
    }

    [Fact]
    public void SubtitleRegionDetector_FindsScreenCornersWarpsAndFingerprintsIt()
    {
        const int width = 320, height = 240;
        // The bright screen spans x 64..256 and y 48..192, which is 0.2..0.8 of the frame in both
        // axes, with an aspect of 192 / 144 ≈ 1.33.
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
        // Pixel (5, 36) of the 96x72 warp lies inside the bright screen and away from the dark
        // bar.
        Assert.True(buffer[(36 * 96 + 5) * 4] > 200);
        // The homography maps warp coordinate (0, 0) back to the quad's top-left corner in
        // normalised frame coordinates.
        var (u, v) = homography.Project(0, 0);
        Assert.InRange(u, detection.ScreenQuad.X0 - 0.001, detection.ScreenQuad.X0 + 0.001);
        Assert.InRange(v, detection.ScreenQuad.Y0 - 0.001, detection.ScreenQuad.Y0 + 0.001);

        var first = new ulong[SubtitleRegionDetector.SignatureCells];
        var second = new ulong[SubtitleRegionDetector.SignatureCells];
        Assert.True(SubtitleRegionDetector.TryComputeSignature(frame, width, height, width * 4, detection.ScreenQuad, first, out var features, 0d, 0d));
        Assert.True(features > 0);
        var changed = MakeFrame(width, height, 20, (64, 48, 192, 144, 230), (80, 60, 160, 120, 30));
        SubtitleRegionDetector.TryComputeSignature(changed, width, height, width * 4, detection.ScreenQuad, second, out _, 0d, 0d);
        // A large dark block inside the screen must move the signature distance past 0.05.
        Assert.True(SubtitleRegionDetector.ComputeSignatureDistance(first, second) > 0.05);
        Assert.Equal(0d, SubtitleRegionDetector.ComputeScaledQuadDistance(detection.ScreenQuad, detection.ScreenQuad, width, height));

        // A frame without a screen finds none, and an empty quad cannot be warped.
        Assert.False(detector.Detect(MakeFrame(64, 64, 40), 64, 64, 256).Detected);
        var empty = Array.Empty<byte>();
        // The default quad is not a valid screen, so nothing is warped.
        Assert.False(SubtitleRegionDetector.WarpFrameToBuffer(new byte[64 * 64 * 4], 64, 64, 256, default, 10, 10, ref empty, out _));
    }

    [Fact]
    public void CoverLayoutCalculator_CentersCoverOnSubtitleText()
    {
        // The text centre is (0.4 + 0.1) * 1920 = 960 and (0.8 + 0.05) * 1080 = 918; the 400x60
        // cover is centred on it.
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
        // A time such as "10:30" is not a speaker.
        Assert.False(SpeakerParser.TryParseColonLine("Meet me at 10:30 tonight", out _, out _));
        // A colon after a finished sentence does not introduce a speaker.
        Assert.False(SpeakerParser.TryParseColonLine("I said this. Then: that", out _, out _));

        Assert.True(SpeakerParser.TryParseSpeakerDialogue("[Radio] Mimir: Brother, listen.", out var tag, out speaker, out dialogue));
        Assert.Equal(("[Radio]", "Mimir", "Brother, listen."), (tag, speaker, dialogue));

        Assert.True(SpeakerParser.TryParseSpeakerHeader("ATREUS", "Father, look at this!", null, out var header));
        Assert.Equal("ATREUS", header);
        Assert.False(SpeakerParser.TryParseSpeakerHeader("We should go now.", "Father, look at this!", null, out _));
        // A known name on its own line is joined to the wrapped dialogue that follows it.
        Assert.Equal("Atreus: Father, look at this!", SpeakerParser.ExtractSpeaker("Atreus\nFather, look\nat this!", new[] { "Atreus" }));

        Assert.True(SpeakerParser.IsSeparatorLine("— — —"));
        Assert.False(SpeakerParser.IsSeparatorLine("- no -"));
        Assert.True(SpeakerParser.ScoreSpeakerName("Kratos") >= 8);
        Assert.True(SpeakerParser.ScoreSpeakerName("HP 20") < 5);
        Assert.Null(SpeakerParser.CleanDialogueText("-----\n  "));
    }
}
