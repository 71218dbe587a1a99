/*
 * Opens a DirectShow video capture device and hands each raw sample buffer to the owner's handler,
 * unconverted, from the driver's streaming callback. Start launches a dedicated MTA thread that
 * binds the device moniker, scans the source pin's stream caps to commit a mode, wires source,
 * SampleGrabber and null renderer, reads the connected format into the width, height, layout and
 * bottom-up fields, runs the graph and then blocks until Dispose sets the stop event. The grabber
 * calls back through a hand-built native COM object whose vtable points at static unmanaged
 * methods and which holds a GCHandle to the backend, so BufferCB can reach OnRawSampleBuffer. The
 * graph thread's own finally block tears everything down: it stops the graph, detaches the
 * callback, removes and releases the filters and drops the callback object's reference.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;
using App.Media;
using PS5Translator.Core.Modules.LiveSession;

namespace PS5Translator.Windows.Services;

/// <summary>
/// Raw DirectShow SampleGrabber + ISampleGrabberCB native (stdcall) callback.
///
/// Frames are handed to the owner in the source pixel format
/// (YUY2/UYVY/NV12/RGB24/RGB32) straight out of the driver callback.
///
/// The source pin's IAMStreamConfig caps are scanned and the best mode for the
/// capture profile is committed before the graph is connected. The connected
/// mode is what ActiveWidth/ActiveHeight/ActiveFormatLabel report after
/// Start() returns.
/// </summary>
[Obfuscation(Exclude = true, ApplyToMembers = true)]
internal sealed partial class DirectShowCaptureBackend : IDisposable
{
    /// <summary>
    /// Called on the DirectShow streaming thread from CbBuffer via OnRawSampleBuffer; dataPtr is
    /// the buffer DirectShow passed to BufferCB and bufferLen its byte count, which has already
    /// been checked to be at least PixelConverter's expected size for layout, width and height.
    /// </summary>
    internal delegate void DirectShowRawFrameHandler(
        nint dataPtr,
        int bufferLen,
        int width,
        int height,
        CaptureRawPixelLayout layout,
        bool rgbBottomUp);

    /// <summary>
    /// Class IDs turned into COM types with Type.GetTypeFromCLSID and created with
    /// Activator.CreateInstance; a null type means the class is not registered.
    /// </summary>
    static readonly Guid ClsidSystemDeviceEnum = new("62BE5D10-60EB-11D0-BD3B-00A0C911CE86");
    static readonly Guid ClsidVideoInputDeviceCategory = new("860BB310-5D01-11D0-BD3B-00A0C911CE86");
    static readonly Guid ClsidFilterGraph = new("E436EBB3-524F-11CE-9F53-0020AF0BA770");
    static readonly Guid ClsidSampleGrabber = new("C1F400A0-3F08-11D3-9F0B-006008039E37");
    static readonly Guid ClsidNullRenderer = new("C1F400A4-3F08-11D3-9F0B-006008039E37");

    /// <summary>
    /// Compared against AM_MEDIA_TYPE major and subtype fields; subtype checks are paired with a
    /// FOURCC comparison so a mode matches on either.
    /// </summary>
    static readonly Guid MediaTypeVideo = new("73646576-0000-0010-8000-00AA00389B71");
    static readonly Guid MediaSubtypeYuy2 = new("32595559-0000-0010-8000-00AA00389B71");
    static readonly Guid MediaSubtypeUyvy = new("59565955-0000-0010-8000-00AA00389B71");
    static readonly Guid MediaSubtypeNv12 = new("3231564E-0000-0010-8000-00AA00389B71");
    static readonly Guid MediaSubtypeMjpg = new("47504A4D-0000-0010-8000-00AA00389B71");
    static readonly Guid MediaSubtypeRgb32 = new("E436EB76-524F-11CE-9F53-0020AF0BA770");
    static readonly Guid MediaSubtypeArgb32 = new("773C9AC0-3274-11D0-B724-00AA006C1A01");
    static readonly Guid MediaSubtypeRgb24 = new("E436EB7D-524F-11CE-9F53-0020AF0BA770");
    /// <summary>
    /// Select which header layout TryParseVideoHeader reads; any other format type is rejected.
    /// </summary>
    static readonly Guid FormatVideoInfo = new("05589F80-C356-11CE-BF01-00AA0055595A");
    static readonly Guid FormatVideoInfo2 = new("F72A76A0-EB0A-11D0-ACE4-0000C0CC16BA");

    /// <summary>
    /// The two interface IDs CbQueryInterface answers for the native callback object.
    /// </summary>
    static readonly Guid IidIUnknown = new("00000000-0000-0000-C000-000000000046");
    static readonly Guid IidISampleGrabberCB = new("0579154A-2B53-4994-B0D0-E773148EFF85");

    /// <summary>
    /// Invoked on the streaming thread, not on the thread that called Start.
    /// </summary>
    readonly DirectShowRawFrameHandler _onRawFrame;
    Thread? _graphThread;
    /// <summary>
    /// These COM references are created in BuildAndRunGraphOnMta and released in
    /// TeardownComObjects, both on the graph thread, so the apartment that made them also frees
    /// them.
    /// </summary>
    IGraphBuilder? _graph;
    IMediaControl? _mediaControl;
    IBaseFilter? _sourceFilter;
    IBaseFilter? _grabberFilter;
    IBaseFilter? _nullFilter;
    ISampleGrabber? _sampleGrabber;
    /// <summary>
    /// The graph thread waits on this after a successful start; Dispose sets it, and Start resets
    /// it so a Set left over from an earlier Dispose cannot end the new thread at once.
    /// </summary>
    readonly ManualResetEventSlim _stopGraphEvent = new(false);
    /// <summary>
    /// Holds the creation reference of the native callback object; teardown swaps it to zero so
    /// that reference is dropped at most once.
    /// </summary>
    nint _nativeCallbackPtr;

    /// <summary>
    /// Written by ReadConnectedGrabberFormat before _running turns true, then read by the callback
    /// on the streaming thread; _height is stored as an absolute value.
    /// </summary>
    int _width;
    int _height;
    /// <summary>
    /// Set only in the RGB branches, true when the connected header's height is positive.
    /// </summary>
    bool _rgbBottomUp;
    CaptureRawPixelLayout _pixelLayout;
    /// <summary>
    /// Volatile because the streaming thread polls it on each sample while the graph thread and
    /// Dispose clear it.
    /// </summary>
    volatile bool _running;

    /// <summary>
    /// Zero until a graph has connected; meaningful once Start has returned without throwing.
    /// </summary>
    public int ActiveWidth => _width;
    public int ActiveHeight => _height;
    /// <summary>
    /// Stays "auto" until ReadConnectedGrabberFormat picks a label from the connected type.
    /// </summary>
    public string ActiveFormatLabel { get; private set; } = "auto";

    /// <summary>
    /// One vtable shared by every callback instance, built on first use of the type.
    /// </summary>
    static readonly nint s_sampleGrabberCbVtbl = InitSampleGrabberCbVtbl();

    /// <summary>
    /// Stores the handler only; no COM work happens until Start.
    /// </summary>
    public DirectShowCaptureBackend(
        DirectShowRawFrameHandler onRawFrame)
    {
        _onRawFrame = onRawFrame;
    }

    /// <summary>
    /// Lists video input monikers with their FriendlyName and DevicePath, scoring each friendly
    /// name with the caller's function. Monikers without a friendly name are skipped. An exception
    /// stops the walk but still returns the devices gathered so far. Sorting is by score
    /// descending, then name ignoring case: scores B=5, A=0, C=5 come out B, C, A.
    /// </summary>
    public static List<CaptureCardDeviceInfo> EnumerateVideoDevices(Func<string, int> scoreDevice)
    {
        var results = new List<(CaptureCardDeviceInfo Device, int Score)>();
        // Null when the system device enumerator class is not registered, in which case the list
        // is empty.
        Type? enumType = Type.GetTypeFromCLSID(ClsidSystemDeviceEnum);
        if (enumType is null)
            return new List<CaptureCardDeviceInfo>();

        ICreateDevEnum? createDevEnum = null;
        System.Runtime.InteropServices.ComTypes.IEnumMoniker? enumM = null;
        try
        {
            createDevEnum = Activator.CreateInstance(enumType) as ICreateDevEnum;
            if (createDevEnum is null)
                return new List<CaptureCardDeviceInfo>();

            var videoCat = ClsidVideoInputDeviceCategory;
            // Any non-zero HRESULT, success codes included, is treated as having no devices to
            // list.
            int hr = createDevEnum.CreateClassEnumerator(ref videoCat, out enumM, 0);
            if (hr != 0 || enumM is null)
                return new List<CaptureCardDeviceInfo>();

            // A one-element array receives each moniker; Next returns 0 only when it filled that
            // slot.
            var monikerSlot = new System.Runtime.InteropServices.ComTypes.IMoniker[1];
            while (enumM.Next(1, monikerSlot, nint.Zero) == 0 && monikerSlot[0] is not null)
            {
                System.Runtime.InteropServices.ComTypes.IMoniker m = monikerSlot[0]!;
                try
                {
                    // Either string may be null when the property bag cannot be read.
                    var (friendly, dsPath) = ReadMonikerStrings(m);
                    if (string.IsNullOrWhiteSpace(friendly))
                        continue;

                    // The DevicePath becomes the label when present, which is the same value
                    // BindMatchingDeviceFilter later compares a deviceId against.
                    var label = !string.IsNullOrWhiteSpace(dsPath)
                        ? dsPath!
                        : "DirectShow · " + friendly;
                    // The third constructor argument is true only for a positive score.
                    int score = scoreDevice(friendly);
                    results.Add((new CaptureCardDeviceInfo(
                        label,
                        friendly,
                        score > 0), score));
                }
                finally
                {
                    // Runs on the continue path too, so skipped monikers are released as well.
                    Marshal.ReleaseComObject(m);
                }
            }
        }
        catch { /* ignore */ }
        finally
        {
            // Released in reverse order of creation, whether the walk ended normally or by
            // exception.
            if (enumM is not null) Marshal.ReleaseComObject(enumM);
            if (createDevEnum is not null) Marshal.ReleaseComObject(createDevEnum);
        }

        // The score exists only for ordering; callers receive the device records alone.
        return results
            .OrderByDescending(x => x.Score)
            .ThenBy(x => x.Device.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(x => x.Device)
            .ToList();
    }

    /// <summary>
    /// Blocks the caller until the graph thread reports success or failure, for at most 6 seconds
    /// or until cancellation. Timeout, cancellation and a build error all call Dispose, which
    /// signals the graph thread to tear down, and then throw. On return the Active properties
    /// describe the connected mode.
    /// </summary>
    public void Start(string deviceId, string rawDisplayName, QualityProfile profile, CancellationToken cancellationToken = default)
    {
        // deviceId is matched against the moniker's DevicePath (or its USB "vid_" token);
        // rawDisplayName is the FriendlyName fallback.
        ManualResetEventSlim startedSignal = new(false);
        // Must happen before the thread starts; otherwise the worker could pass straight through
        // Wait on a stale signal.
        _stopGraphEvent.Reset();
        // Captured by the lambda and read only after startedSignal fires, so the Set/Wait pair
        // orders the write before the read.
        Exception? startError = null;

        _graphThread = new Thread(() =>
        {
            try
            {
                // Builds, connects and runs the graph entirely on this thread.
                BuildAndRunGraphOnMta(deviceId, rawDisplayName, profile);
                startedSignal.Set();
                // Keeps the thread, and the COM objects it created, alive for the whole capture
                // session.
                _stopGraphEvent.Wait();
            }
            catch (Exception ex)
            {
                // The error is stored before the signal so Start can see it once Wait returns.
                startError = ex;
                startedSignal.Set();
            }
            finally
            {
                // Runs after success or failure; every field it touches is null-checked, so a
                // graph abandoned halfway is still released.
                TeardownComObjects();
            }
        })
        {
            // A background thread does not keep the process alive if Dispose is never called.
            IsBackground = true,
            Name = "MceDS-",
        };

        // The apartment must be set before Start; the COM objects are then created in the
        // multithreaded apartment.
        _graphThread.SetApartmentState(ApartmentState.MTA);
        _graphThread.Start();

        try
        {
            // Wait throws OperationCanceledException if the token fires first, which the catch
            // below handles.
            bool ok = startedSignal.Wait(TimeSpan.FromSeconds(6), cancellationToken);
            if (!ok)
            {
                // If the build finishes late, its Wait on the stop event returns at once because
                // Dispose has already set it, so the late graph is torn down straight away.
                Dispose();
                throw new TimeoutException("DirectShow pipeline timed out for device: " + rawDisplayName);
            }
        }
        catch (OperationCanceledException)
        {
            Dispose();
            throw;
        }

        // Reached only after the signal, so startError is final here.
        if (startError is not null)
        {
            Dispose();
            throw startError;
        }
    }

    /// <summary>
    /// Order matters: the source format is committed before any pin is connected, the grabber's
    /// media type and callback are set before connecting, the real format is read only after
    /// connection, and _running turns true before Run. Failures throw into Start's error path.
    /// </summary>
    void BuildAndRunGraphOnMta(string deviceId, string rawDisplayName, QualityProfile profile)
    {
        // Throws when no moniker matches either the device id or the display name.
        _sourceFilter = BindMatchingDeviceFilter(deviceId, rawDisplayName);
        if (_sourceFilter is null)
        {
            throw new InvalidOperationException("Could not bind DirectShow source filter for device: " + rawDisplayName);
        }

        // Each required class is resolved by CLSID and created; a missing registration or a failed
        // creation throws with the stage named.
        Type graphType = Type.GetTypeFromCLSID(ClsidFilterGraph)
            ?? throw new InvalidOperationException("CLSID_FilterGraph is not registered");
        _graph = (IGraphBuilder)(Activator.CreateInstance(graphType)
            ?? throw new InvalidOperationException("Unable to instantiate FilterGraph"));

        Type grabberType = Type.GetTypeFromCLSID(ClsidSampleGrabber)
            ?? throw new InvalidOperationException("CLSID_SampleGrabber is not registered");
        _grabberFilter = (IBaseFilter)(Activator.CreateInstance(grabberType)
            ?? throw new InvalidOperationException("Unable to instantiate SampleGrabber"));

        Type nullType = Type.GetTypeFromCLSID(ClsidNullRenderer)
            ?? throw new InvalidOperationException("CLSID_NullRenderer is not registered");
        _nullFilter = (IBaseFilter)(Activator.CreateInstance(nullType)
            ?? throw new InvalidOperationException("Unable to instantiate Null renderer"));

        // CheckHr throws on any negative HRESULT; the strings are the filter names inside the
        // graph.
        CheckHr(_graph.AddFilter(_sourceFilter, "VideoCapture"), "add source");
        CheckHr(_graph.AddFilter(_grabberFilter, "GrabberIn"), "add grabber");
        CheckHr(_graph.AddFilter(_nullFilter, "NullSink"), "add null");

        // A cast on the COM wrapper queries the same grabber object for ISampleGrabber.
        _sampleGrabber = (ISampleGrabber)_grabberFilter;

        // First output pin of the capture filter.
        IPin? capOut = FindFirstPin(_sourceFilter, pinDirOutput: true)
            ?? throw new InvalidOperationException("Source filter has no output pins");

        // Scan the source pin's IAMStreamConfig caps and commit to the
        // best mode for the profile. Returns the resulting mode's
        // subtype label (e.g. "YUY2"/"NV12"/"UYVY"), or string.Empty if the
        // card's caps could not be inspected.
        string pinHintLabel = TryConfigurePreferredStreamFormat(capOut, profile);

        // The finally releases capOut whether building succeeds or throws.
        try
        {
            Guid subSwitch;
            // The committed mode's label picks the grabber's requested subtype; "MJPEG", "RGB32",
            // "auto" and an empty label all fall to RGB32.
            switch (pinHintLabel)
            {
                case "YUY2": subSwitch = MediaSubtypeYuy2; break;
                case "NV12": subSwitch = MediaSubtypeNv12; break;
                case "UYVY": subSwitch = MediaSubtypeUyvy; break;
                default: subSwitch = MediaSubtypeRgb32; break;
            }

            Guid sub = subSwitch;
            // Default leaves the format block pointer, unkPtr and sizes zero, so no format block
            // is attached and nothing in this struct needs freeing.
            AMMediaType desiredMt = default;
            desiredMt.majorType = MediaTypeVideo;
            desiredMt.subType = sub;
            // The same format type that TryConfigurePreferredStreamFormat rewards with its bonus.
            desiredMt.formatType = FormatVideoInfo;

            CheckHr(_sampleGrabber.SetMediaType(ref desiredMt), "SetMediaType");
            // False keeps the grabber delivering samples continuously rather than stopping after
            // one.
            _sampleGrabber.SetOneShot(false);
            // Pixels are handed on straight from the callback, so the grabber
            // does not need to keep its own copy of each sample.
            _sampleGrabber.SetBufferSamples(false);
            // The new object starts with one reference, which _nativeCallbackPtr owns until
            // teardown.
            _nativeCallbackPtr = CreateNativeSampleGrabberCb(this);
            // 1 = BufferCB: the callback receives the raw sample buffer.
            CheckHr(_sampleGrabber.SetCallback(_nativeCallbackPtr, 1), "SetCallback");

            // Each found pin holds a reference that the finally below releases.
            IPin pinIn = FindFirstPin(_grabberFilter, pinDirOutput: false)
                ?? throw new InvalidOperationException("SampleGrabber has no input");
            IPin pinGOut = FindFirstPin(_grabberFilter, pinDirOutput: true)
                ?? throw new InvalidOperationException("SampleGrabber has no output");
            IPin pinNul = FindFirstPin(_nullFilter, pinDirOutput: false)
                ?? throw new InvalidOperationException("Null renderer has no input");

            try
            {
                // ConnectDirect joins the pins with nothing in between; if that fails, Connect
                // lets the graph manager insert intermediate filters.
                int hr = _graph.ConnectDirect(capOut, pinIn, nint.Zero);
                if (hr < 0)
                    hr = _graph.Connect(capOut, pinIn);
                // Reached only when both connection attempts failed with the hinted subtype.
                if (hr < 0)
                {
                    // Some drivers reject the requested media type; retry with an RGB32 grabber type.
                    var fallback = default(AMMediaType);
                    fallback.majorType = MediaTypeVideo;
                    fallback.subType = MediaSubtypeRgb32;
                    fallback.formatType = FormatVideoInfo;
                    // Its HRESULT is not checked; the connection attempts that follow decide
                    // success.
                    _sampleGrabber.SetMediaType(ref fallback);
                    hr = _graph.ConnectDirect(capOut, pinIn, nint.Zero);
                    if (hr < 0) hr = _graph.Connect(capOut, pinIn);
                    // If the RGB32 attempt also fails, this throws and the build aborts.
                    CheckHr(hr, "Connect Source->Grabber");
                }

                // The grabber's output must be connected to the null renderer for samples to flow
                // through the grabber.
                int hr2 = _graph.ConnectDirect(pinGOut, pinNul, nint.Zero);
                if (hr2 < 0)
                    hr2 = _graph.Connect(pinGOut, pinNul);
                CheckHr(hr2, "Connect Grabber->Null");
            }
            finally
            {
                // The pins were only needed for connecting; the graph keeps its own references to
                // them.
                Marshal.ReleaseComObject(pinNul);
                Marshal.ReleaseComObject(pinGOut);
                Marshal.ReleaseComObject(pinIn);
            }

            // The connected type can differ from the hint, for example after the RGB32 retry, so
            // the real format is read here rather than assumed.
            ReadConnectedGrabberFormat(_sampleGrabber, pinHintLabel);

            // A null sync source runs the graph without a reference clock, so samples are passed
            // on as they arrive instead of being scheduled by timestamp. Failure here is ignored.
            if (_graph is IMediaFilter mf)
            {
                try { mf.SetSyncSource(nint.Zero); } catch { /* optional */ }
            }

            // Queried from the graph object itself.
            _mediaControl = (IMediaControl)_graph;

            // Set before Run so the first samples are not dropped by the check in
            // OnRawSampleBuffer.
            _running = true;

            // A negative HRESULT clears the flag again and throws into Start's error path.
            int hrRun = _mediaControl.Run();
            if (hrRun < 0)
            {
                _running = false;
                Marshal.ThrowExceptionForHR(hrRun);
            }

            // Waits up to 1000 ms for the state change; the returned code and the state are
            // discarded.
            _mediaControl.GetState(1000, out _);
        }
        finally
        {
            Marshal.ReleaseComObject(capOut);
        }
    }

    /// <summary>
    /// Stores the connected width, absolute height, layout code, bottom-up flag and label. A match
    /// on either the subtype GUID or the header's FOURCC counts, and branches are tried in the
    /// order NV12, YUY2, UYVY, RGB24, with everything else treated as 32-bit RGB.
    /// </summary>
    void ReadConnectedGrabberFormat(ISampleGrabber grabber, string pinHintLabel)
    {
        // Pulled straight off the connected grabber pin.
        CheckHr(grabber.GetConnectedMediaType(out var mt), "GetConnectedMediaType");

        try
        {
            // Fails for format types other than the two video headers and for blocks shorter than
            // those headers.
            if (!TryParseVideoHeader(mt.formatType, mt.formatPtr, mt.formatSize,
                out int w, out int h, out uint fcc, out short bitCount, out _))
            {
                throw new InvalidOperationException("Unsupported connected format type");
            }

            _width = w;
            // A header height of -1080 gives _height 1080 with _rgbBottomUp false; +1080 gives
            // 1080 with true.
            _height = Math.Abs(h);

            if (mt.subType == MediaSubtypeNv12 || fcc == 0x3231564E /* NV12 */)
            {
                _pixelLayout = CaptureRawPixelLayout.Bgra; // PixelConverter reads Bgra as NV12
                ActiveFormatLabel = "NV12";
                return;
            }

            if (mt.subType == MediaSubtypeYuy2 || fcc == 0x32595559 /* YUY2 */)
            {
                _pixelLayout = CaptureRawPixelLayout.Rgba; // PixelConverter reads Rgba as YUY2
                ActiveFormatLabel = "YUY2";
                return;
            }

            if (mt.subType == MediaSubtypeUyvy || fcc == 0x59565955 /* UYVY */)
            {
                _pixelLayout = CaptureRawPixelLayout.Nv12; // PixelConverter reads Nv12 as UYVY
                ActiveFormatLabel = "UYVY";
                return;
            }

            // && binds tighter than ||, so this matches either the RGB24 subtype or a zero
            // compression code with 24 bits per pixel.
            if (mt.subType == MediaSubtypeRgb24 || fcc == 0x00000000 && bitCount == 24)
            {
                _pixelLayout = CaptureRawPixelLayout.I420; // PixelConverter reads I420 as RGB24
                _rgbBottomUp = h > 0;
                // The committed caps label wins when one exists, otherwise "RGB24".
                ActiveFormatLabel = !string.IsNullOrEmpty(pinHintLabel) ? pinHintLabel : "RGB24";
                return;
            }

            // RGB32 / ARGB32
            _pixelLayout = CaptureRawPixelLayout.Unknown; // PixelConverter reads Unknown as BGRA32
            // Same sign rule as the RGB24 branch.
            _rgbBottomUp = h > 0;
            // A hint of "RGB32" in any case gives "RGB32"; any other hint, including an empty one,
            // gives "MJPEG".
            ActiveFormatLabel = string.Equals(pinHintLabel, "RGB32", StringComparison.OrdinalIgnoreCase)
                ? "RGB32"
                : "MJPEG";
        }
        finally
        {
            // Releases the format block and any pUnk the grabber handed back with the connected
            // type.
            FreeMediaTypeFields(ref mt);
        }
    }

    // -----------------------------------------------------------------
    // Frame callback (invoked through the native callback vtable)
    // -----------------------------------------------------------------

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    int OnRawSampleBuffer(double sampleTime, nint pBuffer, int bufferLen)
    {
        // Every path returns 0 to the grabber; samples are dropped while stopped, before a format
        // is known or when the pointer is null.
        if (!_running || pBuffer == nint.Zero || _width <= 0 || _height <= 0)
            return 0;

        // Buffers shorter than one full frame for the current layout and size are skipped rather
        // than passed on.
        int expectedLen = PixelConverter.GetFrameByteCount(_pixelLayout, _width, _height);
        if (bufferLen < expectedLen)
            return 0;

        // Runs synchronously on the streaming thread, so a slow handler holds up delivery of the
        // next sample.
        _onRawFrame(pBuffer, bufferLen, _width, _height, _pixelLayout, _rgbBottomUp);
        return 0;
    }

    // -----------------------------------------------------------------
    // Pixel conversion wrappers
    // -----------------------------------------------------------------

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    static unsafe void ConvertYuy2ToBgraBt709(byte* src, byte* dst, int width, int height,
        bool uyvyOrder)
    {
        // Packed 4:2:2 uses 2 bytes per pixel and BGRA uses 4; for width 1920 the source stride is
        // 3840 and the destination stride 7680. uyvyOrder selects byte order.
        PixelConverter.ConvertYuyvToBgra(
            src,
            width * 2,
            dst,
            width * 4,
            width,
            height,
            uyvyOrder);
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    static unsafe void ConvertNv12ToBgraBt709(byte* src, byte* dst, int width, int height)
    {
        // The source stride equals the width because the NV12 luma plane has 1 byte per pixel; for
        // width 1280 that is 1280 against 5120 for BGRA.
        PixelConverter.ConvertNv12ToBgra(
            src,
            width,
            dst,
            width * 4,
            width,
            height);
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    static unsafe void ConvertRgb24ToBgra(byte* src, byte* dst, int width, int height, bool bottomUp)
    {
        // The BGRA stride is width * 4; bottomUp tells the copier the source rows run bottom to
        // top.
        PixelConverter.CopyBgr24ToBgra32(
            src,
            dst,
            width * 4,
            width,
            height,
            bottomUp);
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    static unsafe void ConvertRgb32ToBgra(byte* src, byte* dst, int width, int height, bool bottomUp)
    {
        // Copies 32-bit rows into a BGRA buffer of stride width * 4, flipping row order when
        // bottomUp is true.
        PixelConverter.CopyBgra32Rows(
            src,
            dst,
            width * 4,
            width,
            height,
            bottomUp);
    }

    // -----------------------------------------------------------------
    // DirectShow setup helpers
    // -----------------------------------------------------------------

    static string TryConfigurePreferredStreamFormat(
        IPin srcOutPin,
        QualityProfile profile)
    {
        // Scan IAMStreamConfig caps and commit to the best-scoring
        // mode. Returns the selected subtype label (e.g. "YUY2"/"NV12"/"UYVY")
        // or string.Empty if caps could not be inspected.
        if (srcOutPin is not IAMStreamConfig sc)
            return string.Empty;

        // sizeOf is the size of the caps structure each GetStreamCaps call fills; a non-zero
        // HRESULT abandons probing.
        if (sc.GetNumberOfCapabilities(out int capCount, out int sizeOf) != 0)
            return string.Empty;
        if (capCount <= 0 || sizeOf <= 0)
            return string.Empty;

        // One caps buffer is reused for every index; pBest owns the best media type found so far
        // and is freed in the finally.
        nint pInfo = Marshal.AllocHGlobal(sizeOf);
        nint pBest = nint.Zero;
        double bestScore = double.NegativeInfinity;
        string bestSub = string.Empty;
        long bestAvgTimePerFrame = 0;

        try
        {
            for (int i = 0; i < capCount; i++)
            {
                // Indexes the driver cannot describe are skipped.
                if (sc.GetStreamCaps(i, out nint pCaps, pInfo) != 0 || pCaps == nint.Zero)
                    continue;

                // A struct copy; the format block still belongs to pCaps, so each discard path
                // calls DeleteMediaTypePtr.
                var mt = Marshal.PtrToStructure<AMMediaType>(pCaps);
                if (mt.majorType != MediaTypeVideo)
                {
                    DeleteMediaTypePtr(pCaps);
                    continue;
                }

                if (!TryParseVideoHeader(mt.formatType, mt.formatPtr, mt.formatSize,
                        out int w, out int rawH, out uint fcc, out short bitCount, out long avgTimePerFrame))
                {
                    DeleteMediaTypePtr(pCaps);
                    continue;
                }

                // Negative heights denote top-down RGB and are compared by magnitude.
                int h = Math.Abs(rawH);

                // Only modes between 640x480 and 3840x2160 are considered.
                if (w < 640 || w > 3840 || h < 480 || h > 2160)
                {
                    // 1280x720 stays in the running; 720x576 and 4096x2160 are discarded.
                    DeleteMediaTypePtr(pCaps);
                    continue;
                }

                // Frame interval range from VIDEO_STREAM_CONFIG_CAPS (unit = 100ns per frame)
                long minFps100ns = sizeOf >= 120 ? Marshal.ReadInt64(pInfo, 104) : avgTimePerFrame;
                // The range fields are read only from a caps block of at least 120 bytes;
                // otherwise the mode's own interval serves as both bounds.
                long maxFps100ns = sizeOf >= 120 ? Marshal.ReadInt64(pInfo, 112) : avgTimePerFrame;
                // In 100 ns units, 166666 is about 16.7 ms per frame (60 fps) and 333333 about
                // 33.3 ms (30 fps).
                long reqFps100ns = profile.MaxFps >= 60 ? 166666L : 333333L; // 60 || 30

                // With a range of 166666 to 333333 and a 60 fps request the result is 166666; a
                // mode whose shortest interval is 333333 clamps the request to 333333.
                long chosenRef = avgTimePerFrame > 0 ? avgTimePerFrame : reqFps100ns;
                if (minFps100ns > 0 && maxFps100ns >= minFps100ns)
                    chosenRef = Math.Clamp(reqFps100ns, minFps100ns, maxFps100ns);

                // The shortest interval gives the fastest rate: 10,000,000 / 166666 is about 60.0;
                // with no interval at all 30 is assumed.
                double maxFps = minFps100ns > 0
                    ? (10_000_000.0 / minFps100ns)
                    : (avgTimePerFrame > 0 ? (10_000_000.0 / avgTimePerFrame) : 30.0);

                // The label drives both the format part of the score and the grabber subtype
                // picked later.
                string sub = ClassifySubtype(mt.subType, fcc);
                double score = ScoreDirectShowCap(h, maxFps, sub, profile);

                // bonus for VIDEOINFOHEADER modes, which match the grabber's requested format type
                if (mt.formatType == FormatVideoInfo) score += 5000;
                // Strictly greater, so on a tie the earlier caps index is kept.
                if (score > bestScore)
                {
                    if (pBest != nint.Zero)
                        DeleteMediaTypePtr(pBest);
                    bestScore = score;
                    pBest = pCaps;
                    bestSub = sub;
                    // Zero means keep the mode's own interval; a value is written into the format
                    // block only when clamping changed it.
                    bestAvgTimePerFrame = chosenRef != avgTimePerFrame ? chosenRef : 0L;
                    continue;
                }

                DeleteMediaTypePtr(pCaps);
            }

            // push chosen mode
            if (pBest != nint.Zero)
            {
                // The copy's formatPtr points into the block pBest owns, so the write below edits
                // that block.
                var pick = Marshal.PtrToStructure<AMMediaType>(pBest);
                // Offset 40 is AvgTimePerFrame in both header layouts; a block of at least 48
                // bytes has room for the 8-byte value.
                if (bestAvgTimePerFrame > 0 && pick.formatPtr != nint.Zero && pick.formatSize >= 48)
                {
                    Marshal.WriteInt64(pick.formatPtr, 40, bestAvgTimePerFrame);
                }

                // On success the committed label is returned; a failed SetFormat falls through to
                // an empty label, and pBest is freed in the finally either way.
                if (sc.SetFormat(ref pick) == 0)
                {
                    string outName = bestSub;
                    return outName;
                }
            }
        }
        catch { /* caps probing is best effort */ }
        finally
        {
            if (pBest != nint.Zero) DeleteMediaTypePtr(pBest);
            Marshal.FreeHGlobal(pInfo);
        }

        // An empty result makes the caller request RGB32 from the grabber.
        return string.Empty;
    }

    /// <summary>
    /// Example with no preferred height, MaxFps 60 and mode 0: 1080-line YUY2 reaching 60 fps
    /// scores 1600 + 600 + 280 = 2480, while 2160-line NV12 capped at 30 fps scores 1500 + 200 +
    /// 280 = 1980. The caller adds 5000 for VIDEOINFOHEADER modes, which outweighs every term here.
    /// </summary>
    static double ScoreDirectShowCap(int h, double maxFps, string sub, QualityProfile profile)
    {
        // Higher is better.
        // 1) Height: exact preferred height, or a fixed table when none is set
        // 2) Frame rate: bonus when the mode reaches the profile's rate
        // 3) Pixel format: mode 1 favours YUV/MJPEG, mode 2 favours RGB,
        //    otherwise YUV/MJPEG first with RGB as the fallback.
        bool isRgb = string.Equals(sub, "RGB32", StringComparison.OrdinalIgnoreCase);
        // ClassifySubtype also labels RGB24 modes "RGB32", so they score as RGB; "auto" counts as
        // neither and gets no format adjustment.
        bool isYuvOrMjpg = sub == "YUY2" || sub == "NV12" || sub == "UYVY" || sub == "MJPEG";
        double s = 0;

        if (profile.PreferredHeight > 0)
        {
            // With a preferred height of 1080, a 1080-line mode earns 2000 and a 720-line mode
            // loses 180.
            if (h == profile.PreferredHeight) s += 2000;
            else s -= Math.Abs(h - profile.PreferredHeight) * 0.5;
        }
        else
        {
            // 1080 ranks above 1440, which ranks above 2160; any other height adds nothing.
            if (h == 2160) s += 1500;
            else if (h == 1440) s += 1550;
            else if (h == 1080) s += 1600;
            else if (h == 720) s += 1100;
        }

        // The 58 and 29 thresholds let rates such as 59.94 and 29.97 count as 60 and 30.
        if (profile.MaxFps >= 60)
        {
            if (maxFps >= 58) s += 600;
            else if (maxFps >= 29) s += 200;
        }
        else
        {
            if (maxFps >= 29) s += 500;
        }

        // Mode 1 penalises RGB by 400, mode 2 rewards only RGB, and any other value gives a mild
        // YUV and MJPEG preference.
        if (profile.PixelFormatMode == 1)
        {
            if (isYuvOrMjpg) s += 380;
            else if (isRgb) s -= 400;
        }
        else if (profile.PixelFormatMode == 2)
        {
            if (isRgb) s += 500;
        }
        else
        {
            if (isYuvOrMjpg) s += 280;
            else if (isRgb) s += 40;
        }

        return s;
    }

    /// <summary>
    /// Checks the subtype GUID or the header FOURCC, in the order UYVY, YUY2, NV12, MJPEG, then
    /// RGB; a zero compression code also yields "RGB32" and anything unrecognised yields "auto".
    /// </summary>
    static string ClassifySubtype(Guid sub, uint fourCc)
    {
        if (sub == MediaSubtypeUyvy || fourCc == 0x59565955u) return "UYVY";
        if (sub == MediaSubtypeYuy2 || fourCc == 0x32595559u) return "YUY2";
        if (sub == MediaSubtypeNv12 || fourCc == 0x3231564Eu) return "NV12";
        if (sub == MediaSubtypeMjpg || fourCc == 0x47504A4Du) return "MJPEG";
        if (sub == MediaSubtypeRgb32 || sub == MediaSubtypeArgb32) return "RGB32";
        if (sub == MediaSubtypeRgb24 || fourCc == 0x00000000u) return "RGB32";
        return "auto";
    }

    /// <summary>
    /// Reads size, raw signed height, compression code, bit depth and frame interval straight from
    /// the format block. The minimum sizes, 112 and 88, are the full header lengths, so every
    /// offset read lies inside the block. Returns false, with every output zero, for a null
    /// pointer, an unknown format type or a short block, and also false when width is not positive
    /// or height is zero.
    /// </summary>
    static bool TryParseVideoHeader(
        Guid formatType,
        nint formatPtr,
        int formatSize,
        out int width,
        out int rawHeight,
        out uint fourCc,
        out short bitCount,
        out long avgTimePerFrame)
    {
        width = 0;
        rawHeight = 0;
        fourCc = 0;
        bitCount = 0;
        avgTimePerFrame = 0;
        if (formatPtr == nint.Zero)
            return false;

        // VIDEOINFOHEADER2 adds fields ahead of the bitmap header, which therefore starts 24 bytes
        // later than in VIDEOINFOHEADER.
        if (formatType == FormatVideoInfo2 && formatSize >= 112)
        {
            // VIDEOINFOHEADER2 layout:
            //     [40]     LONGLONG AvgTimePerFrame
            //     [72]     BITMAPINFOHEADER
            //     [76] biWidth, [80] biHeight, [86] biBitCount, [88] biCompression
            avgTimePerFrame = Marshal.ReadInt64(formatPtr, 40);
            width = Marshal.ReadInt32(formatPtr, 76);
            rawHeight = Marshal.ReadInt32(formatPtr, 80);
            fourCc = (uint)Marshal.ReadInt32(formatPtr, 88);
            bitCount = Marshal.ReadInt16(formatPtr, 86);
            return width > 0 && rawHeight != 0;
        }

        // The plain VIDEOINFOHEADER layout the grabber is asked for.
        if (formatType == FormatVideoInfo && formatSize >= 88)
        {
            // VIDEOINFOHEADER layout:
            // [40]     LONGLONG AvgTimePerFrame (10_000_000 = 1s)
            // [48]     BITMAPINFOHEADER
            // [52] biWidth, [56] biHeight, [62] biBitCount, [64] biCompression
            avgTimePerFrame = Marshal.ReadInt64(formatPtr, 40);
            width = Marshal.ReadInt32(formatPtr, 52);
            rawHeight = Marshal.ReadInt32(formatPtr, 56);
            fourCc = (uint)Marshal.ReadInt32(formatPtr, 64);
            bitCount = Marshal.ReadInt16(formatPtr, 62);
            return width > 0 && rawHeight != 0;
        }

        return false;
    }

    // -----------------------------------------------------------------
    // Graph helpers (MTA-only)
    // -----------------------------------------------------------------

    static IBaseFilter? BindMatchingDeviceFilter(string deviceId, string rawDisplayName)
    {
        // Walks video input monikers and binds the first whose DevicePath equals deviceId or
        // contains its "vid_" token; if none matches, it binds the first moniker whose
        // FriendlyName equals rawDisplayName. No catch here, so a failing BindToObject reaches
        // Start as a build error.
        Type? enumType = Type.GetTypeFromCLSID(ClsidSystemDeviceEnum);
        if (enumType is null) return null;

        // Null when deviceId has no "vid_" part, which leaves exact DevicePath equality as the
        // only way to match by path.
        string? hardwareToken = ExtractUsbHardwareToken(deviceId);
        ICreateDevEnum? createDevEnum = null;
        System.Runtime.InteropServices.ComTypes.IEnumMoniker? enumM = null;
        System.Runtime.InteropServices.ComTypes.IMoniker? fallback = null;

        try
        {
            createDevEnum = Activator.CreateInstance(enumType) as ICreateDevEnum;
            if (createDevEnum is null) return null;

            var videoCat = ClsidVideoInputDeviceCategory;
            int hr = createDevEnum.CreateClassEnumerator(ref videoCat, out enumM, 0);
            if (hr != 0 || enumM is null) return null;

            var monikerSlot = new System.Runtime.InteropServices.ComTypes.IMoniker[1];
            while (enumM.Next(1, monikerSlot, nint.Zero) == 0 && monikerSlot[0] is not null)
            {
                System.Runtime.InteropServices.ComTypes.IMoniker m = monikerSlot[0]!;
                var (friendly, dsPath) = ReadMonikerStrings(m);

                // For deviceId "abc#vid_12ab&pid_34cd#x", a moniker path containing
                // "vid_12ab&pid_34cd" matches even if the rest of the path differs.
                bool matches = (!string.IsNullOrWhiteSpace(dsPath) &&
                    string.Equals(dsPath, deviceId, StringComparison.OrdinalIgnoreCase))
                    || (hardwareToken is not null && dsPath is not null &&
                        dsPath.Contains(hardwareToken, StringComparison.OrdinalIgnoreCase));

                if (matches)
                {
                    try
                    {
                        Guid iid = typeof(IBaseFilter).GUID;
                        // Binds the moniker to the device's filter; the moniker itself is released
                        // by the finally even on this early return.
                        m.BindToObject(null, null, ref iid, out object? obj);
                        return obj as IBaseFilter;
                    }
                    finally
                    {
                        Marshal.ReleaseComObject(m);
                    }
                }

                // Only the first friendly-name match is kept, and unreleased, because it may be
                // bound after the loop.
                if (fallback is null && !string.IsNullOrWhiteSpace(friendly) &&
                    string.Equals(friendly, rawDisplayName, StringComparison.OrdinalIgnoreCase))
                {
                    fallback = m;
                    continue;
                }

                Marshal.ReleaseComObject(m);
            }

            // Reached only when no path matched.
            if (fallback is not null)
            {
                Guid iid = typeof(IBaseFilter).GUID;
                fallback.BindToObject(null, null, ref iid, out object? obj);
                return obj as IBaseFilter;
            }
        }
        finally
        {
            // The fallback moniker is released here after binding or when a path match returned
            // first.
            if (fallback is not null) Marshal.ReleaseComObject(fallback);
            if (enumM is not null) Marshal.ReleaseComObject(enumM);
            if (createDevEnum is not null) Marshal.ReleaseComObject(createDevEnum);
        }

        return null;
    }

    /// <summary>
    /// "abc#vid_12ab&amp;pid_34cd#x" yields "vid_12ab&amp;pid_34cd", and "abc#vid_12ab" with no
    /// later '#' yields "vid_12ab". Null when the id is blank or has no "vid_".
    /// </summary>
    static string? ExtractUsbHardwareToken(string id)
    {
        if (string.IsNullOrWhiteSpace(id))
            return null;

        // The token runs from "vid_" up to the next '#' separator of the device path.
        int vid = id.IndexOf("vid_", StringComparison.OrdinalIgnoreCase);
        if (vid < 0)
            return null;

        // The search starts at the "vid_" position, so the only result not beyond it is -1,
        // meaning no '#' follows.
        int end = id.IndexOf("#", vid, StringComparison.OrdinalIgnoreCase);
        if (end <= vid)
            return id[vid..];

        return id[vid..end];
    }

    /// <summary>
    /// Reads FriendlyName and DevicePath from the moniker's property bag. A property that fails to
    /// read or is not a string comes back null, and any exception makes both null.
    /// </summary>
    static (string? Friendly, string? DisplayName) ReadMonikerStrings(System.Runtime.InteropServices.ComTypes.IMoniker moniker)
    {
        IPropertyBag? bag = null;
        try
        {
            Guid g = typeof(IPropertyBag).GUID;
            moniker.BindToStorage(null, null, ref g, out object? bagObj);
            bag = bagObj as IPropertyBag;
            if (bag is null) return (null, null);

            object? vf = null;
            bool okF = bag.Read("FriendlyName", ref vf, nint.Zero) == 0;
            string? friendly = okF ? vf as string : null;

            object? vd = null;
            bool okD = bag.Read("DevicePath", ref vd, nint.Zero) == 0;
            string? dp = okD ? vd as string : null;

            return (friendly, dp);
        }
        catch
        {
            return (null, null);
        }
        finally
        {
            // The bag is released on every exit path, including the exception path.
            if (bag is not null) Marshal.ReleaseComObject(bag);
        }
    }

    /// <summary>
    /// Returns the first pin of the requested direction with its reference owned by the caller, or
    /// null. Pins of the other direction are released as they are passed over.
    /// </summary>
    static IPin? FindFirstPin(IBaseFilter filter, bool pinDirOutput)
    {
        if (filter.EnumPins(out IEnumPins? enumPins) != 0 || enumPins is null)
            return null;

        try
        {
            // Direction codes as reported by QueryDirection: 0 input, 1 output.
            int want = pinDirOutput ? 1 /* PINDIR_OUTPUT */ : 0 /* PINDIR_INPUT */;
            var slot = new IPin?[1];

            while (enumPins.Next(1, slot, nint.Zero) == 0 && slot[0] is not null)
            {
                IPin p = slot[0]!;
                if (p.QueryDirection(out int dir) == 0 && dir == want)
                    return p;
                Marshal.ReleaseComObject(p);
            }
        }
        finally
        {
            Marshal.ReleaseComObject(enumPins);
        }

        return null;
    }

    /// <summary>
    /// Only negative HRESULTs throw, so success codes such as S_FALSE pass.
    /// </summary>
    static void CheckHr(int hr, string op)
    {
        if (hr < 0)
            Marshal.ThrowExceptionForHR(hr);
    }

    /// <summary>
    /// Frees an AM_MEDIA_TYPE that COM allocated and handed out by pointer, such as those from
    /// GetStreamCaps: first its fields, then the struct itself.
    /// </summary>
    static void DeleteMediaTypePtr(nint pmtPtr)
    {
        if (pmtPtr == nint.Zero) return;
        var mt = Marshal.PtrToStructure<AMMediaType>(pmtPtr);
        FreeMediaTypeFields(ref mt);
        Marshal.FreeCoTaskMem(pmtPtr);
    }

    /// <summary>
    /// Clears the fields it frees so a second call on the same copy does nothing; other struct
    /// copies still hold the old pointers.
    /// </summary>
    static void FreeMediaTypeFields(ref AMMediaType mt)
    {
        if (mt.unkPtr != nint.Zero)
        {
            Marshal.Release(mt.unkPtr);
            mt.unkPtr = nint.Zero;
        }
        if (mt.formatSize != 0 && mt.formatPtr != nint.Zero)
        {
            Marshal.FreeCoTaskMem(mt.formatPtr);
            mt.formatPtr = nint.Zero;
            mt.formatSize = 0;
        }
    }

    // -----------------------------------------------------------------
    // COM interop declarations
    // -----------------------------------------------------------------

    struct AMMediaType
    {
        /// <summary>
        /// Field order and sizes follow AM_MEDIA_TYPE so PtrToStructure and ref parameters marshal
        /// the native layout; the bools marshal as 4-byte BOOL.
        /// </summary>
        public Guid majorType;
        public Guid subType;
        [MarshalAs(UnmanagedType.Bool)] public bool fixedSizeSamples;
        [MarshalAs(UnmanagedType.Bool)] public bool temporalCompression;
        public int sampleSize;
        public Guid formatType;
        public nint unkPtr;
        public int formatSize;
        public nint formatPtr;
    }

    /// <summary>
    /// With PreserveSig, methods return the HRESULT instead of throwing, which is why callers
    /// compare results to 0 or test them for negative values.
    /// </summary>
    [ComImport]
    [Guid("29840822-5B84-11D0-BD3B-00A0C911CE86")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    interface ICreateDevEnum
    {
        /// <summary>
        /// A non-zero result also covers an empty category, where no enumerator is returned.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int CreateClassEnumerator(
            [In] ref Guid @pType,
            [MarshalAs(UnmanagedType.Interface)] out System.Runtime.InteropServices.ComTypes.IEnumMoniker ppEnumMoniker,
            int dwFlags);
    }

    /// <summary>
    /// Obtained by casting the source output pin. In these COM import interfaces, methods must
    /// appear in vtable order, since calls go by slot position.
    /// </summary>
    [ComImport, Guid("C6E13340-30AC-11D0-A18C-00A0C9118956"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
      Obfuscation(Exclude = true, ApplyToMembers = true)]
    interface IAMStreamConfig
    {
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int SetFormat([In] ref AMMediaType pmt);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetFormat(out nint ppmt);

        /// <summary>
        /// piSize is the byte size of the caps structure GetStreamCaps writes into pSCC.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetNumberOfCapabilities(out int piCount, out int piSize);

        /// <summary>
        /// The media type at ppmt is allocated by the callee and freed here with
        /// DeleteMediaTypePtr; pSCC must be at least piSize bytes.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetStreamCaps(int iIndex, out nint ppmt, nint pSCC);
    }

    /// <summary>
    /// Declares the inherited IPersist and IMediaFilter slots first so EnumPins and the later
    /// methods land on their true vtable positions.
    /// </summary>
    [ComImport, Guid("56A86895-0AD4-11CE-B03A-0020AF0BA770"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
      Obfuscation(Exclude = true, ApplyToMembers = true)]
    interface IBaseFilter
    {
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetClassID(out Guid pClassID);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int Stop();

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int Pause();

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int Run(long tStart);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetState(int dwMilliSecsTimeout, out int State);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int SetSyncSource(nint pClock);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetSyncSource(out nint pClock);

        /// <summary>
        /// FindFirstPin uses this to walk a filter's pins.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int EnumPins(out IEnumPins ppEnum);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int FindPin([In, MarshalAs(UnmanagedType.LPWStr)] string Id,
            out IPin ppPin);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int QueryFilterInfo(nint pInfo);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int JoinFilterGraph(nint pGraph, [In, MarshalAs(UnmanagedType.LPWStr)] string pName);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int QueryVendorInfo([MarshalAs(UnmanagedType.LPWStr)] out string pVendorInfo);
    }

    /// <summary>
    /// The slots are declared in vtable order up to QueryDirection, the last one called here.
    /// </summary>
    [ComImport, Guid("56A86891-0AD4-11CE-B03A-0020AF0BA770"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
      Obfuscation(Exclude = true, ApplyToMembers = true)]
    interface IPin
    {
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int Connect([In] IPin pReceivePin, nint pmt);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int ReceiveConnection([In] IPin pConnector, nint pmt);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int Disconnect();

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int ConnectedTo(out IPin ppPin);

        /// <summary>
        /// Returns the media type by value in the caller's struct.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int ConnectionMediaType(out AMMediaType pmt);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int QueryPinInfo(nint pInfo);

        /// <summary>
        /// Receives 0 or 1, the direction codes FindFirstPin compares against.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int QueryDirection(out int pPinDir);
    }

    /// <summary>
    /// Next returns 0 only when it fetched as many pins as requested, which with a count of 1 ends
    /// the loops once the list runs out.
    /// </summary>
    [ComImport, Guid("56A86892-0AD4-11CE-B03A-0020AF0BA770"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
      Obfuscation(Exclude = true, ApplyToMembers = true)]
    interface IEnumPins
    {
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int Next(
            int cPins,
            [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] IPin?[] ppPins,
            nint pcFetched);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int Skip(int cPins);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int Reset();

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int Clone(out IEnumPins ppEnum);
    }

    /// <summary>
    /// Used during teardown to list every filter the graph holds.
    /// </summary>
    [ComImport, Guid("56A86893-0AD4-11CE-B03A-0020AF0BA770"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
      Obfuscation(Exclude = true, ApplyToMembers = true)]
    interface IEnumFilters
    {
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int Next(
            int cFilters,
            [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] IBaseFilter?[] ppFilter,
            nint pcFetched);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int Skip(int cFilters);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int Reset();

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int Clone(out IEnumFilters ppEnum);
    }

    /// <summary>
    /// The IFilterGraph methods come first, matching the vtable, followed by the IGraphBuilder
    /// additions.
    /// </summary>
    [ComImport, Guid("56A868A9-0AD4-11CE-B03A-0020AF0BA770"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
      Obfuscation(Exclude = true, ApplyToMembers = true)]
    interface IGraphBuilder
    {
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int AddFilter(
            [In] IBaseFilter pFilter,
            [In, MarshalAs(UnmanagedType.LPWStr)] string pName);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int RemoveFilter([In] IBaseFilter pFilter);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int EnumFilters(out IEnumFilters ppEnum);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int FindFilterByName(
            [In, MarshalAs(UnmanagedType.LPWStr)] string pName,
            out IBaseFilter ppFilter);

        /// <summary>
        /// A zero media type pointer leaves the format choice to the pins.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int ConnectDirect([In] IPin ppinOut, [In] IPin ppinIn, nint pmt);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int Reconnect([In] IPin ppin);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int Disconnect([In] IPin ppin);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int SetDefaultSyncSource();

        /// <summary>
        /// Unlike ConnectDirect, this may add intermediate filters.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int Connect([In] IPin ppinOut, [In] IPin ppinIn);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int Render([In] IPin ppinOut);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int RenderFile(
            [In, MarshalAs(UnmanagedType.LPWStr)] string lpcwstrFile,
            [In, MarshalAs(UnmanagedType.LPWStr)] string lpcwstrPlayList);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int AddSourceFilter(
            [In, MarshalAs(UnmanagedType.LPWStr)] string lpcwstrFileName,
            [In, MarshalAs(UnmanagedType.LPWStr)] string lpcwstrFilterName,
            out IBaseFilter ppFilter);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int SetLogFile(nint hFile);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int Abort();

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int ShouldOperationContinue();
    }

    /// <summary>
    /// Declared dual, so these slots follow the IDispatch methods in the vtable.
    /// </summary>
    [ComImport, Guid("56A868B1-0AD4-11CE-B03A-0020AF0BA770"),
     InterfaceType(ComInterfaceType.InterfaceIsDual),
      Obfuscation(Exclude = true, ApplyToMembers = true)]
    interface IMediaControl
    {
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int Run();

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int Pause();

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int Stop();

        /// <summary>
        /// Called with 1000 ms after Run and 800 ms after Stop.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetState(int msTimeout, out int pfs);
    }

    /// <summary>
    /// Reached by casting the graph; only SetSyncSource is called on it.
    /// </summary>
    [ComImport, Guid("56A86899-0AD4-11CE-B03A-0020AF0BA770"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
      Obfuscation(Exclude = true, ApplyToMembers = true)]
    interface IMediaFilter
    {
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetClassID(out Guid pClassID);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int Stop();

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int Pause();

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int Run(long tStart);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetState(int dwMilliSecsTimeout, out int State);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int SetSyncSource(nint pClock);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetSyncSource(out nint pClock);
    }

    /// <summary>
    /// Queried from the grabber filter after it has been created.
    /// </summary>
    [ComImport, Guid("6B652FFF-11FE-4FCE-92AD-0266B5D7C78F"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
      Obfuscation(Exclude = true, ApplyToMembers = true)]
    interface ISampleGrabber
    {
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int SetOneShot([MarshalAs(UnmanagedType.Bool)] bool OneShot);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int SetMediaType([In] ref AMMediaType pmt);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetConnectedMediaType(out AMMediaType pmt);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int SetBufferSamples([MarshalAs(UnmanagedType.Bool)] bool BufferThem);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetCurrentBuffer(ref int pBufferSize, nint pBuffer);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetCurrentSample(out nint ppSample);

        /// <summary>
        /// The callback is passed as a raw interface pointer to the native object; teardown passes
        /// zero to detach it.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int SetCallback(nint pCallback, int WhichMethodToCallback);
    }

    /// <summary>
    /// Reads VARIANT values marshalled to object; ReadMonikerStrings accepts only string results.
    /// </summary>
    [ComImport, Guid("55272A00-42CB-11CE-8135-00AA004BB851"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
      Obfuscation(Exclude = true, ApplyToMembers = true)]
    interface IPropertyBag
    {
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int Read(
            [In, MarshalAs(UnmanagedType.LPWStr)] string pszPropName,
            [In, Out, MarshalAs(UnmanagedType.Struct)] ref object? pVar,
            nint pErrorLog);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int Write(
            [In, MarshalAs(UnmanagedType.LPWStr)] string pszPropName,
            [In, MarshalAs(UnmanagedType.Struct)] ref object? pVar);
    }

    // ---------------------------------------------------------------
    // Lifecycle
    // ---------------------------------------------------------------

    public void Dispose()
    {
        // Stops callback delivery first, then wakes the graph thread, which performs all COM
        // teardown itself. A second call finds no thread and just sets the flag and event again.
        _running = false;
        _stopGraphEvent.Set();

        // The field is cleared so a later Dispose does not join the same thread twice.
        var worker = _graphThread;
        _graphThread = null;

        // Avoid joining the graph thread from itself.
        if (worker is not null && worker.IsAlive)
        {
            if (!ReferenceEquals(Thread.CurrentThread, worker))
            {
                // Waits up to 2500 ms; if teardown is still running, Dispose returns and the
                // background thread finishes it.
                worker.Join(2500);
            }
        }
    }

    /// <summary>
    /// Runs on the graph thread in a fixed order: stop the graph, detach the callback, remove the
    /// filters, release each COM object once, then drop the callback object's creation reference.
    /// Each step swallows its own errors so later steps still run.
    /// </summary>
    void TeardownComObjects()
    {
        _running = false;
        try
        {
            // Stopping first halts sample delivery before the callback is detached; GetState waits
            // up to 800 ms for the stop.
            _mediaControl?.Stop();
            _mediaControl?.GetState(800, out _);
        }
        catch { /* ignore */ }

        try
        {
            // Detaching before the last native reference is dropped keeps the grabber from calling
            // into a freed block.
            _sampleGrabber?.SetCallback(nint.Zero, 0);
        }
        catch { /* ignore */ }

        _sampleGrabber = null;
        _mediaControl = null;

        IGraphBuilder? g = _graph;
        if (g is not null)
        {
            // Removes whatever filters the graph lists; the explicit removals after it cover the
            // three known filters, with failures on already-removed filters swallowed.
            RemoveAllFiltersFromGraphSafe(g, _nullFilter, _grabberFilter, _sourceFilter);

            if (_nullFilter is not null)
            {
                try { g.RemoveFilter(_nullFilter); } catch { /* ignore */ }
            }
            if (_grabberFilter is not null)
            {
                try { g.RemoveFilter(_grabberFilter); } catch { /* ignore */ }
            }
            if (_sourceFilter is not null)
            {
                try { g.RemoveFilter(_sourceFilter); } catch { /* ignore */ }
            }
        }

        // Per-object ReleaseComObject (single release).
        if (_nullFilter is not null)
        {
            // Each filter field is released exactly once here and then cleared.
            try { Marshal.ReleaseComObject(_nullFilter); } catch { /* ignore */ }
            _nullFilter = null;
        }
        if (_grabberFilter is not null)
        {
            try { Marshal.ReleaseComObject(_grabberFilter); } catch { /* ignore */ }
            _grabberFilter = null;
        }
        if (_sourceFilter is not null)
        {
            try { Marshal.ReleaseComObject(_sourceFilter); } catch { /* ignore */ }
            _sourceFilter = null;
        }
        if (g is not null)
        {
            try { Marshal.ReleaseComObject(g); } catch { /* ignore */ }
            _graph = null;
        }

        // The exchange makes this release happen at most once; the native block and the GCHandle
        // are freed when the count reaches zero, here or when the grabber lets go of a reference
        // it took.
        nint cb = Interlocked.Exchange(ref _nativeCallbackPtr, nint.Zero);
        if (cb != nint.Zero)
            ReleaseNativeCbCore(cb);
    }

    /// <summary>
    /// Enumerates the graph's filters, removes each of them from the graph and releases
    /// the enumerated wrappers that are not one of the known filter fields.
    /// </summary>
    static void RemoveAllFiltersFromGraphSafe(
        IGraphBuilder graph,
        IBaseFilter? knownNull,
        IBaseFilter? knownGrabber,
        IBaseFilter? knownSource)
    {
        // Filters are collected first and removed afterwards, so the enumerator is never advanced
        // while the graph is changing.
        var ownFilters = new List<IBaseFilter>(4);
        IEnumFilters? enumF = null;

        try
        {
            if (graph.EnumFilters(out enumF) == 0 && enumF is not null)
            {
                var one = new IBaseFilter?[1];

                while (enumF.Next(1, one, nint.Zero) == 0 && one[0] is not null)
                {
                    ownFilters.Add(one[0]!);
                    // Cleared so the next Next call cannot leave a stale wrapper in the slot.
                    one[0] = null;
                }
            }
        }
        catch { /* ignore */ }
        finally
        {
            if (enumF is not null)
            {
                try { Marshal.ReleaseComObject(enumF); } catch { /* ignore */ }
            }
        }

        for (int i = 0; i < ownFilters.Count; i++)
        {
            IBaseFilter f = ownFilters[i];
            try { graph.RemoveFilter(f); } catch { /* ignore */ }
            // Enumerated filters that are the same wrapper objects as the known fields are not
            // released here, because TeardownComObjects releases those once itself.
            if (!ReferenceEquals(f, knownNull) && !ReferenceEquals(f, knownGrabber) && !ReferenceEquals(f, knownSource))
            {
                try { Marshal.ReleaseComObject(f); } catch { /* ignore */ }
            }
        }
    }

    // ---------------------------------------------------------------
    // Native callback object: IUnknown + ISampleGrabberCB (SampleCB, BufferCB) stdcall vtable.
    // ---------------------------------------------------------------

    static unsafe nint CreateNativeSampleGrabberCb(DirectShowCaptureBackend owner)
    {
        // Unmanaged memory, so native code can hold the pointer regardless of the GC; the vtable
        // pointer comes first, where COM callers read it.
        var inst = (NativeCbInstance*)Marshal.AllocHGlobal(sizeof(NativeCbInstance));
        inst->Vtbl = s_sampleGrabberCbVtbl;
        // A normal GCHandle keeps the backend reachable for as long as this native object exists.
        inst->OwnerGcHandle = GCHandle.ToIntPtr(GCHandle.Alloc(owner));
        // This starting reference belongs to _nativeCallbackPtr.
        inst->RefCount = 1;
        return (nint)inst;
    }

    /// <summary>
    /// Shares the counting logic teardown uses for the creation reference.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvStdcall)])]
    static uint CbRelease(nint thisPtr) => ReleaseNativeCbCore(thisPtr);

    /// <summary>
    /// Returns S_OK without touching the sample, since the grabber is set to call BufferCB.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvStdcall)])]
    static int CbSample(nint thisPtr, double sampleTime, nint pSample) => 0;

    /// <summary>
    /// Vtbl must stay the first field because native callers read the vtable pointer at offset 0.
    /// </summary>
    struct NativeCbInstance
    {
        public nint Vtbl;
        public nint OwnerGcHandle;
        public int RefCount;
    }
}

// The rest of the native ISampleGrabberCB object, whose instance layout and Release/SampleCB
// entries are in the first part of this file: the shared vtable, QueryInterface, AddRef,
// BufferCB and the final release.
internal sealed partial class DirectShowCaptureBackend
{
    /// <summary>
    /// Vtable order: IUnknown (QueryInterface, AddRef, Release), then ISampleGrabberCB (SampleCB,
    /// BufferCB). Allocated once and never freed, like the type's static lifetime.
    /// </summary>
    static unsafe nint InitSampleGrabberCbVtbl()
    {
        // Five pointer-sized slots, one for each method in the order documented above.
        var vtbl = (nint*)Marshal.AllocHGlobal(5 * sizeof(nint));
        // Each function pointer takes the object pointer first, matching the COM calling
        // convention for instance methods.
        vtbl[0] = (nint)(delegate* unmanaged[Stdcall]<nint, Guid*, nint*, int>)&CbQueryInterface;
        vtbl[1] = (nint)(delegate* unmanaged[Stdcall]<nint, uint>)&CbAddRef;
        vtbl[2] = (nint)(delegate* unmanaged[Stdcall]<nint, uint>)&CbRelease;
        vtbl[3] = (nint)(delegate* unmanaged[Stdcall]<nint, double, nint, int>)&CbSample;
        vtbl[4] = (nint)(delegate* unmanaged[Stdcall]<nint, double, nint, int, int>)&CbBuffer;
        return (nint)vtbl;
    }

    /// <summary>
    /// Returns the same object pointer for IUnknown and ISampleGrabberCB and takes a reference for
    /// it; any other IID gets a null pointer and E_NOINTERFACE.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    static unsafe int CbQueryInterface(nint thisPtr, Guid* riid, nint* ppv)
    {
        const int E_NOINTERFACE = unchecked((int)0x80004002);
        const int E_POINTER = unchecked((int)0x80004003);
        // A null output pointer is rejected before anything is written or counted.
        if (ppv == null) return E_POINTER;
        if (*riid == IidIUnknown || *riid == IidISampleGrabberCB)
        {
            *ppv = thisPtr;
            // Each interface pointer handed out carries its own reference, which the receiver
            // later gives back through Release.
            Interlocked.Increment(ref ((NativeCbInstance*)thisPtr)->RefCount);
            return 0;
        }
        *ppv = nint.Zero;
        return E_NOINTERFACE;
    }

    /// <summary>
    /// Interlocked because the grabber may add references from threads other than the graph thread.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    static unsafe uint CbAddRef(nint thisPtr) => (uint)Interlocked.Increment(ref ((NativeCbInstance*)thisPtr)->RefCount);

    /// <summary>
    /// The streaming thread's BufferCB. Exceptions must not cross into native code, so a failing
    /// frame handler is swallowed and the sample dropped.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    static unsafe int CbBuffer(nint thisPtr, double sampleTime, nint pBuffer, int bufferLen)
    {
        try
        {
            // The owner is found through the GCHandle stored in the block rather than through a
            // managed field.
            var inst = (NativeCbInstance*)thisPtr;
            if (GCHandle.FromIntPtr(inst->OwnerGcHandle).Target is DirectShowCaptureBackend owner)
                return owner.OnRawSampleBuffer(sampleTime, pBuffer, bufferLen);
        }
        catch
        {
        }
        // S_OK is returned whether or not a handler ran.
        return 0;
    }

    /// <summary>
    /// Drops one reference; the last one frees the owner's GCHandle and the native block.
    /// </summary>
    static unsafe uint ReleaseNativeCbCore(nint thisPtr)
    {
        var inst = (NativeCbInstance*)thisPtr;
        // Interlocked so releases from the graph thread and the grabber cannot both see the same
        // count.
        int remaining = Interlocked.Decrement(ref inst->RefCount);
        if (remaining == 0)
        {
            // The GCHandle is freed before the block that stores it, so the backend stops being
            // kept alive from native code.
            GCHandle.FromIntPtr(inst->OwnerGcHandle).Free();
            Marshal.FreeHGlobal(thisPtr);
        }
        // A count that has gone negative is reported as 0; for example, a decrement from 0 to -1
        // returns 0 and frees nothing.
        return (uint)Math.Max(0, remaining);
    }
}
