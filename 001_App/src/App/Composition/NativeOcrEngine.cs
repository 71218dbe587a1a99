/*
 * Loads a native OCR library at runtime and exposes it through IOcrEngine. FindLibraryDirectory
 * builds an ordered list of candidate directories and returns the first that holds both runtime
 * files. StageLibraryDirectory may copy those files into a per-user cache under a cross-process
 * mutex. InitNative then loads the library, resolves its exports into delegate fields and creates
 * the context, initialized and options handles, setting _isAvailable only after all of them
 * succeed. RecognizeAsync wraps each frame in a RecognizeRequest that runs on the thread pool
 * under _gate, the same lock Init and Dispose take, so native recognition never overlaps
 * initialization or teardown.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using DictionaryCatalog;
using PS5Translator.Core.Abstractions;

namespace App.Composition;

/// <summary>
/// Managed binding for the bundled native OCR engine.
/// </summary>
public sealed partial class NativeOcrEngine : IOcrEngine, IDisposable
{
    /// <summary>
    /// The two file names that must both exist for a directory to count as an install. The first is
    /// loaded as the library and the second is passed to the native initialize call as the data
    /// path; StageLibraryDirectory copies exactly these two.
    /// </summary>
    private static readonly string[] RuntimeFiles =
    [
        EmbeddedResourceStore.Lookup(958, 29620, 10, -472079887),
        EmbeddedResourceStore.Lookup(959, 29630, 15, -1780712689)
    ];

    /// <summary>
    /// Serializes Init, Dispose and every RecognizeRequest.Run, so native handles are never used
    /// while they are being created or released.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Volatile so IsAvailable, which is read without the lock, sees the value written at the end
    /// of InitNative on another thread.
    /// </summary>
    private volatile bool _isAvailable;
    /// <summary>
    /// Checked under _gate by Init and Run, so a deferred Init or a queued recognition that gets
    /// the lock after Dispose does nothing.
    /// </summary>
    private volatile bool _disposed;

    /// <summary>
    /// GetExport resolves every export against this handle, so it must be set before any delegate
    /// is resolved; zero means not loaded.
    /// </summary>
    private nint _libraryHandle;
    /// <summary>
    /// Optional companion library, loaded before the main one; failing to load it does not fail
    /// initialization.
    /// </summary>
    private nint _dependencyHandle;
    /// <summary>
    /// Created in InitNative in the order context, initialized, options, and released by Dispose in
    /// the reverse order; zero means that step never succeeded.
    /// </summary>
    private nint _contextHandle;
    private nint _initializedHandle;
    private nint _optionsHandle;
    /// <summary>
    /// Resolved once in InitNative and null when the export is missing. The ones tested in
    /// InitNative are required for availability; the others are checked for null at each use.
    /// </summary>
    private RecognizeDelegate? _recognize;
    private GetLongDelegate? _getLong;
    private CreateRecognizerDelegate? _createRecognizer;
    private CreateEngineDelegate? _createEngine;
    private GetBoxDelegate? _getBox;
    /// <summary>
    /// Returns the number of lines in a recognition result; ParseNativeResult uses it as the loop
    /// bound.
    /// </summary>
    private GetWordCountDelegate? _getLineCount;
    private GetLineDelegate? _getLine;
    private GetTextDelegate? _getText;
    private GetLineBoxDelegate? _getLineBox;
    private GetConfidenceDelegate? _getConfidence;
    private DestroyDelegate? _destroy;
    private ReleaseDelegate? _release;
    private ReleaseOptionsDelegate? _releaseOptions;
    private DisposeDelegate? _disposeContext;

    /// <summary>
    /// Engine name carried by every OcrResult this class returns, including empty ones.
    /// </summary>
    public string Name => EmbeddedResourceStore.Lookup(953, 29553, 14, -760768319);

    public bool IsAvailable => _isAvailable;

    /// <summary>Directory the native engine was loaded from after a successful initialization.</summary>
    public string? DiscoveredDirectory { get; private set; }
    /// <summary>
    /// Set when the library fails to load, required exports are missing, initialize fails or an
    /// exception escapes. A nonzero status from context or options creation, or finding no
    /// directory, leaves it unchanged, so it can be null while IsAvailable is false.
    /// </summary>
    public string? LastInitError { get; private set; }

    /// <param name="discoveryHint">Optional path to start searching from.</param>
    /// <param name="deferInit">
    /// When true, library discovery + native init run on a thread-pool
    /// thread instead of blocking the constructor.
    /// </param>
    public NativeOcrEngine(string? discoveryHint = null, bool deferInit = false)
    {
        // With deferInit the constructor returns at once and IsAvailable stays false until the
        // background Init finishes, so early RecognizeAsync calls complete with empty results.
        if (deferInit)
        {
            // Fire-and-forget.
            _ = Task.Run(() => Init(discoveryHint));
            return;
        }

        // Synchronous path: the constructor blocks through discovery, staging and native
        // initialization.
        Init(discoveryHint);
    }

    public static string GetLocalCacheDirectory()
    {
        // LocalApplicationData joined with three looked-up segments; the last segment is the same
        // name FindLibraryDirectory appends to the base directory.
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            EmbeddedResourceStore.Lookup(124, 3521, 13, -1200436743),
            EmbeddedResourceStore.Lookup(802, 25687, 5, -981207859),
            EmbeddedResourceStore.Lookup(954, 29567, 6, -410570817));
    }

    /// <summary>
    /// Find a directory containing the native library and its data file. Search order:
    ///   1. Explicit hint path (if given)
    ///   2. Current assembly's directory and its subfolder
    ///   3. Matching installed packages
    ///   4. Machine-wide install folders
    ///   5. The local cache directory
    /// </summary>
    public static string? FindLibraryDirectory(string? hint = null)
    {
        // Candidates are checked in insertion order and the first match wins, so a valid hint
        // beats every other location.
        var candidates = new List<string>();
        if (!string.IsNullOrWhiteSpace(hint))
            candidates.Add(hint!);
        candidates.Add(AppContext.BaseDirectory);
        candidates.Add(Path.Combine(AppContext.BaseDirectory, EmbeddedResourceStore.Lookup(954, 29567, 6, -410570817)));

        try
        {
            // Enumerates packages installed for the current user and keeps those whose id name
            // contains the looked-up text, compared case-insensitively; any failure skips the
            // whole package step.
            foreach (var pkg in new Windows.Management.Deployment.PackageManager().FindPackagesForUser(string.Empty))
            {
                if (!pkg.Id.Name.Contains(EmbeddedResourceStore.Lookup(955, 29573, 12, -365724603), StringComparison.OrdinalIgnoreCase)) continue;
                var path = pkg.InstalledPath;
                if (string.IsNullOrWhiteSpace(path)) continue;
                AddLibraryCandidates(candidates, path);
            }
        }
        catch { /* not packaged or PM access denied */ }

        // Machine-wide installs.
        var progFiles = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), EmbeddedResourceStore.Lookup(956, 29585, 11, -733735797));
        try
        {
            if (Directory.Exists(progFiles))
            {
                // Only child folders of the Program Files subfolder that match the looked-up
                // search pattern are added; access and IO errors skip this step.
                foreach (var child in Directory.EnumerateDirectories(progFiles, EmbeddedResourceStore.Lookup(957, 29596, 24, -1129332247)))
                    AddLibraryCandidates(candidates, child);
            }
        }
        catch (UnauthorizedAccessException) { /* skip protected dirs */ }
        catch (IOException) { /* skip transient filesystem failures */ }

        // The cache comes last, so a previously staged copy is used only when no source location
        // qualifies.
        candidates.Add(GetLocalCacheDirectory());

        // A directory is only a valid install when it contains both runtime files.
        foreach (var c in candidates)
        {
            // Path.Combine or File.Exists can throw for a malformed candidate such as a hint with
            // invalid characters; that candidate is skipped and the search continues.
            try
            {
                if (File.Exists(Path.Combine(c, EmbeddedResourceStore.Lookup(958, 29620, 10, -472079887))) &&
                    File.Exists(Path.Combine(c, EmbeddedResourceStore.Lookup(959, 29630, 15, -1780712689))))
                    return c;
            }
            catch { /* bad candidate */ }
        }
        // Null makes InitNative return quietly, leaving the engine unavailable.
        return null;
    }

    /// <summary>
    /// Each installed root contributes four candidates in this order: a subfolder, a folder nested
    /// inside it, a second subfolder, then the root itself.
    /// </summary>
    private static void AddLibraryCandidates(List<string> candidates, string path)
    {
        candidates.Add(Path.Combine(path, EmbeddedResourceStore.Lookup(960, 29645, 12, -1922558591)));
        candidates.Add(Path.Combine(path, EmbeddedResourceStore.Lookup(960, 29645, 12, -1922558591), EmbeddedResourceStore.Lookup(961, 29657, 27, -1087988149)));
        candidates.Add(Path.Combine(path, EmbeddedResourceStore.Lookup(962, 29684, 19, -2087571461)));
        candidates.Add(path);
    }

    /// <summary>
    /// Libraries found under the machine-wide install folder are copied into the
    /// local cache directory and loaded from there; any other directory is used as is.
    /// </summary>
    private static string StageLibraryDirectory(string sourceDir)
    {
        string progFiles = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), EmbeddedResourceStore.Lookup(956, 29585, 11, -733735797));
        // Only sources under the Program Files subfolder are staged, tested by a case-insensitive
        // prefix; package, hint, base and cache directories are loaded in place.
        if (!sourceDir.StartsWith(progFiles, StringComparison.OrdinalIgnoreCase))
            return sourceDir;

        string cacheDir = GetLocalCacheDirectory();
        // A named mutex is visible to other processes, so two app instances do not copy into the
        // same cache directory at once.
        using var mutex = new Mutex(false, EmbeddedResourceStore.Lookup(963, 29703, 32, -1683562745));
        bool acquired = false;
        try
        {
            try
            {
                // Waits up to ten seconds. On timeout acquired stays false, the copy proceeds
                // without the lock, and the finally block skips ReleaseMutex.
                acquired = mutex.WaitOne(TimeSpan.FromSeconds(10d));
            }
            catch (AbandonedMutexException)
            {
                // An abandoned mutex means the previous owner exited while holding it; the wait
                // still grants ownership, so it must be released like a normal acquisition.
                acquired = true;
            }

            Directory.CreateDirectory(cacheDir);
            foreach (string file in RuntimeFiles)
                CopyIfDifferentByContent(Path.Combine(sourceDir, file), Path.Combine(cacheDir, file));

            // The dependency is searched next to the source and in its parent, then copied under
            // its fixed name so InitNative finds it in the cache.
            string? dependency = FindDependency(sourceDir);
            if (dependency != null)
                CopyIfDifferentByContent(dependency, Path.Combine(cacheDir, EmbeddedResourceStore.Lookup(964, 29735, 15, -419732897)));

            // The cache is returned even when a source file was missing, because
            // CopyIfDifferentByContent skips missing sources silently.
            return cacheDir;
        }
        finally
        {
            if (acquired)
            {
                // Release failures are ignored so the finally block cannot replace the return
                // value with an exception.
                try { mutex.ReleaseMutex(); } catch { }
            }
        }
    }

    /// <summary>
    /// Checks the given directory and then its parent. For a source like root/sub it tries sub,
    /// then root, and returns null when neither holds the file or there is no parent.
    /// </summary>
    private static string? FindDependency(string directory)
    {
        string local = Path.Combine(directory, EmbeddedResourceStore.Lookup(964, 29735, 15, -419732897));
        if (File.Exists(local))
            return local;

        string? parent = Directory.GetParent(directory)?.FullName;
        if (string.IsNullOrWhiteSpace(parent))
            return null;

        string parentPath = Path.Combine(parent, EmbeddedResourceStore.Lookup(964, 29735, 15, -419732897));
        return File.Exists(parentPath) ? parentPath : null;
    }

    /// <summary>
    /// Copy through a per-process temp file, then move it into place. A destination
    /// with the same size and bytes is treated as already up to date.
    /// </summary>
    private static void CopyIfDifferentByContent(string srcPath, string dstPath)
    {
        FileInfo srcInfo = new(srcPath);
        // A missing source copies nothing and raises nothing.
        if (!srcInfo.Exists) return;

        var dstInfo = new FileInfo(dstPath);
        // Comparing lengths first avoids reading both files when sizes differ; equal lengths
        // trigger a full byte comparison.
        if (dstInfo.Exists && dstInfo.Length == srcInfo.Length && HasSameBytes(srcPath, dstPath))
            return;

        // The temporary name is the destination plus a looked-up suffix plus the process id. For
        // process 4120 it ends in 4120, so concurrent processes never write the same temporary
        // file.
        string shadowPath = $"{dstPath}{EmbeddedResourceStore.Lookup(965, 29750, 5, -387873575)}{Environment.ProcessId}";
        try
        {
            File.Copy(srcPath, shadowPath, overwrite: true);
            // The full copy lands in the temporary file first, and the overwrite move replaces the
            // destination in one step, so a reader never loads a partly written library.
            File.Move(shadowPath, dstPath, overwrite: true);
        }
        catch (IOException) when (File.Exists(dstPath) &&
                                  new FileInfo(dstPath).Length == srcInfo.Length)
        {
            // Another process won the rename race with the same content — fine, nothing to do.
        }
        finally
        {
            // Removes the temporary file when the copy or move failed before consuming it; cleanup
            // errors are ignored.
            try { if (File.Exists(shadowPath)) File.Delete(shadowPath); } catch { }
        }
    }

    private static bool HasSameBytes(string firstPath, string secondPath)
    {
        // Reads both files fully into memory, so the cost grows with library size on every staging
        // where lengths match.
        return File.ReadAllBytes(firstPath).AsSpan().SequenceEqual(File.ReadAllBytes(secondPath));
    }

    private void Init(string? discoveryHint)
    {
        lock (_gate)
        {
            // Running again after a successful init or after Dispose is a no-op.
            if (_disposed || _isAvailable) return;

            InitNative(discoveryHint);
        }
    }

    private void InitNative(string? discoveryHint)
    {
        // No directory found: the engine stays unavailable and LastInitError is untouched.
        string? bundledDir = FindLibraryDirectory(discoveryHint);
        if (bundledDir == null)
            return;

        try
        {
            // All later paths are built from the staged directory, so DiscoveredDirectory reports
            // the load location, which may be the cache rather than the source.
            string directory = StageLibraryDirectory(bundledDir);
            string dependencyDll = Path.Combine(directory, EmbeddedResourceStore.Lookup(964, 29735, 15, -419732897));

            // Loaded before the main library; its result is ignored, and only the main library
            // load decides success.
            if (File.Exists(dependencyDll))
                NativeLibrary.TryLoad(dependencyDll, out _dependencyHandle);

            // Failure records a looked-up message and returns with the engine unavailable.
            if (!NativeLibrary.TryLoad(Path.Combine(directory, EmbeddedResourceStore.Lookup(958, 29620, 10, -472079887)), out _libraryHandle))
            {
                LastInitError = EmbeddedResourceStore.Lookup(966, 29755, 38, -565720659);
                return;
            }

            // Each export is looked up by name against _libraryHandle; a missing one becomes null
            // instead of throwing.
            var setOption = GetExport<SetOptionDelegate>(EmbeddedResourceStore.Lookup(970, 29845, 43, -1890309709));
            _recognize = GetExport<RecognizeDelegate>(EmbeddedResourceStore.Lookup(971, 29888, 14, -479487077));
            _getLong = GetExport<GetLongDelegate>(EmbeddedResourceStore.Lookup(987, 30246, 15, -1409242877));
            _createRecognizer = GetExport<CreateRecognizerDelegate>(EmbeddedResourceStore.Lookup(978, 30055, 10, -1976591825));
            _createEngine = GetExport<CreateEngineDelegate>(EmbeddedResourceStore.Lookup(984, 30188, 17, -107683045));
            _getBox = GetExport<GetBoxDelegate>(EmbeddedResourceStore.Lookup(977, 30034, 21, -1318857263));
            _getLineCount = GetExport<GetWordCountDelegate>(EmbeddedResourceStore.Lookup(979, 30065, 19, -1544098267));
            _getLine = GetExport<GetLineDelegate>(EmbeddedResourceStore.Lookup(967, 29793, 10, -182310735));
            _getText = GetExport<GetTextDelegate>(EmbeddedResourceStore.Lookup(986, 30229, 17, -791037417));
            _getLineBox = GetExport<GetLineBoxDelegate>(EmbeddedResourceStore.Lookup(968, 29803, 21, -1561567369));
            _getConfidence = GetExport<GetConfidenceDelegate>(EmbeddedResourceStore.Lookup(973, 29958, 20, -591156805));
            _destroy = GetExport<DestroyDelegate>(EmbeddedResourceStore.Lookup(976, 30018, 16, -2079782873));
            _release = GetExport<ReleaseDelegate>(EmbeddedResourceStore.Lookup(983, 30170, 18, -747055209));
            _releaseOptions = GetExport<ReleaseOptionsDelegate>(EmbeddedResourceStore.Lookup(985, 30205, 24, -1840104001));
            _disposeContext = GetExport<DisposeDelegate>(EmbeddedResourceStore.Lookup(969, 29824, 21, -3231987));
            var createContext = GetExport<CreateContextDelegate>(EmbeddedResourceStore.Lookup(980, 30084, 20, -575890915));
            var setFlag = GetExport<SetFlagDelegate>(EmbeddedResourceStore.Lookup(981, 30104, 34, -1230294721));
            var initialize = GetExport<InitializeDelegate>(EmbeddedResourceStore.Lookup(974, 29978, 17, -1668698769));
            var createOptions = GetExport<CreateOptionsDelegate>(EmbeddedResourceStore.Lookup(975, 29995, 23, -1932518123));

            // Only these seven are required. setOption, setFlag and the line, box, confidence and
            // release exports may be absent and are null-checked where used.
            if (_recognize == null || _getLong == null ||
                _createRecognizer == null || _createEngine == null ||
                createContext == null || initialize == null || createOptions == null)
            {
                LastInitError = EmbeddedResourceStore.Lookup(972, 29902, 56, -491773047);
                return;
            }

            // A nonzero status means failure here and in every later native call; this path
            // returns without setting LastInitError.
            if (createContext(out _contextHandle) != 0L)
                return;

            setFlag?.Invoke(_contextHandle, 0);

            // The native side takes UTF-8 string pointers, so both strings are copied to CoTaskMem
            // and freed in the finally whatever initialize returns or throws.
            nint dataPath = Marshal.StringToCoTaskMemUTF8(Path.Combine(directory, EmbeddedResourceStore.Lookup(959, 29630, 15, -1780712689)));
            nint configuration = Marshal.StringToCoTaskMemUTF8(EmbeddedResourceStore.Lookup(982, 30138, 32, -650133173));
            try
            {
                // Produces _initializedHandle from the data file, configuration string and
                // context; every recognize call uses this handle.
                if (initialize(dataPath, configuration, _contextHandle, out _initializedHandle) != 0L)
                {
                    LastInitError = EmbeddedResourceStore.Lookup(988, 30261, 36, -1736032329);
                    return;
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(dataPath);
                Marshal.FreeCoTaskMem(configuration);
            }

            // The options handle is passed to every recognize call.
            if (createOptions(out _optionsHandle) != 0L)
                return;

            setOption?.Invoke(_optionsHandle, 1000L);

            // Set last, so IsAvailable becomes true only after every handle exists.
            DiscoveredDirectory = directory;
            _isAvailable = true;
        }
        catch (Exception ex)
        {
            // Any exception, such as an IO failure while staging, is recorded. Handles created
            // before it stay set, and Dispose releases them.
            LastInitError = ex.Message;
            _isAvailable = false;
        }
    }

    /// <summary>
    /// The delegate type must match the export's native signature, since
    /// Marshal.GetDelegateForFunctionPointer does no checking against it.
    /// </summary>
    private T? GetExport<T>(string name) where T : Delegate
    {
        if (!NativeLibrary.TryGetExport(_libraryHandle, name, out var addr)) return null;
        return Marshal.GetDelegateForFunctionPointer<T>(addr);
    }

    /// <summary>
    /// The interface entry point forwards to RecognizeAsync with the same arguments.
    /// </summary>
    Task<OcrResult> IOcrEngine.RecognizeText(ReadOnlyMemory<byte> bgraPixels, int width, int height, int stride, string language, CancellationToken cancellationToken)
        => RecognizeAsync(bgraPixels, width, height, stride, language, cancellationToken);

    public Task<OcrResult> RecognizeAsync(
        ReadOnlyMemory<byte> bgraPixels,
        int width,
        int height,
        int stride,
        string language = "en-US",
        CancellationToken ct = default)
    {
        // The pixels are read only when Run starts on the pool thread, so the caller's buffer must
        // stay valid and unchanged until then.
        var request = new RecognizeRequest
        {
            owner = this,
            cancellationToken = ct,
            language = language,
            width = width,
            height = height,
            pixels = bgraPixels,
            stride = stride
        };

        // Unavailable engines, missing required delegates and non-positive sizes complete at once
        // with an empty result and queue no work.
        if (!IsAvailable || _recognize == null || _getLong == null || _createRecognizer == null ||
            _createEngine == null || request.width <= 0 || request.height <= 0)
            return Task.FromResult(OcrResult.Empty(Name));

        // The token cancels only a task that has not started; after that Run checks it once, at
        // its start.
        return Task.Run(new Func<OcrResult>(request.Run), request.cancellationToken);
    }

    /// <summary>
    /// Turns each native line into one OcrWord with text, pixel box, confidence and optional quad.
    /// If the line count is unavailable or no line has usable text, it returns a single fallback
    /// word with score 0.92.
    /// </summary>
    private List<OcrWord> ParseNativeResult(nint result, string fallbackText, PixelRect fallbackRect,
        NormalizedQuad? fallbackQuad, float scale, int bitmapWidth, int bitmapHeight, out double averageLineScore)
    {
        if (_getLineCount != null && _getLine != null &&
            _getText != null && _getLineCount(result, out long lines) == 0L && lines > 0L)
        {
            // Pre-sizes the list from the native count, cast from long to int.
            var parsed = new List<OcrWord>((int)lines);
            double scoreSum = 0d;
            for (long line = 0; line < lines; line++)
            {
                // Lines whose handle, text pointer or text cannot be read, or whose text is
                // whitespace, are skipped without failing the result.
                if (_getLine(result, line, out nint lineHandle) != 0L) continue;
                if (lineHandle == IntPtr.Zero || _getText(lineHandle, out nint textPointer) != 0L) continue;
                if (textPointer == IntPtr.Zero) continue;

                string text = Marshal.PtrToStringUTF8(textPointer) ?? string.Empty;
                if (string.IsNullOrWhiteSpace(text)) continue;

                (PixelRect rect, NormalizedQuad? quad) = Bounds(_getLineBox, lineHandle, scale, bitmapWidth, bitmapHeight);

                // The default score applies unless confidence is in (0, 1]. Confidence 0 or 1.5
                // yields 0.92; 0.8 yields 0.8.
                double score = 0.92;
                if (_getConfidence != null && _getConfidence(lineHandle, out float confidence) == 0L &&
                    confidence > 0f && confidence <= 1f)
                    score = confidence;

                scoreSum += score;
                parsed.Add(new OcrWord(text, rect, score, quad));
            }

            if (parsed.Count > 0)
            {
                // The average covers kept lines only: two lines scored 0.9 and 0.7 give 0.8.
                averageLineScore = scoreSum / parsed.Count;
                return parsed;
            }
        }

        averageLineScore = 0.92;
        return [new OcrWord(fallbackText, fallbackRect, 0.92, fallbackQuad)];
    }

    /// <summary>
    /// Both Bounds overloads read a native box pointer and pass it to Geometry. When the export is
    /// missing, fails or returns null, the whole bitmap becomes the box and the quad is null.
    /// </summary>
    private static (PixelRect Rect, NormalizedQuad? Quad) Bounds(GetBoxDelegate? bounds, nint handle,
        float scale, int bitmapWidth, int bitmapHeight)
    {
        if (bounds != null && bounds(handle, out nint value) == 0L && value != IntPtr.Zero)
            return Geometry(value, scale, bitmapWidth, bitmapHeight);
        return (new PixelRect(0, 0, bitmapWidth, bitmapHeight), default);
    }

    private static (PixelRect Rect, NormalizedQuad? Quad) Bounds(GetLineBoxDelegate? bounds, nint handle,
        float scale, int bitmapWidth, int bitmapHeight)
    {
        if (bounds != null && bounds(handle, out nint value) == 0L && value != IntPtr.Zero)
            return Geometry(value, scale, bitmapWidth, bitmapHeight);
        return (new PixelRect(0, 0, bitmapWidth, bitmapHeight), default);
    }

    private static (PixelRect Rect, NormalizedQuad? Quad) Geometry(nint value, float scale,
        int bitmapWidth, int bitmapHeight)
    {
        // Eight floats, four corners in the order top-left, top-right, bottom-right, bottom-left.
        NativeQuad box = Marshal.PtrToStructure<NativeQuad>(value);
        // Maps downsampled coordinates back to the caller's frame. With a 3000-wide frame halved
        // to 1500, scale is 2, so native x 100 becomes 200.
        float x0 = box.TopLeftX * scale, y0 = box.TopLeftY * scale, x1 = box.TopRightX * scale,
            y1 = box.TopRightY * scale, x2 = box.BottomRightX * scale, y2 = box.BottomRightY * scale,
            x3 = box.BottomLeftX * scale, y3 = box.BottomLeftY * scale;
        float minX = System.MathF.Min(System.MathF.Min(x0, x1), System.MathF.Min(x2, x3));
        float minY = MathF.Min(MathF.Min(y0, y1), MathF.Min(y2, y3));
        float maxX = MathF.Max(MathF.Max(x0, x1), MathF.Max(x2, x3));
        float maxY = MathF.Max(MathF.Max(y0, y1), MathF.Max(y2, y3));
        // Floor and ceiling keep the rect covering the quad, and the clamps keep it inside the
        // bitmap with at least one pixel. For width 1000, x from -5.3 to 1003.2 gives left 0 and
        // right 1000.
        int left = Math.Clamp((int)MathF.Floor(minX), 0, Math.Max(0, bitmapWidth - 1));
        int top = Math.Clamp((int)MathF.Floor(minY), 0, Math.Max(0, bitmapHeight - 1));
        int right = Math.Clamp((int)MathF.Ceiling(maxX), left + 1, Math.Max(1, bitmapWidth));
        int bottom = Math.Clamp((int)MathF.Ceiling(maxY), top + 1, Math.Max(1, bitmapHeight));
        var rect = new PixelRect(left, top, Math.Max(1, right - left), Math.Max(1, bottom - top));
        // The quad is normalized against the bitmap size and kept only when NormalizedQuad reports
        // it valid; the pixel rect is returned either way.
        var candidate = NormalizedQuad.FromPixelCorners(x0, y0, x1, y1, x2, y2, x3, y3, bitmapWidth, bitmapHeight);
        return (rect, candidate.IsValid ? candidate : null);
    }

    /// <summary>Halves a BGRA image in both directions by averaging 2x2 blocks.</summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private static byte[] DownsampleHalf(ReadOnlySpan<byte> source, int width, int height, int stride,
        out int outputWidth, out int outputHeight)
    {
        // Halves with floor and a minimum of 1: 5121 x 2000 becomes 2560 x 1000, and the last
        // source column is never read.
        outputWidth = Math.Max(1, width >> 1);
        outputHeight = Math.Max(1, height >> 1);
        byte[] output = new byte[outputWidth * outputHeight * 4];
        // The output is tightly packed, while the input is walked with its own stride, so padded
        // source rows are handled.
        int outputStride = outputWidth * 4;
        for (int y = 0; y < outputHeight; y++)
        {
            int y0 = y << 1;
            // Clamping to the last row or column averages a pixel with itself when the source is
            // one pixel tall or wide.
            int y1 = Math.Min(height - 1, y0 + 1);
            int row0 = y0 * stride;
            int row1 = y1 * stride;
            int outputRow = y * outputStride;
            for (int x = 0; x < outputWidth; x++)
            {
                int x0 = x << 1;
                int x1 = Math.Min(width - 1, x0 + 1);
                int topLeft = row0 + (x0 << 2);
                int topRight = row0 + (x1 << 2);
                int bottomLeft = row1 + (x0 << 2);
                int bottomRight = row1 + (x1 << 2);
                int target = outputRow + (x << 2);
                // Rounded mean of four samples: 10, 11, 11 and 11 sum to 43, plus 2 is 45, shifted
                // right by 2 gives 11.
                output[target] = (byte)((source[topLeft] + source[topRight] + source[bottomLeft] + source[bottomRight] + 2) >> 2);
                output[target + 1] = (byte)((source[topLeft + 1] + source[topRight + 1] + source[bottomLeft + 1] + source[bottomRight + 1] + 2) >> 2);
                output[target + 2] = (byte)((source[topLeft + 2] + source[topRight + 2] + source[bottomLeft + 2] + source[bottomRight + 2] + 2) >> 2);
                // Alpha is forced opaque rather than averaged.
                output[target + 3] = 255;
            }
        }
        return output;
    }

    /// <summary>Release every native resource owned by this engine.</summary>
    public void Dispose()
    {
        // Taking _gate waits for any running recognition to finish before handles are released.
        lock (_gate)
        {
            // Flags are set first so any Init or Run that gets the lock afterward returns early;
            // zeroing each handle makes repeated Dispose calls do nothing.
            _disposed = true;
            _isAvailable = false;

            if (_optionsHandle != IntPtr.Zero)
            {
                _releaseOptions?.Invoke(_optionsHandle);
                _optionsHandle = IntPtr.Zero;
            }
            if (_initializedHandle != IntPtr.Zero)
            {
                _release?.Invoke(_initializedHandle);
                _initializedHandle = IntPtr.Zero;
            }
            if (_contextHandle != IntPtr.Zero)
            {
                _disposeContext?.Invoke(_contextHandle);
                _contextHandle = IntPtr.Zero;
            }
            // Libraries are freed last because the release delegates called above point into them.
            if (_libraryHandle != IntPtr.Zero)
            {
                NativeLibrary.Free(_libraryHandle);
                _libraryHandle = IntPtr.Zero;
            }
            if (_dependencyHandle != IntPtr.Zero)
            {
                NativeLibrary.Free(_dependencyHandle);
                _dependencyHandle = IntPtr.Zero;
            }
        }
    }

    /// <summary>Frames wider or taller than this are halved before recognition.</summary>
    private const int MaxNativeSide = 2560;

    private sealed partial class RecognizeRequest
    {
        /// <summary>
        /// Each RecognizeAsync call builds one request, filled by the object initializer and used
        /// by a single pool thread.
        /// </summary>
        public NativeOcrEngine owner = null!;
        public CancellationToken cancellationToken;
        public string language = null!;
        public int width;
        public int height;
        public ReadOnlyMemory<byte> pixels;
        public int stride;

        /// <summary>
        /// One recognition on the native engine, under the engine's lock: the BGRA frame (halved
        /// when large, with the boxes scaled back) goes in, one OCR line per native line comes out.
        /// </summary>
        public OcrResult Run()
        {
            // Throwing with the task's own token makes the task end as canceled rather than
            // faulted.
            cancellationToken.ThrowIfCancellationRequested();
            byte[] bitmap;
            int bitmapWidth = width;
            int bitmapHeight = height;
            int bitmapStride = stride;
            float scale = 1f;
            // Only one halving is applied: 3000 x 2000 becomes 1500 x 1000 with scale 2, and a
            // 6000-wide frame goes to the engine as 3000 wide.
            if (width > MaxNativeSide || height > MaxNativeSide)
            {
                bitmap = DownsampleHalf(pixels.Span, width, height, stride, out bitmapWidth, out bitmapHeight);
                bitmapStride = bitmapWidth * 4;
                // The scale comes from width alone and is used for both axes; width 3001 halves to
                // 1500, giving a scale of about 2.0007.
                scale = (float)width / bitmapWidth;
            }
            else
            {
                // Copying gives the request its own managed array, which can be pinned, and
                // decouples it from the caller's buffer.
                bitmap = pixels.ToArray();
            }

            lock (owner._gate)
            {
                // Rechecked under the lock because Dispose or a failed state can arise between
                // RecognizeAsync and this point.
                if (owner._disposed || !owner._isAvailable || owner._recognize == null)
                    return OcrResult.Empty(owner.Name);

                // Pinning keeps the array fixed in memory while the native call reads through its
                // address; the finally block unpins it.
                GCHandle pin = GCHandle.Alloc(bitmap, GCHandleType.Pinned);
                nint result = IntPtr.Zero;
                try
                {
                    // The native image header: pixel type 3 (BGRA), columns, rows, reserved, row
                    // stride in bytes and the pixel pointer.
                    var image = new NativeBoxInfo
                    {
                        BoxX = 3,
                        BoxY = bitmapWidth,
                        BoxWidth = bitmapHeight,
                        BoxHeight = 0,
                        ResultCount = bitmapStride,
                        ResultPointer = pin.AddrOfPinnedObject(),
                    };
                    // A nonzero status or a null result yields an empty result; the finally block
                    // still unpins the bitmap.
                    if (owner._recognize(owner._initializedHandle, ref image, owner._optionsHandle, out result) != 0L || result == IntPtr.Zero)
                        return OcrResult.Empty(owner.Name);

                    // Boxes are clamped to the caller's width and height, not the downsampled
                    // size. The fallback word has empty text, so the filter below drops it and a
                    // result with no usable lines becomes Empty.
                    List<OcrWord> lineWords = owner.ParseNativeResult(result, string.Empty, new PixelRect(0, 0, width, height), null, scale, width, height, out double averageLineScore);
                    var lines = lineWords
                        .Where(word => !string.IsNullOrWhiteSpace(word.Text))
                        .Select(word => new OcrLine(word.Text, word.Bounds, new[] { word }, word.Confidence, word.Quad))
                        .ToList();
                    if (lines.Count == 0)
                        return OcrResult.Empty(owner.Name);
                    // Line texts are joined with newlines, and the overall confidence is the
                    // average line score.
                    return new OcrResult(string.Join("\n", lines.Select(line => line.Text)), lines, averageLineScore, owner.Name);
                }
                finally
                {
                    // The native result is destroyed only after parsing, since ParseNativeResult
                    // reads its lines and texts.
                    if (result != IntPtr.Zero)
                        owner._destroy?.Invoke(result);
                    pin.Free();
                }
            }
        }
    }

    /// <summary>
    /// In Run its fields carry the pixel type, columns, rows, a zero, the row stride and the pixel
    /// pointer. It is passed by ref, so field order and types must match what the native recognize
    /// call reads.
    /// </summary>
    private struct NativeBoxInfo
    {
        public int BoxX;
        public int BoxY;
        public int BoxWidth;
        public int BoxHeight;
        public long ResultCount;
        public nint ResultPointer;
    }

    /// <summary>
    /// Geometry reads this layout directly from a native pointer, so the corner order here decides
    /// which point each field receives.
    /// </summary>
    private struct NativeQuad
    {
        public float TopLeftX;
        public float TopLeftY;
        public float TopRightX;
        public float TopRightY;
        public float BottomRightX;
        public float BottomRightY;
        public float BottomLeftX;
        public float BottomLeftY;
    }

    /// <summary>
    /// Every delegate that returns long reports success as 0; all callers in this class treat any
    /// other value as failure.
    /// </summary>
    private delegate long CreateContextDelegate(out nint context);
    private delegate long InitializeDelegate(nint dataPath, nint configuration, nint context, out nint handle);
    private delegate long SetOptionDelegate(nint options, long value);
    private delegate long GetLongDelegate(nint handle, out long value);
    private delegate long CreateEngineDelegate(nint handle, out nint engine);
    private delegate long GetWordCountDelegate(nint handle, out long count);
    private delegate long GetTextDelegate(nint handle, out nint text);
    private delegate long GetConfidenceDelegate(nint handle, out float confidence);
    private delegate void ReleaseDelegate(nint handle);
    private delegate void DisposeDelegate(nint handle);
    private delegate long SetFlagDelegate(nint context, byte flag);
    private delegate long CreateOptionsDelegate(out nint options);
    private delegate long RecognizeDelegate(nint handle, ref NativeBoxInfo box, nint options, out nint result);
    private delegate long CreateRecognizerDelegate(nint handle, long index, out nint recognizer);
    private delegate long GetBoxDelegate(nint handle, out nint box);
    private delegate long GetLineDelegate(nint result, long index, out nint line);
    private delegate long GetLineBoxDelegate(nint line, out nint box);
    private delegate void DestroyDelegate(nint handle);
    private delegate void ReleaseOptionsDelegate(nint options);
}
