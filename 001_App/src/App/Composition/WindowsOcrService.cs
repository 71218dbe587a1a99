/*
 * Runs Windows.Media.Ocr over BGRA frames for the app's OCR interface, and reports availability
 * for a live session. RecognizeText checks the size, picks an OcrEngine for the language (cached
 * per language tag) and decides whether to enlarge the frame. The private pass then packs the
 * rows, runs the engine, drops empty and separator lines, and maps word boxes back to frame pixels
 * through ComputeCropRect. A one-permit semaphore lets only one pass run at a time across all
 * callers. The remaining static helpers score text and sample frame pixels on their own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using System.Collections.Concurrent;
using PS5Translator.Core.Abstractions;
using PS5Translator.Core.Vision;
using OcrResult = PS5Translator.Core.Abstractions.OcrResult;
using OcrLine = PS5Translator.Core.Abstractions.OcrLine;
using OcrWord = PS5Translator.Core.Abstractions.OcrWord;

namespace App.Composition;

/// <summary>
/// Text recognition backed by Windows.Media.Ocr.
/// </summary>
public sealed partial class WindowsOcrService : global::DictionaryCatalog.IOcrEngine, App.LiveSession.IAvailabilityProvider
{
    /// <summary>
    /// Keyed by the language tag passed in. A null entry is stored when neither that language nor
    /// the user-profile languages yield an engine, so later calls with the tag return empty without
    /// trying again. Under contention the factory may run more than once.
    /// </summary>
    private readonly ConcurrentDictionary<string, OcrEngine?> _engineCache = new();
    /// <summary>
    /// One-permit gate. It is taken before the frame is packed and released in the finally block.
    /// </summary>
    private readonly SemaphoreSlim _sourceFrameGate = new(1, 1);
    /// <summary>
    /// Volatile, so a read on another thread sees the latest SetActive value without a lock.
    /// </summary>
    private volatile bool _active;

    public string Name => "Windows.Media.Ocr";

    /// <summary>
    /// True as soon as any recognizer language is installed; it does not look at _active.
    /// </summary>
    public bool IsAvailable => OcrEngine.AvailableRecognizerLanguages.Count > 0;

    public void SetActive(bool enabled)
    {
        // Repeated calls with the same value do nothing, so AvailabilityChanged is raised only on a
        // real change.
        if (_active != enabled)
        {
            _active = enabled;
            AvailabilityChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public bool GetActive()
        => _active;

    /// <summary>
    /// Raises the event every time, with no check for a change.
    /// </summary>
    public void NotifyChanged() => AvailabilityChanged?.Invoke(this, EventArgs.Empty);

    public event EventHandler? AvailabilityChanged;

    /// <summary>Recognizes the text of a BGRA frame (IOcrEngine's entry point).</summary>
    public Task<OcrResult> RecognizeText(
        ReadOnlyMemory<byte> bgraPixels,
        int width,
        int height,
        int stride,
        string language = "en-US",
        CancellationToken cancellationToken = default)
        => RecognizeAsync(bgraPixels, width, height, stride, language, false, cancellationToken);

    /// <summary>
    /// Runs one Windows OCR pass over the frame, one pass at a time. Small crops are first
    /// enlarged 2x (each pixel doubled), which Windows OCR reads better; boxes are scaled back to
    /// the frame. Separator runs ("-----") are dropped.
    /// </summary>
    private async Task<OcrResult> RecognizeAsync(
        OcrEngine engine,
        ReadOnlyMemory<byte> bgraPixels,
        int width,
        int height,
        int stride,
        bool upscale,
        CancellationToken cancellationToken)
    {
        // If cancellation fires while waiting, this throws before the try block, so the un-taken
        // permit is never released.
        await _sourceFrameGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // SoftwareBitmap.CreateCopyFromBuffer is given rows of exactly width*4 bytes, so any
            // stride padding is stripped first.
            byte[] packed = MaterialiseContiguousBgra(bgraPixels.Span, width, height, stride);
            int inputWidth = width;
            int inputHeight = height;
            // Doubling happens only when both doubled sides stay within
            // OcrEngine.MaxImageDimension. Otherwise the frame is read at its own size and scale
            // stays 1.
            if (upscale && width * 2 <= OcrEngine.MaxImageDimension && height * 2 <= OcrEngine.MaxImageDimension)
            {
                packed = UpscaleDouble(packed, width, height);
                inputWidth = width * 2;
                inputHeight = height * 2;
            }
            // Maps engine coordinates back to the frame. For example, 600 wide doubled to 1200
            // gives 0.5, so a word at x=200 lands at x=100.
            double scale = (double)width / inputWidth;

            using var bitmap = SoftwareBitmap.CreateCopyFromBuffer(
                System.Runtime.InteropServices.WindowsRuntime.WindowsRuntimeBufferExtensions.AsBuffer(packed),
                BitmapPixelFormat.Bgra8, inputWidth, inputHeight, BitmapAlphaMode.Premultiplied);
            // AsTask with the token lets cancellation abandon the await on the WinRT operation.
            var recognized = await engine.RecognizeAsync(bitmap).AsTask(cancellationToken).ConfigureAwait(false);

            var lines = new List<OcrLine>();
            foreach (var line in recognized.Lines)
            {
                string text = line.Text?.Trim() ?? string.Empty;
                if (text.Length == 0 || IsSeparatorRun(text))
                    continue;

                var words = new List<OcrWord>();
                foreach (var word in line.Words)
                {
                    var rect = word.BoundingRect;
                    // A zero pivot with cos 1 and sin 0 means no rotation, so only the scale and
                    // clamping to the frame apply.
                    var bounds = ComputeCropRect(rect.X, rect.Y, rect.Width, rect.Height, 0, 0, 1, 0, scale, width, height, out var quad);
                    // Every word gets confidence 1.0.
                    words.Add(new OcrWord(word.Text, bounds, 1.0, quad));
                }
                // Lines that yield no words are skipped, which keeps Min and Max below from
                // running on an empty sequence.
                if (words.Count == 0)
                    continue;

                int left = words.Min(w => w.Bounds.X);
                int top = words.Min(w => w.Bounds.Y);
                int right = words.Max(w => w.Bounds.Right);
                int bottom = words.Max(w => w.Bounds.Bottom);
                // The line box is the union of its word boxes, at least 1 pixel each way.
                lines.Add(new OcrLine(text, new PixelRect(left, top, Math.Max(1, right - left), Math.Max(1, bottom - top)), words));
            }

            if (lines.Count == 0)
                return OcrResult.Empty(Name);
            // Only the kept lines go into the joined text, one per line.
            return new OcrResult(string.Join("\n", lines.Select(l => l.Text)), lines, 1.0, Name);
        }
        finally
        {
            _sourceFrameGate.Release();
        }
    }

    /// <summary>Doubles a packed BGRA image in both directions, each pixel becoming a 2x2 block.</summary>
    private static byte[] UpscaleDouble(byte[] source, int width, int height)
    {
        int outputWidth = width * 2;
        var output = new byte[outputWidth * height * 2 * 4];
        for (int y = 0; y < height * 2; y++)
        {
            // y>>1 picks the source row, so output rows 2k and 2k+1 both copy source row k.
            int sourceRow = (y >> 1) * width * 4;
            int outputRow = y * outputWidth * 4;
            for (int x = 0; x < outputWidth; x++)
            {
                // (x>>1)<<2 is the byte offset of source pixel x/2. For example, output pixel
                // (5,3) copies source pixel (2,1).
                Buffer.BlockCopy(source, sourceRow + ((x >> 1) << 2), output, outputRow + (x << 2), 4);
            }
        }
        return output;
    }

    private async Task<OcrResult> RecognizeAsync(
        ReadOnlyMemory<byte> bgraPixels,
        int width,
        int height,
        int stride,
        string language,
        bool upscaleSmallCrop,
        CancellationToken cancellationToken)
    {
        // A non-positive size returns an empty result before the cache is touched.
        if (width <= 0 || height <= 0)
            return OcrResult.Empty(Name);

        // When the requested tag has no recognizer, the user-profile engine is used and cached
        // under the requested tag.
        var engine = _engineCache.GetOrAdd(language,
            lang => OcrEngine.TryCreateFromLanguage(new Language(lang))
                ?? OcrEngine.TryCreateFromUserProfileLanguages());
        if (engine is null) return OcrResult.Empty(Name);
        // A stride of zero or less is treated as tightly packed rows.
        var actualStride = stride > 0 ? stride : width * 4;
        // RecognizeText passes false, so frames up to 720 wide and 1280 tall are enlarged. With
        // true the width limit rises to 1280. For example, a 640x200 crop becomes 1280x400.
        var image = upscaleSmallCrop
            ? width <= 1280 && height <= 1280
            : width <= 720 && height <= 1280;
        return await RecognizeAsync(engine, bgraPixels, width, height,
            actualStride, image, cancellationToken);
    }

    /// <summary>
    /// Treats the text as noise unless it is clean enough. Counted symbols are the listed ASCII
    /// ones plus any non-ASCII character that is not a letter. Digits, ASCII letters, other ASCII
    /// marks, whitespace and dialogue punctuation count nothing.
    /// </summary>
    private static bool LooksLikeNoise(string text, double letterScore, bool trustCleanText)
    {
        if (string.IsNullOrWhiteSpace(text))
            return true;

        int symbols = 0;
        foreach (var c in text)
        {
            if (IsDialoguePunctuation(c) || char.IsWhiteSpace(c))
                continue;

            if (c is '*' or '+' or '<' or '=' or '>' or '\\' or '^' or '_' or '`' or '{' or '|' or '}' or '~' or '•')
                symbols++;
            else if (c > 127 && !char.IsLetter(c))
                symbols++;
        }

        // With trustCleanText, symbol-free text needs only a letter score of 2. Otherwise it needs
        // 6. "Hi there" scores 2.3+2.75=5.05, so it is noise unless trusted.
        if (trustCleanText && symbols == 0 && letterScore >= 2.0)
            return false;

        return symbols >= 1 || letterScore < 6.0;
    }

    /// <summary>
    /// Scores tokens split on whitespace and dashes. A clean word earns 2 plus 0.15 per letter,
    /// with letters capped at 8, so at most 3.2.
    /// </summary>
    private static double ComputeLetterCount(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return 0;

        double score = 0;
        var tokens = text.Split(new[] { ' ', '\r', '\n', '\t', '—', '–' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (var token in tokens)
        {
            int letters = 0;
            int noise = 0;
            foreach (var c in token)
            {
                if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c > 127 && char.IsLetter(c)))
                    letters++;
                else if (!IsDialoguePunctuation(c) && !char.IsDigit(c))
                    noise++;
            }

            // A clean token holding a digit gets 0.5 here but still falls into the branches below.
            // "42" has no letters, so it nets 0.5-2.5 = -2.0.
            if (token.Any(char.IsDigit) && noise == 0)
                score += 0.5;

            if (letters >= 2 && noise == 0)
                score += 2.0 + Math.Min(letters, 8) * 0.15;
            else if (letters >= 1 && noise == 0)
                score += 0.5;
            else
                score -= 2.5 * Math.Max(1, noise);
        }

        return score;
    }

    /// <summary>Samples the frame and returns the share of bright pixels and
    /// the share of bright, nearly colourless pixels.</summary>
    private static (double BrightFraction, double NeutralBrightFraction) AnalyseBrightness(
        ReadOnlySpan<byte> data, int width, int height, int stride)
    {
        // Samples about 160 columns by 64 rows, with a step of at least 2. A 1920x1080 frame uses
        // steps of 12 and 16.
        int outer = Math.Max(2, width / 160);
        int inner = Math.Max(2, height / 64);

        long n = 0, bright = 0, neutral = 0;
        for (int y = 0; y < height; y += inner)
        {
            int row = y * stride;
            for (int x = 0; x < width; x += outer)
            {
                int offset = row + x * 4;
                // Ends the row when the red byte would fall past the buffer.
                if (offset + 2 >= data.Length) break;
                int blue = data[offset];
                int green = data[offset + 1];
                int red = data[offset + 2];
                // Integer luma whose weights sum to 256, so >>8 divides. Pure white gives 255.
                int gray = (77 * red + 150 * green + 29 * blue) >> 8;
                n++;
                if (gray < 170)
                    continue;
                bright++;
                int maximum = red >= green ? (red >= blue ? red : blue)
                    : (green >= blue ? green : blue);
                int minimum = red <= green ? (red <= blue ? red : blue)
                    : (green <= blue ? green : blue);
                // Near-white test: bright, with a channel spread of at most 35. Both fractions are
                // taken over all samples, not just the bright ones.
                if (maximum >= 210 && gray >= 200 && maximum - minimum <= 35)
                    neutral++;
            }
        }
        if (n == 0) return (0, 0);
        return ((double)bright / n, (double)neutral / n);
    }

    /// <summary>True when a sampled frame holds some dark pixels, but not too many.</summary>
    private static bool IsPlausibleDialogueFrame(BgraImage frame)
    {
        if (frame.Width <= 0 || frame.Height <= 0)
            return false;

        ReadOnlySpan<byte> pixels = frame.Pixels;
        int stride = frame.Stride;
        // Samples about 240 by 96 points. Only byte 0 of each pixel, the blue channel, is compared
        // with 64.
        int stepX = Math.Max(1, frame.Width / 240);
        int stepY = Math.Max(1, frame.Height / 96);

        int total = 0;
        int dark = 0;
        for (int y = 0; y < frame.Height; y += stepY)
        {
            int row = y * stride;
            for (int x = 0; x < frame.Width; x += stepX)
            {
                int offset = row + x * 4;
                if (offset >= pixels.Length) break;
                total++;
                if (pixels[offset] < 64)
                    dark++;
            }
        }

        if (total == 0)
            return false;

        double darkRatio = (double)dark / total;
        // Needs at least 10 dark samples making up at least 0.08% of samples, and no more than
        // 32%. At 1920x960 that is 23040 samples, so 19 to 7372 dark ones pass.
        if (dark >= 10 && darkRatio >= 0.0008)
            return darkRatio <= 0.32;

        return false;
    }

    private static bool IsSeparatorRun(string text)
    {
        // Needs at least three characters, all from the set. "--" and "- -" fail, "---" passes.
        if (text.Length < 3)
            return false;

        foreach (var c in text)
        {
            if (!(c is '-' or '=' or '_' or '~' or '·' or '–' or '—' or '―' or '•' or '─' or '━'))
                return false;
        }
        return true;
    }

    private static bool IsDialoguePunctuation(char c)
        => c is '!' or '"' or '\'' or '(' or ')' or ',' or '-' or '.' or ':' or ';' or '?'
            or '[' or ']' or '–' or '—' or '‘' or '’' or '“' or '”' or '…';

    private static bool IsVowel(char c)
        => c is 'A' or 'E' or 'I' or 'O' or 'U' or 'Y' or 'a' or 'e' or 'i' or 'o' or 'u' or 'y';

    private static bool LooksLikeGarbledWord(string word)
    {
        // Quotes and punctuation are trimmed from both ends only; cores under 4 characters never
        // count as garbled.
        var core = word.Trim('\'', '’', '‘', '"', '“', '”', '.', ',', '?', '!', ':', ';', '-', '—', '–', '…', '[', ']', '(', ')');
        if (core.Length < 4)
            return false;

        // allUpper means no lowercase letter is present. Digits and symbols do not break it.
        bool allUpper = true;
        for (int i = 0; i < core.Length; i++)
        {
            if (char.IsLetter(core[i]) && char.IsLower(core[i]))
            {
                allUpper = false;
                break;
            }
        }

        if (!allUpper && core.Length >= 5 && core[0] == 'S' && core[1] == 'r' && IsVowel(core[2]))
            return true;

        int consonantRun = 0;
        int vowels = 0;
        int letters = 0;
        for (int i = 0; i < core.Length; i++)
        {
            char c = core[i];
            // Characters outside ASCII letters reset the consonant run and are not counted as
            // letters.
            if ((c < 'A' || c > 'Z') && (c < 'a' || c > 'z'))
            {
                consonantRun = 0;
                continue;
            }

            letters++;
            // In mixed-case words, a capital directly after a lowercase letter flags the word. The
            // one exception is position 2 after a fixed prefix from EmbeddedResourceStore.Lookup.
            if (!allUpper && i >= 1 && char.IsUpper(c))
            {
                char previous = core[i - 1];
                bool allowedBreak = previous is '\'' or '-' or '’'
                    || (i == 2 && core.StartsWith(EmbeddedResourceStore.Lookup(1403, 37916, 2, -1834990497), StringComparison.Ordinal));
                if (char.IsLower(previous) && !allowedBreak)
                    return true;
                // Two capitals followed by a lowercase letter also flag, as in "ABCdef" at 'C'.
                if (i >= 2 && char.IsUpper(previous) && i + 1 < core.Length && char.IsLower(core[i + 1]))
                    return true;
            }

            bool qWithoutU = (c == 'Q' || c == 'q') && i + 1 < core.Length && char.IsLetter(core[i + 1]);
            if (qWithoutU)
            {
                char next = core[i + 1];
                qWithoutU = !(next == 'U' || next == 'u');
            }
            // A q followed by a consonant other than u flags the word; "qa" passes.
            if (qWithoutU && !IsVowel(core[i + 1]))
                return true;

            if (IsVowel(c))
            {
                vowels++;
                consonantRun = 0;
            }
            else
            {
                consonantRun++;
                // Five consonants in a row flag the word, and so do four ending it. "strengths"
                // reaches five at "ngths".
                if (consonantRun >= 5)
                    return true;
                if (consonantRun == 4 && i == core.Length - 1)
                    return true;
            }
        }

        // Mixed-case words of four or more letters with no vowel (Y counts as one) are flagged;
        // all-caps words are exempt here.
        return !allUpper && letters >= 4 && vowels == 0;
    }

    private static bool LooksLikeGarbageText(string text, double noiseScore)
    {
        // Blank text is judged by the noise score alone.
        if (string.IsNullOrWhiteSpace(text))
            return noiseScore >= 0.08;

        var lines = text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        int suspicious = 0;
        int words = 0;
        bool endsSentence = false;
        foreach (var rawLine in lines)
        {
            var line = rawLine.Trim();
            if (line.Length == 0)
                continue;
            // A line that becomes a separator run once a looked-up string is removed is skipped
            // entirely.
            if (IsSeparatorRun(line.Replace(EmbeddedResourceStore.Lookup(332, 11123, 1, -235296251), string.Empty)))
                continue;

            foreach (var c in line)
            {
                if (c == ' ' || char.IsDigit(c))
                    continue;
                if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z'))
                    continue;
                if (IsDialoguePunctuation(c))
                    continue;

                // Checked only after ASCII letters and dialogue punctuation, so accented letters
                // and other non-ASCII characters count as suspicious here.
                bool symbol = c > 127
                    || c is '%' or '*' or '+' or '/' or '=' or '\\' or '^' or '_' or '`' or '|' or '~' or '¤' or '•';
                if (symbol)
                    suspicious++;
            }

            char last = line[line.Length - 1];
            if (last is '!' or '"' or '.' or '?' or '”' or '…')
                endsSentence = true;

            foreach (var word in line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                if (IsSeparatorRun(word))
                    continue;
                if (LooksLikeGarbledWord(word))
                    suspicious++;
                else if (word.Any(ch => (ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z')))
                    words++;
            }
        }

        // One suspicious character or garbled word is enough to call the text garbage.
        if (suspicious >= 1)
            return true;

        // A fragment where no line ends a sentence and fewer than three words contain letters is
        // garbage only at a noise score of 0.14 or more.
        if (!endsSentence && words < 3)
            return noiseScore >= 0.14;

        return false;
    }

    private static double ComputeTokenScore(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return 0;

        double score = 0;
        var tokens = text.Split(new[] { ' ', '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (var token in tokens)
        {
            if (IsSeparatorRun(token))
                continue;

            int letters = 0;
            int digits = 0;
            int misplaced = 0;
            int noise = 0;
            for (int i = 0; i < token.Length; i++)
            {
                char c = token[i];
                // Only ASCII letters count. Non-ASCII letters fall through to noise.
                if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z'))
                {
                    letters++;
                }
                else if (IsDialoguePunctuation(c))
                {
                    // Punctuation between two letters is misplaced, except apostrophes and
                    // hyphens. "a.b" loses 2.2, while "it's" gains 2.45.
                    bool inside = i > 0 && i + 1 < token.Length
                        && char.IsLetter(token[i - 1]) && char.IsLetter(token[i + 1]);
                    if (inside)
                        inside = !(c is '\'' or '-' or '’');
                    if (inside)
                        misplaced++;
                }
                else if (char.IsDigit(c))
                {
                    digits++;
                    // A digit after a letter, as in "A1", is misplaced.
                    if (letters > 0)
                        misplaced++;
                }
                else
                {
                    noise++;
                }
            }

            // Tokens with neither letters nor digits are ignored, unlike in ComputeLetterCount.
            if (letters < 1 && digits < 1)
                continue;

            // Penalties are checked in order: noise, then misplaced, then garbled. Only one
            // applies, and a token with no penalty is rewarded.
            if (noise > 0)
                score -= 2.5 * noise;
            else if (misplaced > 0)
                score -= 2.2 * misplaced;
            else if (LooksLikeGarbledWord(token))
                score -= 2.0;
            else if (letters >= 2)
                score += 2.0 + Math.Min(letters, 8) * 0.15;
            else
                score += 0.5;
        }

        return score;
    }

    internal static PixelRect ComputeCropRect(
        double x,
        double y,
        double width,
        double height,
        double pivotX,
        double pivotY,
        double cos,
        double sin,
        double scale,
        int sourceWidth,
        int sourceHeight,
        out NormalizedQuad? normalizedQuad)
    {
        var right = x + width;
        var bottom = y + height;
        var corners = new[]
        {
            (x, y),
            (right, y),
            (right, bottom),
            (x, bottom),
        };

        // Each corner is rotated about the pivot by (cos, sin) and then scaled; the pivot is
        // scaled too.
        var transformed = corners.Select(corner =>
        {
            var shifted = corner.Item1 - pivotX;
            var baseline = corner.Item2 - pivotY;
            var px = (pivotX + shifted * cos - baseline * sin) * scale;
            var py = (pivotY + shifted * sin + baseline * cos) * scale;
            return (px, py);
        }).ToArray();

        var minX = transformed.Min(p => p.px);
        var minY = transformed.Min(p => p.py);
        var maxX = transformed.Max(p => p.px);
        var maxY = transformed.Max(p => p.py);

        // Left and top are floored into [0, size-1]. Right and bottom are ceiled into [left+1,
        // size], so boxes stay inside the frame and at least 1 pixel. For example, (100,40,50,20)
        // at scale 0.5 gives (50,20,25,10).
        var xi = Math.Clamp((int)Math.Floor(minX), 0, Math.Max(0, sourceWidth - 1));
        var yi = Math.Clamp((int)Math.Floor(minY), 0, Math.Max(0, sourceHeight - 1));
        var right2 = Math.Clamp((int)Math.Ceiling(maxX), xi + 1, Math.Max(1, sourceWidth));
        var bottom2 = Math.Clamp((int)Math.Ceiling(maxY), yi + 1, Math.Max(1, sourceHeight));

        // Corners go in as top-left, top-right, bottom-right, bottom-left and are normalized
        // against the source size.
        var quad = NormalizedQuad.FromPixelCorners(
            (float)transformed[0].px,
            (float)transformed[0].py,
            (float)transformed[1].px,
            (float)transformed[1].py,
            (float)transformed[2].px,
            (float)transformed[2].py,
            (float)transformed[3].px,
            (float)transformed[3].py,
            sourceWidth,
            sourceHeight);

        normalizedQuad = quad.IsValid ? quad : null;

        return new PixelRect(xi, yi, Math.Max(1, right2 - xi), Math.Max(1, bottom2 - yi));
    }

    private static byte[] MaterialiseContiguousBgra(
        ReadOnlySpan<byte> source, int width, int height, int stride)
    {
        var rowBytes = width * 4;
        // Fast path: already-packed data is copied once, trimmed to exactly width*4*height bytes.
        if (stride == rowBytes && source.Length >= rowBytes * height)
            return source.Slice(0, rowBytes * height).ToArray();

        var output = new byte[rowBytes * height];
        for (var row = 0; row < height; row++)
        {
            // Copies width*4 bytes from each row's stride offset. With width 3 and stride 16, 12
            // bytes are copied and 4 bytes of padding skipped. A short source makes Slice throw.
            source.Slice(row * stride, rowBytes)
                .CopyTo(output.AsSpan(row * rowBytes, rowBytes));
        }
        return output;
    }
}
