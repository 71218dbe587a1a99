/*
 * Runs OCR over a captured frame, groups the recognized lines into phrase boxes and translates
 * them. Results go out through events and, when a LAN hub is running, as a subtitle broadcast.
 * TranslateFrameAsync stores a coarse luminance fingerprint and marks the menu active before
 * translating. It publishes dictionary hits early, then publishes every box once the batch
 * translation finishes. HasFrameChanged compares later frames with that fingerprint and calls
 * Reset once they differ enough; Reset clears the state, raises OnMenuDismissed and broadcasts a
 * clear.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using App;
using DictionaryCatalog;
using PS5Translator.Core.Abstractions;
using PS5Translator.Core.Dictionary;
using PS5Translator.Core.LanServer;
using PS5Translator.Core.Pipeline;
using PS5Translator.Core.Translation;
using Support;

namespace PronounGuides;

/// <summary>
/// Menu / UI overlay. Capture-then-full-OCR;
/// translates whole phrase boxes through the normal game translator path.
/// </summary>
public sealed class MenuOverlayService
{
    private readonly IOcrEngine _ocr;
    private readonly TranslationService _translator;
    private readonly IDictionaryIndex? _dictionary;
    /// <summary>
    /// SetLanServer can swap this at any time, so each use first copies it to a local; the
    /// IsRunning check and the broadcast then act on the same instance.
    /// </summary>
    private volatile ClientHub? _lanServer;

    /// <summary>
    /// Becomes true only after a frame yields at least one phrase box. Reset clears it together
    /// with _lastFingerprint.
    /// </summary>
    private bool _menuActive;
    private byte[]? _lastFingerprint;

    public event Action<IReadOnlyList<MenuOverlayBox>>? OnMenuBoxesUpdated;
    public event Action? OnMenuDismissed;

    public bool IsMenuOverlayActive => _menuActive;

    public MenuOverlayService(
        IOcrEngine ocr,
        TranslationService translator,
        IDictionaryIndex? dictionary = null,
        ClientHub? lanServer = null)
    {
        _ocr = ocr;
        _translator = translator;
        _dictionary = dictionary;
        _lanServer = lanServer;
    }

    public void SetLanServer(ClientHub? lanServer)
    {
        _lanServer = lanServer;
    }

    public async Task<IReadOnlyList<MenuOverlayBox>> TranslateFrameAsync(
        FrameSnapshot snapshot,
        string translationProfile = "default",
        GameGlossary? glossary = null,
        string sourceLanguage = "en-US",
        string targetLanguage = "Vietnamese",
        CancellationToken cancellationToken = default)
    {
        OcrResult ocr = await _ocr.RecognizeText(
            snapshot.BgraPixels,
            snapshot.Width,
            snapshot.Height,
            snapshot.Stride,
            sourceLanguage,
            cancellationToken);

        // A frame with no text dismisses any overlay still showing from an earlier frame.
        if (ocr.Lines.Count == 0)
        {
            Reset();
            return Array.Empty<MenuOverlayBox>();
        }

        List<(string Text, PixelRect Bounds)> boxes = BuildMenuPhraseBoxes(ocr.Lines);
        if (boxes.Count == 0)
        {
            Reset();
            return Array.Empty<MenuOverlayBox>();
        }

        // The fingerprint and active flag are set before any await. A change detected during
        // translation can then reset the state, and the check after the batch call drops the stale
        // results.
        _lastFingerprint = BuildMenuFingerprint(snapshot.BgraPixels, snapshot.Width, snapshot.Height, snapshot.Stride);
        _menuActive = true;

        // Colors are sampled once per box, index-aligned with boxes, and reused by both the
        // dictionary pass and the final pass.
        var menuColors = new (RgbaColor Bg, RgbaColor Fg)[boxes.Count];
        for (int c = 0; c < boxes.Count; c++)
        {
            menuColors[c] = TextImageProcessor.DetectTextColors(
                snapshot.BgraPixels,
                snapshot.Width,
                snapshot.Height,
                snapshot.Stride,
                boxes[c].Bounds);
        }

        if (_dictionary is not null)
        {
            // Only boxes with a Found, non-blank entry are included, so this list can be partial.
            // The later OnMenuBoxesUpdated call carries every box.
            List<MenuOverlayBox> fastPath = new();
            for (int i = 0; i < boxes.Count; i++)
            {
                var dictHit = _dictionary.Lookup(boxes[i].Text);
                if (dictHit.Status != DictionaryLookupStatus.Found || string.IsNullOrWhiteSpace(dictHit.Translation))
                {
                    continue;
                }

                fastPath.Add(ToMenuOverlayBox(
                    snapshot.Width,
                    snapshot.Height,
                    boxes[i].Bounds,
                    boxes[i].Text,
                    dictHit.Translation,
                    menuColors[i],
                    "dictionary-game"));
            }

            if (fastPath.Count > 0)
            {
                OnMenuBoxesUpdated?.Invoke(fastPath);
            }
        }

        // Every box is sent to the batch, including dictionary hits. Results are read by index, so
        // they must line up one-to-one with sources.
        string[] sources = boxes.Select(static b => b.Text).ToArray();
        IReadOnlyList<TranslationResult> results;
        try
        {
            results = await _translator.TranslateBatchAsync(sources, translationProfile, glossary, targetLanguage, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Only cancellation clears the overlay state here; other exceptions propagate and
            // leave the menu marked active.
            Reset();
            throw;
        }

        if (!_menuActive)
        {
            return Array.Empty<MenuOverlayBox>();
        }

        var boxesOut = new List<MenuOverlayBox>(boxes.Count);
        for (int i = 0; i < boxes.Count; i++)
        {
            boxesOut.Add(ToMenuOverlayBox(
                snapshot.Width,
                snapshot.Height,
                boxes[i].Bounds,
                boxes[i].Text,
                results[i].TranslatedText,
                menuColors[i],
                results[i].SourceTier));
        }

        OnMenuBoxesUpdated?.Invoke(boxesOut);

        ClientHub? lan = _lanServer;
        if (lan is not null && lan.IsRunning)
        {
            // Colors are sent as #RRGGBB with alpha dropped; for example R=255, G=128, B=0 becomes
            // "#FF8000".
            SubtitleOverlayBoxDto[] overlayDtos = boxesOut.Select(static b => new SubtitleOverlayBoxDto(
                b.NormalizedBounds.X,
                b.NormalizedBounds.Y,
                b.NormalizedBounds.Width,
                b.NormalizedBounds.Height,
                b.TranslatedVi,
                $"#{b.BackgroundColor.R:X2}{b.BackgroundColor.G:X2}{b.BackgroundColor.B:X2}",
                $"#{b.ForegroundColor.R:X2}{b.ForegroundColor.G:X2}{b.ForegroundColor.B:X2}")).ToArray();

            await lan.BroadcastSubtitle(SubtitleBroadcastMessage.Subtitle(
                0,
                null,
                string.Empty,
                string.Empty,
                targetLanguage,
                overlayDtos), cancellationToken);
        }

        return boxesOut;
    }

    /// <summary>
    /// Compares the current frame with the fingerprint stored by TranslateFrameAsync and returns
    /// true at most once per activation, because Reset clears that state.
    /// </summary>
    public bool HasFrameChanged(FrameSnapshot snapshot, double threshold = 14.0)
    {
        byte[] fingerprint = BuildMenuFingerprint(
            snapshot.BgraPixels,
            snapshot.Width,
            snapshot.Height,
            snapshot.Stride);

        if (!_menuActive || _lastFingerprint is null)
        {
            return false;
        }

        if (fingerprint.Length != _lastFingerprint.Length)
        {
            return false;
        }

        long diff = 0;
        for (int i = 0; i < fingerprint.Length; i++)
        {
            diff += Math.Abs(fingerprint[i] - _lastFingerprint[i]);
        }

        // This is the mean absolute luma difference per grid cell on a 0–255 scale. If every one
        // of the 576 cells moved by 20, avg is 20, which meets the default 14 and resets the
        // overlay.
        double avg = diff / (double)fingerprint.Length;
        if (avg < threshold)
        {
            return false;
        }

        Reset();
        return true;
    }

    public void Reset()
    {
        // Repeated calls are harmless: only the first call after activation raises OnMenuDismissed
        // and broadcasts a clear.
        if (!_menuActive)
        {
            return;
        }

        _menuActive = false;
        _lastFingerprint = null;
        OnMenuDismissed?.Invoke();

        ClientHub? lan = _lanServer;
        if (lan is not null && lan.IsRunning)
        {
            // The clear broadcast is not awaited and has no cancellation, so its failures are not
            // observed here.
            _ = lan.BroadcastSubtitle(SubtitleBroadcastMessage.Clear(0), CancellationToken.None);
        }
    }

    /// <summary>
    /// Drops lines whose trimmed text is shorter than two characters, then sorts them top-to-bottom
    /// and left-to-right. Each line is joined to the most recent box it fits under, or else starts
    /// a new box.
    /// </summary>
    private static List<(string Text, PixelRect Bounds)> BuildMenuPhraseBoxes(IReadOnlyList<OcrLine> lines)
    {
        List<OcrLine> ordered = lines
            .Where(static l => !string.IsNullOrWhiteSpace(l.Text) && l.Text.Trim().Length >= 2)
            .OrderBy(static l => l.Bounds.Y)
            .ThenBy(static l => l.Bounds.X)
            .ToList();

        var boxes = new List<(string Text, PixelRect Bounds)>();
        foreach (OcrLine line in ordered)
        {
            string text = line.Text.Trim();
            bool merged = false;

            for (int i = boxes.Count - 1; i >= 0; i--)
            {
                (string prevText, PixelRect prev) = boxes[i];
                int yGap = line.Bounds.Y - (prev.Y + prev.Height);
                int xGap = Math.Abs(line.Bounds.X - prev.X);
                // The height is floored at 12 px so tiny OCR lines still get workable merge
                // tolerances.
                int lineHeight = Math.Max(12, line.Bounds.Height);

                // To merge, the vertical gap must lie between -4 and 0.65 line heights and the
                // left edges must be within 1.2 line heights. The previous box must also be wider
                // than 4 line heights. For a 20 px line that is a gap up to 13, an x offset up to
                // 24 and a width above 80, so short labels never absorb the line below.
                if (yGap < -4 || yGap > lineHeight * 0.65 || xGap > lineHeight * 1.2 || prev.Width <= lineHeight * 4)
                {
                    continue;
                }

                int x = Math.Min(prev.X, line.Bounds.X);
                int y = Math.Min(prev.Y, line.Bounds.Y);
                int right = Math.Max(prev.X + prev.Width, line.Bounds.X + line.Bounds.Width);
                int bottom = Math.Max(prev.Y + prev.Height, line.Bounds.Y + line.Bounds.Height);
                // The box grows to the union rectangle, so it can go on absorbing later lines of
                // the same paragraph.
                boxes[i] = (prevText + " " + text, new PixelRect(x, y, right - x, bottom - y));
                merged = true;
                break;
            }

            if (!merged)
            {
                boxes.Add((text, line.Bounds));
            }
        }

        return boxes;
    }

    private static MenuOverlayBox ToMenuOverlayBox(
        int width,
        int height,
        PixelRect bounds,
        string sourceEn,
        string translatedVi,
        (RgbaColor Bg, RgbaColor Fg) colors,
        string translationTier)
    {
        // Bounds are scaled to 0–1 by frame size, with Max(1, …) guarding against a zero
        // dimension; x=480 in a 1920-wide frame becomes 0.25.
        return new MenuOverlayBox(
            new NormalizedRect(
                bounds.X / (double)Math.Max(1, width),
                bounds.Y / (double)Math.Max(1, height),
                bounds.Width / (double)Math.Max(1, width),
                bounds.Height / (double)Math.Max(1, height)),
            bounds,
            sourceEn,
            translatedVi,
            colors.Bg,
            colors.Fg,
            translationTier);
    }

    /// <summary>
    /// Samples one pixel per cell of a 32×18 grid and stores its luma. The integer weights 77, 150
    /// and 29 sum to 256, so &gt;&gt; 8 keeps the result in 0–255; white (255,255,255) gives
    /// exactly 255.
    /// </summary>
    private static byte[] BuildMenuFingerprint(ReadOnlySpan<byte> bgra, int width, int height, int stride)
    {
        const int cols = 32;
        const int rows = 18;
        var fingerprint = new byte[cols * rows];

        for (int row = 0; row < rows; row++)
        {
            int py = Math.Min(height - 1, row * height / rows);
            int rowBase = py * stride;

            for (int col = 0; col < cols; col++)
            {
                int px = Math.Min(width - 1, col * width / cols);
                int offset = rowBase + px * 4;
                // A sample that falls past the buffer end leaves that cell at 0, so the
                // fingerprint length stays fixed.
                if (offset + 2 >= bgra.Length)
                {
                    continue;
                }

                byte b = bgra[offset];
                byte g = bgra[offset + 1];
                byte r = bgra[offset + 2];
                fingerprint[row * cols + col] = (byte)((77 * r + 150 * g + 29 * b) >> 8);
            }
        }

        return fingerprint;
    }
}
