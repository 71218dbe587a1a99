/*
 * Captures video from one capture device and keeps its newest frame for readers that poll by
 * sequence number. StartAsync first tries the DirectShow backend, whose callback OnDirectShowFrame
 * feeds frames; if that fails it falls back to a MediaCapture frame reader that feeds
 * OnFrameArrived. Both callbacks write into a four-slot ring, bump the shared sequence counter and
 * publish a CapturedFrame as _latestFrame. They then complete the first-frame waiter and either
 * push the frame to an attached native view or raise OnFrameAvailable. Readers take _latestFrame
 * under the writer lock and convert it to packed BGRA through PixelConverter, and region snapshots
 * also skip regions whose sampled hash has not changed. StopAsync tears down both backends and
 * resets snapshot state, and DisposeAsync only calls it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Enumeration;
using Windows.Graphics.Imaging;
using Windows.Media.Capture;
using Windows.Media.Capture.Frames;
using Windows.Media.MediaProperties;
using Microsoft.Win32;
using PS5Translator.Windows.Services;
using PS5Translator.Core.Abstractions;
using PS5Translator.Core.Modules.LiveSession;
using App.LiveSession;
using App.Media;

namespace App.Composition;

public sealed partial class CaptureCardSource : IFrameSource, IAsyncDisposable
{
    private readonly string _deviceId;
    private readonly string _rawDeviceName;
    private readonly QualityProfile _profile;
    /// <summary>
    /// Set only on the MediaCapture fallback path; both stay null while the DirectShow backend is
    /// in use.
    /// </summary>
    private MediaCapture? _mediaCapture;
    private MediaFrameReader? _frameReader;
    /// <summary>
    /// Guards _nativeView: every use of the pointer and its release happen under this lock, so a
    /// view is never freed while a frame is being delivered to it.
    /// </summary>
    private readonly object _frameSyncLock = new();
    /// <summary>
    /// Guards _writeSlot and _latestFrame. Pixel copies into a slot happen outside it, so it is
    /// held only for the slot pick and the publish.
    /// </summary>
    private readonly object _writerLock = new();
    /// <summary>
    /// Guards the two region-snapshot buffers, _snapshotSlot, and the last signature and rectangle
    /// used to suppress unchanged regions.
    /// </summary>
    private readonly object _snapshotLock = new();
    /// <summary>
    /// Four reusable frame buffers written by both capture callbacks. Each starts empty and is
    /// replaced with a larger array only when a frame needs more bytes, so a slot can be longer
    /// than the frame it holds.
    /// </summary>
    private readonly byte[][] _bgraSlots = [[], [], [], []];
    /// <summary>
    /// Two output buffers for region snapshots, alternated by _snapshotSlot after each snapshot
    /// that is returned.
    /// </summary>
    private readonly byte[][] _snapshotSlots = [[], []];
    private int _writeSlot;
    private int _snapshotSlot;
    private PS5Translator.Windows.Services.DirectShowCaptureBackend? _directShow;
    /// <summary>
    /// Created per StartAsync and completed by the first frame either callback publishes; later
    /// TrySetResult calls do nothing. WaitForFrameAsync awaits it when no frame exists yet.
    /// </summary>
    private TaskCompletionSource<CapturedFrame>? _latestSoftwareFrame;
    private CapturedFrame? _latestFrame;
    private IntPtr _nativeView = IntPtr.Zero;
    /// <summary>
    /// Incremented once per published frame by either callback. Readers pass the last id they saw
    /// as afterSequence and get a frame only when its id is larger.
    /// </summary>
    private ulong _latestSequence;
    private string _sourceName;
    /// <summary>
    /// Zero means no previous region snapshot. ComputeSoftwareSignature never returns zero, so
    /// after a reset by StopAsync the next region always comes through.
    /// </summary>
    private ulong _lastSnapshotSignature;
    private PixelRect _lastSnapshotRect;

    public CaptureCardSource(string deviceId, string rawDeviceName = "HDMI Capture Card", QualityProfile? profile = null)
    {
        _deviceId = deviceId;
        _rawDeviceName = rawDeviceName;
        // A null profile falls back to QualityProfile.Default, which both the DirectShow start and
        // the format scoring read.
        _profile = profile ?? QualityProfile.Default;
        _sourceName = rawDeviceName;
        SourceName = rawDeviceName;
    }

    public string SourceName
    {
        get => _sourceName;
        private set => _sourceName = value;
    }

    public string DeviceId => _deviceId;
    public string RawDeviceName => _rawDeviceName;
    public QualityProfile ConfiguredProfile => _profile;
    /// <summary>
    /// Placeholder until StartAsync reads the negotiated format; NormalizeFormatLabel returns the
    /// same text for a blank subtype.
    /// </summary>
    public string ActiveFormatLabel { get; private set; } = "格式待确认";
    public int ActiveWidth { get; private set; }
    public int ActiveHeight { get; private set; }

    public ulong LatestFrameSequence => Volatile.Read(ref _latestSequence);
    public bool IsNativeViewAttached => Volatile.Read(ref _nativeView) != IntPtr.Zero;

    public bool IsRunning { get; private set; }

    public event Action? OnFrameAvailable;

    public static async Task<IReadOnlyList<CaptureCardDeviceInfo>> EnumerateDevicesAsync()
    {
        // DirectShow enumeration runs on the thread pool with ScoreDeviceName for ranking, and its
        // list wins whenever it finds at least one device.
        var devices = await Task.Run(() => PS5Translator.Windows.Services.DirectShowCaptureBackend.EnumerateVideoDevices(ScoreDeviceName)).ConfigureAwait(false);
        if (devices.Count > 0)
        {
            return devices;
        }

        // Fallback: WinRT video capture devices, each flagged by whether its name scores above
        // zero, sorted by score descending and then by name ignoring case.
        var found = await DeviceInformation.FindAllAsync(DeviceClass.VideoCapture);
        return found
            .Select(d => new
            {
                Info = new CaptureCardDeviceInfo(d.Id, d.Name, ScoreDeviceName(d.Name) > 0),
                Score = ScoreDeviceName(d.Name),
            })
            .OrderByDescending(x => x.Score)
            .ThenBy(x => x.Info.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(x => x.Info)
            .ToList();
    }

    private static int ScoreDeviceName(string deviceName)
    {
        // Delegates to QualityProfile with the second argument false; a positive result is what
        // EnumerateDevicesAsync passes as true to CaptureCardDeviceInfo.
        return QualityProfile.ScoreDeviceName(deviceName, false);
    }

    public void ResizeNativeView(int width, int height)
    {
        // Sizes under 16 pixels on either side are ignored and the view keeps its current size.
        if (width < 16 || height < 16)
        {
            return;
        }

        lock (_frameSyncLock)
        {
            if (_nativeView != IntPtr.Zero)
            {
                RemotePlayDiscovery.ResizeNativeView(_nativeView, width, height);
            }
        }
    }

    public void SetNativeViewMode(int mode)
    {
        lock (_frameSyncLock)
        {
            if (_nativeView != IntPtr.Zero)
            {
                // The mode is clamped to 0..2, so 5 becomes 2 and -1 becomes 0.
                RemotePlayDiscovery.SetNativeViewMode(_nativeView, Math.Clamp(mode, 0, 2));
            }
        }
    }

    public bool TryGetNativeViewStats(out ulong frameCount, out bool isActive, out string statusText)
    {
        // Held across the native call so ReleaseNativeView cannot free the view mid-query. With no
        // view, all outputs are empty and the result is false.
        lock (_frameSyncLock)
        {
            if (_nativeView == IntPtr.Zero)
            {
                frameCount = 0;
                isActive = false;
                statusText = string.Empty;
                return false;
            }

            return RemotePlayDiscovery.TryGetNativeViewStats(_nativeView, out frameCount, out isActive, out statusText);
        }
    }

    public void ReleaseNativeView()
    {
        IntPtr native;
        // The pointer is swapped to zero under the lock, so DeliverNativeFrame either finishes
        // before the swap or sees zero afterwards; the free then runs outside the lock.
        lock (_frameSyncLock)
        {
            native = _nativeView;
            _nativeView = IntPtr.Zero;
        }

        if (native != IntPtr.Zero)
        {
            // Errors from freeing are swallowed because StopAsync calls this first and must go on
            // tearing down the capture.
            try
            {
                RemotePlayDiscovery.FreeNativeView(native);
            }
            catch
            {
            }
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private unsafe void DeliverNativeFrame(CaptureRawPixelLayout layout, byte* data, int byteCount, int width, int height, ulong sequence)
    {
        // This lock-free check lets frames skip the lock entirely when no view is attached. The
        // pointer is read again under the lock because it may be released in between.
        if (Volatile.Read(ref _nativeView) == IntPtr.Zero)
        {
            return;
        }

        lock (_frameSyncLock)
        {
            var native = _nativeView;
            if (native != IntPtr.Zero)
            {
                RemotePlayDiscovery.DeliverFrameToNativeView(native, (int)layout, data, byteCount, width, height, sequence);
            }
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private unsafe void OnFrameArrived(MediaFrameReader sender, MediaFrameArrivedEventArgs args)
    {
        // Only the newest frame is taken and older queued frames are dropped. Any null along the
        // chain (no frame, not video, no CPU bitmap) skips this event.
        using var frame = sender.TryAcquireLatestFrame();
        var videoFrame = frame?.VideoMediaFrame;
        var software = videoFrame?.SoftwareBitmap;
        if (software == null) return;

        SoftwareBitmap? convertedOwner = null;
        try
        {
            SoftwareBitmap bitmap;
            // Frames not already in premultiplied BGRA8 are converted into a new bitmap that this
            // method owns and disposes in finally.
            if (software.BitmapPixelFormat != BitmapPixelFormat.Bgra8 || software.BitmapAlphaMode != BitmapAlphaMode.Premultiplied)
            {
                bitmap = SoftwareBitmap.Convert(
                    software,
                    BitmapPixelFormat.Bgra8,
                    BitmapAlphaMode.Premultiplied);
                convertedOwner = bitmap;
            }
            else
            {
                bitmap = software;
            }

            var width = (int)bitmap.PixelWidth;
            var height = (int)bitmap.PixelHeight;
            // Rows are tightly packed BGRA: a width of 1920 gives stride 7680 and, at 1080 rows,
            // byteCount 8,294,400.
            var stride = width * 4;
            var byteCount = stride * height;

            byte[] data;
            lock (_writerLock)
            {
                var slot = _writeSlot;
                // Four slots rotate 0, 1, 2, 3, 0. A published frame's array is rewritten four
                // frames later, so readers copy out through PixelConverter rather than holding on
                // to Data.
                _writeSlot = (_writeSlot + 1) & 3;
                // A slot grows when a larger frame arrives and is never shrunk, so after a
                // resolution drop it keeps its bigger array.
                if (_bgraSlots[slot].Length < byteCount)
                {
                    _bgraSlots[slot] = new byte[byteCount];
                }
                data = _bgraSlots[slot];
            }
            // Copied outside _writerLock so the lock is held only briefly; readers see this frame
            // only at the publish below, after the copy completes.
            bitmap.CopyToBuffer(data.AsBuffer());
            // The id is taken after the pixels are in place, and the frame is published with it
            // under the lock, so a reader that gets this id gets the finished copy.
            var sequence = Interlocked.Increment(ref _latestSequence);
            var frameSnapshot = new CapturedFrame(
                data,
                byteCount,
                width,
                height,
                stride,
                CaptureRawPixelLayout.Unknown,
                sequence);
            lock (_writerLock)
            {
                _latestFrame = frameSnapshot;
            }
            // Completes the first-frame waiter once. Continuations run asynchronously, so waiting
            // code does not run on this capture thread.
            _latestSoftwareFrame?.TrySetResult(frameSnapshot);

            // With a native view attached, the frame goes straight to it and OnFrameAvailable is
            // not raised; otherwise subscribers are told a new frame can be read.
            if (Volatile.Read(ref _nativeView) != IntPtr.Zero)
            {
                fixed (byte* native = data)
                {
                    DeliverNativeFrame(CaptureRawPixelLayout.Unknown, native, byteCount, width, height, sequence);
                }
            }
            else
            {
                OnFrameAvailable?.Invoke();
            }
        }
        finally
        {
            convertedOwner?.Dispose();
            // The frame's own bitmap is disposed in every case, including when it was used
            // directly without conversion.
            software.Dispose();
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private unsafe void OnDirectShowFrame(IntPtr pixels, int byteCount, int width, int height, CaptureRawPixelLayout layout, bool forceBottomUp)
    {
        // After the copy below, I420 and Unknown input end up as BGRA rows tagged Unknown. Any
        // other layout is stored byte for byte and keeps its own tag, so readers decode it through
        // PixelConverter.
        var effectiveLayout = layout == CaptureRawPixelLayout.I420 || (layout == CaptureRawPixelLayout.Unknown && forceBottomUp)
            ? CaptureRawPixelLayout.Unknown
            : layout;
        // Stride and size follow the stored layout, not the incoming one; a zero or negative size
        // drops the frame before any slot is taken.
        var stride = PixelConverter.GetRowStride(effectiveLayout, width);
        var packedByteCount = PixelConverter.GetFrameByteCount(effectiveLayout, width, height);
        if (packedByteCount <= 0)
        {
            return;
        }

        byte[] data;
        lock (_writerLock)
        {
            var slot = _writeSlot;
            _writeSlot = (_writeSlot + 1) & 3;
            if (_bgraSlots[slot].Length < packedByteCount)
            {
                _bgraSlots[slot] = new byte[packedByteCount];
            }

            data = _bgraSlots[slot];
        }

        var source = (byte*)pixels;
        fixed (byte* target = data)
        {
            // I420 input goes through CopyBgr24ToBgra32 and Unknown through CopyBgra32Rows, both
            // told through forceBottomUp whether to flip the row order.
            if (layout == CaptureRawPixelLayout.I420)
            {
                PixelConverter.CopyBgr24ToBgra32(source, target, stride, width, height, forceBottomUp);
            }
            else if (layout == CaptureRawPixelLayout.Unknown)
            {
                PixelConverter.CopyBgra32Rows(source, target, stride, width, height, forceBottomUp);
            }
            else
            {
                // For other layouts, packedByteCount bytes are copied raw, with data.Length passed
                // to MemoryCopy as the destination limit.
                Buffer.MemoryCopy(source, target, data.Length, packedByteCount);
            }

            // Publishing stays inside the fixed block because DeliverNativeFrame reads target, the
            // pinned slot, directly.
            var sequence = Interlocked.Increment(ref _latestSequence);
            var packedFrame = new CapturedFrame(
                data,
                packedByteCount,
                width,
                height,
                stride,
                effectiveLayout,
                sequence);
            lock (_writerLock)
            {
                _latestFrame = packedFrame;
            }
            _latestSoftwareFrame?.TrySetResult(packedFrame);
            if (Volatile.Read(ref _nativeView) != IntPtr.Zero)
            {
                // Sent from the pinned slot rather than the backend's pixels, so the native view
                // receives the stored layout.
                DeliverNativeFrame(effectiveLayout, target, packedByteCount, width, height, sequence);
            }
            else
            {
                OnFrameAvailable?.Invoke();
            }
        }
    }

    /// <summary>
    /// Calling again while running does nothing. DirectShow is tried first; on success its
    /// negotiated size and format label are copied here and the method returns without touching
    /// MediaCapture.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        if (IsRunning)
        {
            return;
        }

        // A fresh waiter is made per start; RunContinuationsAsynchronously keeps awaiting code off
        // the callback thread that completes it.
        _latestSoftwareFrame = new TaskCompletionSource<CapturedFrame>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        Exception? directShowError = null;
        PS5Translator.Windows.Services.DirectShowCaptureBackend? directShow = null;
        try
        {
            directShow = new PS5Translator.Windows.Services.DirectShowCaptureBackend(OnDirectShowFrame);
            await Task.Run(() => directShow.Start(
                _deviceId,
                _rawDeviceName,
                _profile,
                cancellationToken), cancellationToken).ConfigureAwait(false);
            _directShow = directShow;
            // Cleared once ownership moves to _directShow, so the catch blocks below dispose each
            // backend at most once.
            directShow = null;
            ActiveWidth = _directShow.ActiveWidth;
            ActiveHeight = _directShow.ActiveHeight;
            ActiveFormatLabel = _directShow.ActiveFormatLabel;
            // SourceName is only rewritten when the backend reported a real size, giving for
            // example "Card - 1920x1080 NV12".
            if (ActiveWidth > 0 && ActiveHeight > 0)
            {
                SourceName = $"{_rawDeviceName} - {ActiveWidth}x{ActiveHeight} {ActiveFormatLabel}";
            }
            IsRunning = true;
            return;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is not treated as a device failure: everything is disposed and the
            // exception propagates without trying MediaCapture.
            try { directShow?.Dispose(); } catch { }
            try { _directShow?.Dispose(); } catch { }
            _directShow = null;
            throw;
        }
        catch (Exception ex)
        {
            // Any other DirectShow failure is kept and the MediaCapture path is tried. The kept
            // error takes precedence when a later failure is reported.
            directShowError = ex;
            try { directShow?.Dispose(); } catch { }
            try { _directShow?.Dispose(); } catch { }
            _directShow = null;
        }

        // Device ids carrying the audio loopback prefix are not video inputs, so the fallback is
        // skipped and an error is raised at once.
        if (_deviceId.StartsWith(AudioInputCapture.VirtualDevicePrefix, StringComparison.OrdinalIgnoreCase))
        {
            throw CreateVideoCaptureException(
                directShowError ?? new InvalidOperationException($"此设备是音频环回虚拟设备，不能作为视频输入源：{_rawDeviceName}"),
                _rawDeviceName);
        }

        // Cleared when only shared read-only access works; such a session is not asked to change
        // format.
        var applyBestFormat = true;
        _mediaCapture = new MediaCapture();

        try
        {
            // The first attempt takes exclusive control with CPU frames, which is the mode in
            // which ApplyBestFormatAsync runs.
            await _mediaCapture.InitializeAsync(new MediaCaptureInitializationSettings
            {
                VideoDeviceId = _deviceId,
                StreamingCaptureMode = StreamingCaptureMode.Video,
                MemoryPreference = MediaCaptureMemoryPreference.Cpu,
                SharingMode = MediaCaptureSharingMode.ExclusiveControl,
            }).AsTask(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // StopAsync clears any partial state before the cancellation propagates.
            await StopAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
        catch (Exception)
        {
            // Any failure other than cancellation retries once in shared read-only mode with a new
            // MediaCapture, since the failed instance is disposed.
            applyBestFormat = false;
            try { _mediaCapture.Dispose(); } catch { }
            _mediaCapture = new MediaCapture();

            try
            {
                await _mediaCapture.InitializeAsync(new MediaCaptureInitializationSettings
                {
                    VideoDeviceId = _deviceId,
                    StreamingCaptureMode = StreamingCaptureMode.Video,
                    MemoryPreference = MediaCaptureMemoryPreference.Cpu,
                    SharingMode = MediaCaptureSharingMode.SharedReadOnly,
                }).AsTask(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                await StopAsync(CancellationToken.None).ConfigureAwait(false);
                throw;
            }
            catch (Exception sharedException)
            {
                try { _mediaCapture.Dispose(); } catch { }
                _mediaCapture = null;
                // Both modes failed: the DirectShow error, if any, is the one translated for the
                // user.
                throw CreateVideoCaptureException(directShowError ?? sharedException, _rawDeviceName);
            }
        }

        try
        {
            // The first source of record or preview type is used; a device with neither fails here
            // and is cleaned up by the catch below.
            var frameSource = _mediaCapture.FrameSources.Values
                .FirstOrDefault(s => s.Info.MediaStreamType == MediaStreamType.VideoRecord
                                  || s.Info.MediaStreamType == MediaStreamType.VideoPreview)
                ?? throw new InvalidOperationException("采集卡没有视频源。");

            if (applyBestFormat)
            {
                await ApplyBestFormatAsync(frameSource, _profile, cancellationToken);
            }

            try
            {
                // BGRA8 output is requested first. If that fails, the reader is created with the
                // source's own subtype, and OnFrameArrived converts each frame.
                _frameReader = await _mediaCapture.CreateFrameReaderAsync(
                    frameSource,
                    MediaEncodingSubtypes.Bgra8).AsTask(cancellationToken);
            }
            catch
            {
                _frameReader = await _mediaCapture.CreateFrameReaderAsync(frameSource).AsTask(cancellationToken);
            }

            // Attached before StartAsync so no frame arrives without a handler; StopAsync detaches
            // it.
            _frameReader.FrameArrived += OnFrameArrived;
            var startStatus = await _frameReader.StartAsync().AsTask(cancellationToken);

            // For a busy or unavailable device, the message names the first listed capture program
            // found running, if any.
            if (startStatus == MediaFrameReaderStartStatus.DeviceNotAvailable
                || startStatus == MediaFrameReaderStartStatus.ExclusiveControlNotAvailable)
            {
                var owner = FindCameraOwner();
                var ownerText = owner != null
                    ? $"疑似占用进程: {owner}"
                    : "未取得进程名。";
                throw new InvalidOperationException(
                    $"启动视频设备「{_rawDeviceName}」失败。{ownerText} 请在{owner ?? "该软件/任务管理器"}中关闭后再启动。");
            }

            if (startStatus != MediaFrameReaderStartStatus.Success)
            {
                throw new InvalidOperationException(
                    $"视频帧读取器启动失败，状态: {startStatus}");
            }

            // Size and label come from the format the source ended up with, which is the one
            // ApplyBestFormatAsync set when it succeeded.
            var currentFormat = frameSource.CurrentFormat;
            var captureInfo = currentFormat?.VideoFormat;
            if (captureInfo != null && captureInfo.Width > 0 && captureInfo.Height > 0)
            {
                ActiveWidth = (int)captureInfo.Width;
                ActiveHeight = (int)captureInfo.Height;
                ActiveFormatLabel = NormalizeFormatLabel(currentFormat!.Subtype);
                SourceName = $"{_rawDeviceName} - {captureInfo.Width}x{captureInfo.Height} {ActiveFormatLabel}";
            }

            IsRunning = true;
        }
        catch (Exception)
        {
            // Any failure after initialisation releases the reader and MediaCapture before
            // rethrowing, leaving IsRunning false.
            await StopAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Each backend is torn down only if present, so this also runs after a failed or partial
    /// start. The last published frame stays in _latestFrame.
    /// </summary>
    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        // Cleared first, then the native view is released, so no further deliveries reach it while
        // the backends shut down.
        IsRunning = false;
        ReleaseNativeView();
        // Resetting the signature to zero and dropping the buffers makes the first region snapshot
        // after a restart always return a frame.
        lock (_snapshotLock)
        {
            _lastSnapshotSignature = 0;
            _lastSnapshotRect = default;
            _snapshotSlots[0] = [];
            _snapshotSlots[1] = [];
        }

        if (_directShow != null)
        {
            var directShow = _directShow;
            _directShow = null;
            // Disposed on the thread pool and without the caller's token, so cancelling does not
            // skip the backend's release.
            await Task.Run(directShow.Dispose, CancellationToken.None).ConfigureAwait(false);
        }

        if (_frameReader != null)
        {
            // Unhooked before the reader is stopped and disposed.
            _frameReader.FrameArrived -= OnFrameArrived;
            await _frameReader.StopAsync().AsTask(cancellationToken);
            _frameReader.Dispose();
            _frameReader = null;
        }

        _mediaCapture?.Dispose();
        _mediaCapture = null;
    }

    /// <summary>
    /// Maps a capture error to a user-facing message. The first group of HRESULTs gives the
    /// device-missing message. Errors that are neither UnauthorizedAccessException nor in the
    /// second group are returned unchanged.
    /// </summary>
    private static Exception CreateVideoCaptureException(Exception innerException, string deviceName)
    {
        var hResult = innerException.HResult;
        if (hResult is unchecked((int)0x80040200)
            or unchecked((int)0x80040207)
            or unchecked((int)0x80040217)
            or unchecked((int)0x80070490))
        {
            return new InvalidOperationException(
                "启动视频设备「" + deviceName + "」失败。未找到该设备或设备已断开，请检查采集卡连接。");
        }

        if (!(innerException is UnauthorizedAccessException
              || hResult is unchecked((int)0x80070005)
                  or unchecked((int)0x8007001F)
                  or unchecked((int)0x80040218)
                  or unchecked((int)0xC00D3EA2)
                  or unchecked((int)0xC00D3704)
                  or unchecked((int)0x80070020)))
        {
            return innerException;
        }

        // For access-type errors, the privacy check comes first, then a known running capture
        // program, then a generic message.
        if (IsCameraAccessBlocked())
        {
            return new InvalidOperationException(
                "启动视频设备失败。请检查 Windows 隐私设置是否允许桌面应用使用摄像头。");
        }

        var owner = FindCameraOwner();
        if (owner != null)
        {
            return new InvalidOperationException(
                $"启动视频设备「{deviceName}」失败。{owner} 它可能就是正在抢占采集卡的程序，请在{owner}内退出视频窗口；如果是浏览器，把地址栏的 视频/Chromium 窗口关闭或刷新。仍不行时重启浏览器。");
        }

        return new InvalidOperationException(
            "启动视频设备「" + deviceName + "」失败。请关闭浏览器地址栏视频窗、OBS、相机等占用。");
    }

    /// <summary>
    /// True when any of three ConsentStore webcam keys (machine-wide, per-user, or per-user
    /// NonPackaged) holds a CLSID value equal to the fixed GUID, compared ignoring case. Any
    /// registry error yields false.
    /// </summary>
    private static bool IsCameraAccessBlocked()
    {
        try
        {
            return HasClsid(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\webcam")
                || HasClsid(Registry.CurrentUser, @"SOFTWARE\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\webcam")
                || HasClsid(Registry.CurrentUser, @"SOFTWARE\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\webcam\NonPackaged");
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns the display name of the first entry, in list order, whose name is a case-insensitive
    /// prefix of any running process name, so earlier entries win when several match. Any failure
    /// while listing processes gives null.
    /// </summary>
    private static string? FindCameraOwner()
    {
        (string ProcessName, string DisplayName)[] candidates =
        [
            ("OBS", "OBS"),
            ("DesktopCap", "DesktopCap"),
            ("TimeCaptureApp", "TimeCaptureApp"),
            ("AVCapturePro", "AVCapturePro"),
            ("DigiCap", "DigiCap"),
            ("HDMICapture", "HDMICapture"),
            ("RONMAX", "RONMAX"),
            ("Qt5WebEngine", "Qt5WebEngine"),
        ];

        try
        {
            var processes = Process.GetProcesses();
            try
            {
                foreach (var (processName, displayName) in candidates)
                {
                    if (processes.Any(p => p.ProcessName.StartsWith(processName, StringComparison.OrdinalIgnoreCase)))
                    {
                        return displayName;
                    }
                }
            }
            finally
            {
                // Every Process object from GetProcesses is disposed, whether or not a match was
                // found.
                foreach (var process in processes)
                {
                    try
                    {
                        process.Dispose();
                    }
                    catch
                    {
                    }
                }
            }
        }
        catch
        {
        }

        return null;
    }

    /// <summary>
    /// Picks the highest Scoring format among sizes from 640x480 to 3840x2160, breaking ties by
    /// larger area and then higher frame rate. Any failure, including having no usable format,
    /// leaves the device on its current format.
    /// </summary>
    private static async Task ApplyBestFormatAsync(
        MediaFrameSource source,
        QualityProfile profile,
        CancellationToken cancellationToken)
    {
        try
        {
            var formats = source.SupportedFormats
                .Where(IsUsableFormat)
                .ToList();
            if (formats.Count == 0) return;
            var best = formats
                .OrderByDescending(f => Scoring(f, profile))
                .ThenByDescending(f => f.VideoFormat!.Width * f.VideoFormat.Height)
                .ThenByDescending(FrameRate)
                .FirstOrDefault();
            if (best != null) await source.SetFormatAsync(best).AsTask(cancellationToken);
        }
        catch { }
    }

    private static bool IsUsableFormat(MediaFrameFormat f)
    {
        var v = f.VideoFormat; if (v == null) return false;
        return v.Width >= 640 && v.Width <= 3840 &&
               v.Height >= 480 && v.Height <= 2160;
    }

    private static double FrameRate(MediaFrameFormat f)
    {
        // A zero or negative denominator yields 0 fps instead of dividing; 60000/1001 gives about
        // 59.94.
        if (f.FrameRate.Denominator <= 0) return 0d;
        return (double)f.FrameRate.Numerator / f.FrameRate.Denominator;
    }

    /// <summary>
    /// Adds separate bonuses for preferred height, common heights, frame rate and pixel format.
    /// With PreferredHeight 1080, MaxFps 60 and PixelFormatMode 0, 1080p60 NV12 scores
    /// 2000+1600+600+260 = 4460, while 720p60 MJPEG scores -180+1100+600+40 = 1560.
    /// </summary>
    private static double Scoring(MediaFrameFormat f, QualityProfile p)
    {
        var height = (int)f.VideoFormat!.Height;
        var fps = FrameRate(f);
        var label = NormalizeFormatLabel(f.Subtype);
        var isMjpeg = string.Equals(label, "MJPEG", StringComparison.OrdinalIgnoreCase);
        var isUncompressed = label == "YUY2" || label == "NV12" || label == "I420" ||
                             label == "YV12" || label == "BGRA8";
        var score = 0d;
        if (p.PreferredHeight > 0)
        {
            // A mismatch costs half a point per row of difference, so 720 against 1080 costs 180.
            if (height == p.PreferredHeight) score += 2000;
            else score -= Math.Abs(height - p.PreferredHeight) * 0.5;
        }

        if (height == 1080) score += 1600;
        else if (height == 720) score += 1100;
        else if (height == 2160) score += 1500;
        else if (height == 1440) score += 1550;

        // Profiles allowing 60 fps favour about 60; others favour 28-32 fps and give 60 fps half
        // that bonus.
        if (p.MaxFps >= 60)
        {
            if (fps >= 58) score += 600;
            else if (fps >= 29) score += 200;
        }
        else
        {
            if (fps >= 28 && fps <= 32) score += 600;
            else if (fps >= 58) score += 300;
        }

        // Mode 2 rewards MJPEG, mode 1 rewards uncompressed and penalises MJPEG, and any other
        // mode mildly prefers uncompressed.
        if (p.PixelFormatMode == 2)
        {
            if (isMjpeg) score += 500;
        }
        else if (p.PixelFormatMode == 1)
        {
            if (isUncompressed) score += 350;
            else if (isMjpeg) score -= 400;
        }
        else
        {
            if (isUncompressed) score += 260;
            else if (isMjpeg) score += 40;
        }

        return score;
    }

    private static string NormalizeFormatLabel(string? subtype)
    {
        // The checks run in order, so a subtype matching several patterns takes the first match.
        // Unmatched subtypes are cut to 8 upper-case characters, and blank ones get the
        // placeholder label.
        if (string.IsNullOrWhiteSpace(subtype)) return "格式待确认";
        var s = subtype.Trim().ToUpperInvariant();
        if (s.Contains(MediaEncodingSubtypes.Bgra8)) return MediaEncodingSubtypes.Bgra8;
        if (s.Contains("MJPG") || s.Contains("MJPEG") || s.Contains("JPEG")) return "MJPEG";
        if (s.Contains(MediaEncodingSubtypes.Nv12)) return MediaEncodingSubtypes.Nv12;
        if (s.Contains(MediaEncodingSubtypes.Yuy2)) return MediaEncodingSubtypes.Yuy2;
        if (s.Contains("I420")) return "I420";
        return s.Length > 8 ? s[..8] : s;
    }

    /// <summary>
    /// Opens the subkey read-only and compares its CLSID string value; a missing key or a
    /// non-string value compares as unequal.
    /// </summary>
    internal static bool HasClsid(RegistryKey parent, string subKeyPath)
    {
        using var key = parent.OpenSubKey(subKeyPath, false);
        return string.Equals(key?.GetValue("CLSID") as string, "{860BB310-5D01-11D0-BD3B-00A0C911CE86}", StringComparison.OrdinalIgnoreCase);
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync();
    }

    /// <summary>
    /// Returns the newest frame at once when one exists. Before the first StartAsync there is no
    /// waiter and the result is null. Otherwise it waits for the first frame, and a timeout,
    /// cancellation or any other error all give null.
    /// </summary>
    public async Task<FrameSnapshot?> WaitForFrameAsync(TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        CapturedFrame? frame;
        lock (_writerLock)
        {
            frame = _latestFrame;
        }

        if (frame != null)
        {
            return ToFrameSnapshot(frame);
        }

        var waiter = _latestSoftwareFrame;
        if (waiter == null)
        {
            return null;
        }

        // The linked source fires on whichever comes first, the caller's token or the timeout.
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(timeout);
        try
        {
            return ToFrameSnapshot(await waiter.Task.WaitAsync(timeoutSource.Token).ConfigureAwait(false));
        }
        catch
        {
            return null;
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public unsafe int CopyLatestFrameTo(ulong afterSequence, byte* destination, int destinationStride, nuint capacity, out int width, out int height, out ulong sequence)
    {
        CapturedFrame? frame;
        lock (_writerLock)
        {
            frame = _latestFrame is { } item && item.SequenceId > afterSequence ? item : null;
        }

        if (frame == null || frame.Width <= 0 || frame.Height <= 0 || frame.Data.Length < frame.ByteCount)
        {
            width = 0;
            height = 0;
            sequence = 0;
            return 0;
        }

        width = frame.Width;
        height = frame.Height;
        sequence = frame.SequenceId;
        // A destination stride smaller than width*4 is raised to it: width 1920 with stride 0
        // needs 7680*1080 = 8,294,400 bytes.
        var stride = destinationStride >= width * 4 ? destinationStride : width * 4;
        var required = (nuint)((long)stride * height);
        if (destination == null || capacity < required)
        {
            return -2;
        }

        fixed (byte* src = frame.Data)
        {
            PixelConverter.CopyFrame(frame.Layout, src, frame.RawStride, destination, stride, width, height);
        }

        return 1;
    }

    /// <summary>
    /// Frames here always live in CPU memory, so isCpuFrame is always true.
    /// </summary>
    public bool TryGetBgraPixels(ulong afterSequence, ref byte[] buffer, out int width, out int height, out int stride, out ulong sequence, out bool isCpuFrame)
    {
        isCpuFrame = true;
        return TryGetBgraPixels(afterSequence, ref buffer, out width, out height, out stride, out sequence);
    }

    /// <summary>
    /// Converts the newest frame after afterSequence into buffer as packed BGRA, growing buffer
    /// only when it is too small. On false, sequence echoes afterSequence, so a polling loop can
    /// pass it back unchanged.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public unsafe bool TryGetBgraPixels(ulong afterSequence, ref byte[] buffer, out int width, out int height, out int stride, out ulong sequence)
    {
        CapturedFrame? frame;
        lock (_writerLock)
        {
            frame = _latestFrame is { } item && item.SequenceId > afterSequence ? item : null;
        }

        if (frame == null || frame.Width <= 0 || frame.Height <= 0 || frame.Data.Length < frame.ByteCount)
        {
            width = 0;
            height = 0;
            stride = 0;
            sequence = afterSequence;
            return false;
        }

        var packedStride = frame.Width * 4;
        var packedByteCount = packedStride * frame.Height;
        if (buffer.Length < packedByteCount)
        {
            buffer = new byte[packedByteCount];
        }

        fixed (byte* src = frame.Data)
        fixed (byte* dst = buffer)
        {
            PixelConverter.CopyFrame(frame.Layout, src, frame.RawStride, dst, packedStride, frame.Width, frame.Height);
        }

        width = frame.Width;
        height = frame.Height;
        stride = packedStride;
        sequence = frame.SequenceId;
        return true;
    }

    /// <summary>
    /// Conversion runs synchronously on the caller's thread and the returned task is already
    /// complete; the result is null when no frame is newer than afterSequence.
    /// </summary>
    public ValueTask<FrameSnapshot> CaptureSnapshotAsync(ulong afterSequence, CancellationToken cancellationToken = default)
    {
        CapturedFrame? frame;
        lock (_writerLock)
        {
            frame = _latestFrame is { } item && item.SequenceId > afterSequence ? item : null;
        }

        return ValueTask.FromResult(ToFrameSnapshot(frame));
    }

    /// <summary>
    /// IFrameSource: the newest full frame after frameId (a sequence id; 0 takes any frame), or
    /// null when no newer frame has arrived.
    /// </summary>
    public ValueTask<FrameSnapshot?> CaptureFrameAsync(ulong frameId, CancellationToken ct = default)
    {
        return CaptureSnapshotAsync(frameId, ct);
    }

    /// <summary>
    /// IFrameSource: the region of the newest frame after frameId, cropped and converted here;
    /// null also when the region is unchanged since the last region snapshot.
    /// </summary>
    public ValueTask<FrameSnapshot?> CaptureFrameAsync(ulong frameId, NormalizedRect region, CancellationToken ct = default)
    {
        return CaptureCaptionRoiSnapshotAsync(frameId, region, ct);
    }

    /// <summary>
    /// Copies a captured frame out of its ring slot as packed BGRA, so the snapshot stays valid
    /// after the slot is rewritten. Null or unusable frames give null.
    /// </summary>
    private static unsafe FrameSnapshot? ToFrameSnapshot(CapturedFrame? frame)
    {
        if (frame == null || frame.Width <= 0 || frame.Height <= 0 || frame.Data.Length < frame.ByteCount)
        {
            return null;
        }

        var stride = frame.Width * 4;
        var pixels = new byte[stride * frame.Height];
        fixed (byte* src = frame.Data)
        fixed (byte* dst = pixels)
        {
            PixelConverter.CopyFrame(frame.Layout, src, frame.RawStride, dst, stride, frame.Width, frame.Height);
        }

        // The full-frame case passes a null region and repeats the frame size as the source size.
        return new FrameSnapshot(pixels, frame.Width, frame.Height, stride, frame.SequenceId, DateTimeOffset.UtcNow, null, frame.Width, frame.Height);
    }

    /// <summary>
    /// Crops region from the newest frame after afterSequence into one of two alternating buffers.
    /// An empty region falls back to a full-frame snapshot. A region whose sampled hash and pixel
    /// rectangle both match the last returned one gives null.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public ValueTask<FrameSnapshot?> CaptureCaptionRoiSnapshotAsync(
        ulong afterSequence,
        NormalizedRect region,
        CancellationToken cancellationToken = default)
    {
        if (region.IsEmpty)
        {
            return CaptureSnapshotAsync(afterSequence, cancellationToken);
        }

        CapturedFrame? frame;
        lock (_writerLock)
        {
            frame = _latestFrame is { } item && item.SequenceId > afterSequence ? item : null;
        }

        if (frame == null || frame.Width <= 0 || frame.Height <= 0 || frame.Data.Length < frame.ByteCount)
        {
            return ValueTask.FromResult<FrameSnapshot?>(null);
        }

        // Normalized coordinates become a pixel rectangle of at least 2x2 that stays inside the
        // frame.
        var pixelRect = ToPixelRect(region, frame.Width, frame.Height);
        var packedStride = pixelRect.Width * 4;
        var byteCount = packedStride * pixelRect.Height;
        lock (_snapshotLock)
        {
            var slot = _snapshotSlot;
            if (_snapshotSlots[slot].Length < byteCount)
            {
                _snapshotSlots[slot] = new byte[byteCount];
            }

            var output = _snapshotSlots[slot];
            unsafe
            {
                fixed (byte* src = frame.Data)
                fixed (byte* dst = output)
                {
                    PixelConverter.ConvertRegion(
                        frame.Layout,
                        src,
                        frame.RawStride,
                        frame.Width,
                        frame.Height,
                        pixelRect.X,
                        pixelRect.Y,
                        pixelRect.Width,
                        pixelRect.Height,
                        dst,
                        packedStride);
                }
            }

            var signature = ComputeSoftwareSignature(output, pixelRect.Width, pixelRect.Height, packedStride);
            // Both the hash and the rectangle must match to suppress, so moving the region always
            // yields a frame even over identical pixels.
            if (signature == _lastSnapshotSignature && pixelRect == _lastSnapshotRect)
            {
                return ValueTask.FromResult<FrameSnapshot?>(null);
            }

            _lastSnapshotSignature = signature;
            _lastSnapshotRect = pixelRect;
            // After the flip, the next call writes the other buffer. The array just passed to
            // FrameSnapshot is written again only after a second snapshot has been returned.
            _snapshotSlot ^= 1;

            return ValueTask.FromResult<FrameSnapshot?>(new FrameSnapshot(
                output,
                pixelRect.Width,
                pixelRect.Height,
                packedStride,
                frame.SequenceId,
                DateTimeOffset.UtcNow,
                pixelRect,
                frame.Width,
                frame.Height));
        }
    }

    /// <summary>
    /// On 1920x1080 with region (0.1, 0.8, 0.8, 0.15), x = 192, y = 864, width = 1536 and height =
    /// ceil(162) = 162. X and Y stop 2 pixels before the edge, and sizes are clamped to what
    /// remains, with a minimum of 2.
    /// </summary>
    private static PixelRect ToPixelRect(NormalizedRect region, int width, int height)
    {
        var x = Math.Clamp((int)Math.Floor(region.X * width), 0, Math.Max(0, width - 2));
        var y = Math.Clamp((int)Math.Floor(region.Y * height), 0, Math.Max(0, height - 2));
        var rectWidth = Math.Clamp((int)Math.Ceiling(region.Width * width), 2, width - x);
        var rectHeight = Math.Clamp((int)Math.Ceiling(region.Height * height), 2, height - y);
        return new PixelRect(x, y, rectWidth, rectHeight);
    }

    /// <summary>
    /// Samples about 18 rows by 32 columns; 640x72 gives steps 20 and 4, so 576 pixels. Each
    /// sample's BGR is weighted 29/150/77 (summing to 256) and shifted by 11, giving a luma level
    /// of 0-31 that is folded in FNV-1a style. White gives 65280 &gt;&gt; 11 = 31, so small
    /// brightness changes often leave the hash unchanged.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private static ulong ComputeSoftwareSignature(byte[] pixels, int width, int height, int stride)
    {
        const ulong offset = 14695981039346656037UL;
        var rowStep = Math.Max(1, height / 18);
        var columnStep = Math.Max(1, width / 32);
        var hash = offset;
        for (var y = 0; y < height; y += rowStep)
        {
            var row = y * stride;
            for (var x = 0; x < width; x += columnStep)
            {
                var offset2 = row + (x << 2);
                // Samples whose green or red byte would fall past the array end are skipped.
                if (offset2 + 2 >= pixels.Length) continue;
                var luma = (77 * pixels[offset2 + 2] + 150 * pixels[offset2 + 1] + 29 * pixels[offset2]) >> 11;
                hash ^= (uint)luma;
                hash *= 1099511628211UL;
            }
        }

        // Zero is reserved for "no previous signature", so a zero hash is reported as 1.
        return hash == 0 ? 1 : hash;
    }

    /// <summary>
    /// Immutable description of one published frame. Data is a ring slot that may be longer than
    /// ByteCount and is rewritten by later frames. RawStride is the row pitch of the stored layout,
    /// which readers pass to PixelConverter.
    /// </summary>
    private sealed class CapturedFrame
    {
        public CapturedFrame(byte[] data, int byteCount, int width, int height, int rawStride, CaptureRawPixelLayout layout, ulong sequenceId)
        {
            Data = data;
            ByteCount = byteCount;
            Width = width;
            Height = height;
            RawStride = rawStride;
            Layout = layout;
            SequenceId = sequenceId;
        }

        public byte[] Data { get; }
        public int ByteCount { get; }
        public int Width { get; }
        public int Height { get; }
        public int RawStride { get; }
        public CaptureRawPixelLayout Layout { get; }
        public ulong SequenceId { get; }
    }
}
