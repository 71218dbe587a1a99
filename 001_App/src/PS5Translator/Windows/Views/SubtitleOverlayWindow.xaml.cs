/*
 * Draws translated subtitle lines in a borderless WPF window laid over a host window or the
 * primary screen. Public calls such as ShowSubtitle, ClearSubtitle, Configure, SetDragMode and the
 * ROI-guide methods may set flags on the caller's thread, but they queue all visual work on the
 * Dispatcher. RenderSubtitleCore updates _currentMessage and the short _scrollHistory list.
 * ApplyMessageText and RenderScrollingSlots then fill the text blocks, ApplyVisualStyle sets
 * brushes and strokes, and ApplyMaxWidthConstraints with RepositionBox place the box on
 * rootCanvas. In expanded blur mode, SyncBlurBackdrop also drives a separate backdrop window.
 * Three dispatcher timers track the host window, expire history lines and hide a temporary ROI
 * guide, while drag mode lets the user move the box and reports new normalized anchors.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using App.Composition;
using App.LiveSession;
using App;
using DictionaryCatalog;
using PS5Translator.Core.Abstractions;
using PS5Translator.Core.LanServer;
using PS5Translator.Core.Text;
using PS5Translator.Windows.Controls;

namespace PS5Translator.Windows.Views;

public partial class SubtitleOverlayWindow : Window
{
    /// <summary>
    /// Fires every 800 ms while the window lives. It re-reads the tracked host window's bounds and
    /// re-asserts topmost order for this window and its blur backdrop.
    /// </summary>
    private readonly DispatcherTimer _hostTrackTimer;
    /// <summary>
    /// Fires every 250 ms and calls TickScrollExpiry, which drops history lines whose hold time has
    /// passed.
    /// </summary>
    private readonly DispatcherTimer _scrollExpiryTimer;
    /// <summary>
    /// One-shot timer for FlashRoiGuide. Its interval is set per flash, and its handler stops it on
    /// the first tick.
    /// </summary>
    private readonly DispatcherTimer _roiGuideTimer;
    /// <summary>
    /// Companion window that blurs the area under the expanded cover. It is created lazily in
    /// SyncBlurBackdrop, hidden whenever the cover is not needed, and closed with this window.
    /// </summary>
    private SubtitleBlurBackdropWindow? _blurBackdrop;
    /// <summary>
    /// Written on the caller's thread in SetDragMode before the UI work is queued, so timers and
    /// handlers see the new value at once.
    /// </summary>
    private bool _dragMode;
    private bool _isDragging;
    /// <summary>
    /// Drag start data: the screen point in physical pixels, plus the box's canvas position in DIPs
    /// at mouse-down. SubtitleBox_MouseMove uses these as the base for every move.
    /// </summary>
    private Point _dragStartScreen;
    private double _dragStartLeft;
    private double _dragStartTop;
    /// <summary>
    /// _roiGuideActive means the guide should be shown. _roiGuideHidden temporarily suppresses it
    /// and also stops the host timer from forcing the window topmost. _roiGuideLabel replaces the
    /// default ROI text until the flash ends.
    /// </summary>
    private bool _roiGuideActive;
    private bool _roiGuideHidden;
    private string? _roiGuideLabel;
    private bool _samplePreviewActive;
    /// <summary>
    /// Set after a clear. It lets TickScrollExpiry remove even the newest history line, and it
    /// makes the expanded layout drop the source-box cover.
    /// </summary>
    private bool _subtitleCleared;

    /// <summary>
    /// One line of scrolling history. HoldUntilUtc is the earliest time the line may be expired.
    /// Box is the normalized source-subtitle box used to place the expanded cover. Sample-preview
    /// entries use DateTimeOffset.MaxValue, so they never expire.
    /// </summary>
    private sealed record ScrollHistoryEntry(
        ulong Seq,
        string? Speaker,
        string Vi,
        string En,
        DateTimeOffset HoldUntilUtc,
        SubtitleNormBoxDto? Box = null);
    /// <summary>
    /// Holds 0 or 1 so that a burst of Configure calls queues only one render pass. The pass reads
    /// the latest _config.
    /// </summary>
    private int _configurePending;
    private SubtitleBroadcastMessage? _currentMessage;
    /// <summary>
    /// Source box kept stable across updates by CoverLayoutCalculator.PickStableBox, so the cover
    /// does not jitter when the detected box moves slightly.
    /// </summary>
    private SubtitleNormBoxDto? _sourceBox;
    /// <summary>
    /// Logical (DIP) host rectangle. It is exclusive with _hostPhysicalBounds: each Set method
    /// clears the other.
    /// </summary>
    private Rect? _hostBounds;
    /// <summary>
    /// Host rectangle in physical pixels. When it is set, it takes priority over _hostBounds in
    /// ApplyHostBoundsOnUiThread.
    /// </summary>
    private PixelRect? _hostPhysicalBounds;
    /// <summary>
    /// Host window handle polled by _hostTrackTimer. Zero disables polling.
    /// </summary>
    private nint _trackedHwnd;
    private bool _captureShieldActive;
    /// <summary>
    /// True when WindowEffects.SetExcludeFromCapture succeeded at SourceInitialized. Before the
    /// handle exists it stays false.
    /// </summary>
    public bool IsCaptureShieldActive
    {
        get => _captureShieldActive;
        private set => _captureShieldActive = value;
    }

    public bool IsDragMode => _dragMode;

    public bool IsSamplePreviewActive => _samplePreviewActive;

    /// <summary>
    /// Raised after a drag ends, with the new normalized anchor X and Y of the box centre and top.
    /// </summary>
    public event Action<double, double>? OnAnchorMoved;

    /// <summary>
    /// Raised by the Done button and by Escape or Return in drag mode. The window does not leave
    /// drag mode by itself; it waits for SetDragMode(false).
    /// </summary>
    public event Action? OnDragModeExitRequested;

    /// <summary>
    /// Each palette has eight frozen brushes, and ResolveSpeakerBrush picks one by hash. The
    /// yellow-safe palette is used with the Outlined style, whose body text is drawn with
    /// YellowTextBrush.
    /// </summary>
    private static readonly SolidColorBrush[] SpeakerPalette = SubtitleOverlayWindow.BuildSpeakerPalette();
    private static readonly SolidColorBrush[] YellowSafeSpeakerPalette = SubtitleOverlayWindow.BuildYellowSafeSpeakerPalette();
    /// <summary>
    /// Static brushes are frozen, so one instance can be shared by every overlay window. Reference
    /// checks such as Brushes.Transparent comparisons stay meaningful.
    /// </summary>
    private static readonly SolidColorBrush DefaultSpeakerBrush = FreezeBrush(Color.FromRgb(251, 191, 36));
    private static readonly SolidColorBrush HistoryOldestBrush = FreezeBrush(Color.FromRgb(226, 232, 240));
    private static readonly SolidColorBrush HistoryPreviousBrush = FreezeBrush(Color.FromRgb(241, 245, 249));
    private static readonly SolidColorBrush YellowHistoryOldestBrush = FreezeBrush(Color.FromRgb(254, 240, 138));
    private static readonly SolidColorBrush YellowTextBrush = FreezeBrush(Color.FromRgb(253, 224, 71));
    private static readonly SolidColorBrush OutlineStrokeBrush = FreezeBrush(Color.FromArgb(236, 0, 0, 0));
    /// <summary>
    /// Newest entry last. PushOrUpdateScrollEntry caps it at two entries, or three in Paged mode,
    /// matching one current line plus the history slots that RenderScrollingSlots shows.
    /// </summary>
    private readonly List<ScrollHistoryEntry> _scrollHistory = new List<ScrollHistoryEntry>(4);
    /// <summary>
    /// Defaults used until the first Configure call. A finished drag also rewrites AnchorX and
    /// AnchorY here.
    /// </summary>
    private SubtitleOverlayConfig _config = new(
        DisplayMode: OverlayDisplayMode.Compact,
        VisualStyle: OverlayVisualStyle.Plain,
        Roi: new NormalizedRect(0.12, 0.76, 0.76, 0.19),
        FontSize: 26.0,
        BackgroundOpacity: 0.65,
        AutoAlignBottom: false,
        AnchorX: 0.5,
        AnchorY: 0.84,
        SpeakerLayout: SpeakerDisplayLayout.Stacked,
        ShowOriginalEnglish: false,
        MaxWidthPercent: 12,
        ScrollMode: SubtitleScrollMode.Smooth,
        HistoryShowVi: true,
        HistoryScaleStepPercent: 10,
        HistoryFadeStepPercent: 20,
        CoverStyle: SourceCoverStyle.None,
        BottomMarginPx: 60,
        SpeakerColorMode: SpeakerColorMode.ByRole);

    /// <summary>
    /// The window starts at the primary screen's size and origin. Host bounds set later resize it,
    /// and every size, DPI or host change re-runs guide and box layout.
    /// </summary>
    public SubtitleOverlayWindow()
    {
        InitializeComponent();
        base.Left = 0.0;
        base.Top = 0.0;
        base.Width = SystemParameters.PrimaryScreenWidth;
        base.Height = SystemParameters.PrimaryScreenHeight;
        // Layout depends on GetViewportSize and the DPI, so both events recompute the ROI guide
        // and subtitle box.
        base.SizeChanged += delegate
        {
            RepositionRoiGuide();
            RepositionBox();
        };
        base.DpiChanged += delegate
        {
            RepositionRoiGuide();
            RepositionBox();
        };
        // Only the blur backdrop depends on the window's screen position, which it gets through
        // PointToScreen in SyncBlurBackdrop. A move therefore needs a relayout only while the
        // backdrop is showing.
        base.LocationChanged += delegate
        {
            SubtitleBlurBackdropWindow? subtitleBlurBackdropWindow = _blurBackdrop;
            if (subtitleBlurBackdropWindow != null && subtitleBlurBackdropWindow.IsBackdropActive)
            {
                RepositionBox();
            }
        };
        // The backdrop is a separate top-level window, so it must be hidden explicitly when this
        // overlay hides.
        base.IsVisibleChanged += delegate
        {
            if (!base.IsVisible)
            {
                _blurBackdrop?.HideBackdrop();
            }
        };
        // Native window styles need an HWND, which first exists here. Settings made earlier, such
        // as drag mode or physical host bounds, are applied again now.
        base.SourceInitialized += delegate
        {
            IsCaptureShieldActive = WindowEffects.SetExcludeFromCapture(this, true);
            if (_dragMode)
            {
                WindowEffects.SetClickThrough(this, false);
            }
            // Physical bounds below 200×120 pixels are ignored. This matches the filter in
            // SetHostPhysicalBounds.
            if (_hostPhysicalBounds is { } right && right.Width >= 200 && right.Height >= 120)
            {
                WindowEffects.ApplyPhysicalBounds(this, right, !_dragMode, false);
            }
        };
        _hostTrackTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(800.0)
        };
        // When a host handle is tracked, the handler refreshes it and applies new bounds only if
        // some edge moved by 2 pixels or more. For example, X going from 100 to 101 is ignored,
        // while 100 to 102 re-applies. This avoids resizing churn from rounding noise.
        _hostTrackTimer.Tick += delegate
        {
            if (_trackedHwnd != nint.Zero)
            {
                AppStartup.RefreshTrackedWindow(_trackedHwnd);
                if (WindowCaptureSource.TryGetWindowBounds(_trackedHwnd, out var pixelRect) && (!_hostPhysicalBounds.HasValue || Math.Abs(pixelRect.X - _hostPhysicalBounds.Value.X) >= 2 || Math.Abs(pixelRect.Y - _hostPhysicalBounds.Value.Y) >= 2 || Math.Abs(pixelRect.Width - _hostPhysicalBounds.Value.Width) >= 2 || Math.Abs(pixelRect.Height - _hostPhysicalBounds.Value.Height) >= 2))
                {
                    _hostPhysicalBounds = pixelRect;
                    ApplyHostBoundsOnUiThread();
                }
            }
            // Other topmost windows can cover the overlay, so it is pushed back to the top each
            // tick. This is skipped in drag mode or while the guide is hidden, and the backdrop is
            // kept directly behind it.
            if (base.IsVisible && !_dragMode && !_roiGuideHidden)
            {
                WindowEffects.BringToTopmost(this);
                SubtitleBlurBackdropWindow? subtitleBlurBackdropWindow = _blurBackdrop;
                if (subtitleBlurBackdropWindow != null && subtitleBlurBackdropWindow.IsBackdropActive)
                {
                    IntPtr thisOverlayHwnd = new WindowInteropHelper(this).Handle;
                    _blurBackdrop!.EnsureZOrderDirectlyBehind(thisOverlayHwnd);
                }
            }
        };
        _hostTrackTimer.Start();
        _scrollExpiryTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(250.0)
        };
        // Expiry is checked four times a second, so a line lingers at most about 250 ms past its
        // HoldUntilUtc.
        _scrollExpiryTimer.Tick += delegate
        {
            TickScrollExpiry();
        };
        _scrollExpiryTimer.Start();
        _roiGuideTimer = new DispatcherTimer();
        // One-shot: it stops itself and drops the custom label. During sample preview or drag mode
        // the guide stays, and RepositionRoiGuide restores the default ROI text; otherwise the
        // guide hides.
        _roiGuideTimer.Tick += delegate
        {
            _roiGuideTimer.Stop();
            _roiGuideLabel = null;
            if (!_samplePreviewActive && !_dragMode)
            {
                _roiGuideActive = false;
                roiGuideBorder.Visibility = Visibility.Collapsed;
            }
            else
            {
                RepositionRoiGuide();
            }
        };
        // Timers are stopped so their ticks no longer touch a closed window. Any exception from
        // closing the backdrop is swallowed so shutdown continues.
        base.Closed += delegate
        {
            _hostTrackTimer.Stop();
            _scrollExpiryTimer.Stop();
            _roiGuideTimer.Stop();
            if (_blurBackdrop != null)
            {
                try
                {
                    _blurBackdrop.Close();
                }
                catch
                {
                }
                _blurBackdrop = null;
            }
        };
    }

    /// <summary>
    /// Takes a logical rectangle in DIPs. A size under 200×120, or null, falls back to the primary
    /// screen. It also stops host-window tracking. The actual resize runs on the UI thread.
    /// </summary>
    public void SetHostBounds(Rect? hostBounds)
    {
        _trackedHwnd = nint.Zero;
        _hostPhysicalBounds = null;
        _hostBounds = ((hostBounds is { Width: >= 200.0, Height: >= 120.0 } rect) ? new Rect?(rect) : null);
        base.Dispatcher.BeginInvoke(new Action(ApplyHostBoundsOnUiThread));
    }

    /// <summary>
    /// Takes a physical-pixel rectangle and an optional host handle for the 800 ms tracker to
    /// follow. Rectangles under 200×120 pixels are treated as none.
    /// </summary>
    public void SetHostPhysicalBounds(PixelRect? physicalBounds, nint trackedHwnd = default(nint))
    {
        _hostBounds = null;
        _trackedHwnd = trackedHwnd;
        _hostPhysicalBounds = ((physicalBounds is { Width: >= 200, Height: >= 120 } pixelRect) ? new PixelRect?(pixelRect) : null);
        base.Dispatcher.BeginInvoke(new Action(ApplyHostBoundsOnUiThread));
    }

    /// <summary>
    /// Physical bounds win when present. If WindowEffects.ApplyPhysicalBounds fails, the pixels are
    /// converted to DIPs by dividing by the DPI scale; for example, X 1920 at 150 % gives Left
    /// 1280. Without physical bounds, the window uses the logical rect or the primary screen. It is
    /// reassigned only when some edge differs by more than 0.5 DIP, which avoids needless
    /// SizeChanged and LocationChanged relayouts.
    /// </summary>
    private void ApplyHostBoundsOnUiThread()
    {
        if (_hostPhysicalBounds is { } bounds && bounds.Width >= 200 && bounds.Height >= 120)
        {
            if (!WindowEffects.ApplyPhysicalBounds(this, bounds, !_dragMode, false))
            {
                DpiScale dpi = VisualTreeHelper.GetDpi(this);
                double dpiScaleX = dpi.DpiScaleX;
                dpi = VisualTreeHelper.GetDpi(this);
                double dpiScaleY = dpi.DpiScaleY;
                base.Left = (double)bounds.X / dpiScaleX;
                base.Top = (double)bounds.Y / dpiScaleY;
                base.Width = (double)bounds.Width / dpiScaleX;
                base.Height = (double)bounds.Height / dpiScaleY;
            }
        }
        else
        {
            Rect rect = ((_hostBounds.HasValue ? _hostBounds.Value : new Rect(0.0, 0.0, SystemParameters.PrimaryScreenWidth, SystemParameters.PrimaryScreenHeight)));
            if (Math.Abs(base.Left - rect.Left) > 0.5 || Math.Abs(base.Top - rect.Top) > 0.5 || Math.Abs(base.Width - rect.Width) > 0.5 || Math.Abs(base.Height - rect.Height) > 0.5)
            {
                base.Left = rect.Left;
                base.Top = rect.Top;
                base.Width = rect.Width;
                base.Height = rect.Height;
            }
        }
        RepositionRoiGuide();
        RepositionBox();
    }

    /// <summary>
    /// Uses ActualWidth and ActualHeight once the window has rendered. Before that it uses the
    /// requested Width and Height, then the primary screen size, so layout never divides by a
    /// near-zero viewport. Values of 10 DIP or less count as unset.
    /// </summary>
    private (double ViewportWidth, double ViewportHeight) GetViewportSize()
    {
        double viewportWidth = ((base.ActualWidth > 10.0) ? base.ActualWidth : ((!double.IsNaN(base.Width) && base.Width > 10.0) ? base.Width : SystemParameters.PrimaryScreenWidth));
        double viewportHeight = ((base.ActualHeight > 10.0) ? base.ActualHeight : ((!double.IsNaN(base.Height) && base.Height > 10.0) ? base.Height : SystemParameters.PrimaryScreenHeight));
        return (ViewportWidth: viewportWidth, ViewportHeight: viewportHeight);
    }

    /// <summary>
    /// The config is stored at once, from any thread. Interlocked.Exchange lets only the first call
    /// of a burst queue the render-priority pass; later calls just overwrite _config, and that pass
    /// reads the newest value.
    /// </summary>
    public void Configure(SubtitleOverlayConfig config)
    {
        _config = config;
        if (Interlocked.Exchange(ref _configurePending, 1) != 0)
        {
            return;
        }

        base.Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(delegate
        {
            // The gate is reopened before the work runs, so a Configure call arriving during this
            // pass queues another one.
            Volatile.Write(ref _configurePending, 0);
            // Switching to Static mode keeps only the newest history line, because Static shows no
            // history slots.
            if (!_samplePreviewActive && _config.ScrollMode == SubtitleScrollMode.Static && _scrollHistory.Count > 1)
            {
                _scrollHistory.RemoveRange(0, _scrollHistory.Count - 1);
            }
            // Text is re-rendered only while a subtitle is on screen, so a config change does not
            // make a hidden box reappear.
            if (_currentMessage != null && subtitleBox.Visibility == Visibility.Visible)
            {
                if (_samplePreviewActive)
                {
                    RenderSamplePreviewSlots();
                }
                else if (_config.ScrollMode == SubtitleScrollMode.Static || _scrollHistory.Count == 0)
                {
                    HideHistorySlots();
                    ApplyMessageText(_currentMessage);
                }
                else
                {
                    RenderScrollingSlots(animateTransition: false);
                }
            }
            ApplyVisualStyle();
            ApplyMaxWidthConstraints();
            if (subtitleBox.Visibility == Visibility.Visible)
            {
                // Forces measurement now, so RepositionBox sees the size produced by the new font
                // and style.
                subtitleBox.UpdateLayout();
            }
            RepositionRoiGuide();
            RepositionBox();
        }));
    }

    /// <summary>
    /// The flag changes immediately, and the visual changes are queued. Drag mode turns off
    /// click-through, shows the drag handle and uses a move cursor.
    /// </summary>
    public void SetDragMode(bool enabled)
    {
        _dragMode = enabled;
        base.Dispatcher.BeginInvoke(new Action(delegate
        {
            Brush brush = ((!enabled) ? ((Brush)new SolidColorBrush(Color.FromArgb(1, 0, 0, 0))) : ((Brush)Brushes.Transparent));
            base.Background = brush;
            rootCanvas.Background = brush;
            WindowEffects.SetClickThrough(this, !enabled);
            dragHandleBorder.Visibility = (enabled ? Visibility.Visible : Visibility.Collapsed);
            subtitleBox.Cursor = (enabled ? Cursors.SizeAll : Cursors.Arrow);
            // Leaving drag mode cancels any drag in progress and hides the ROI guide. If a sample
            // preview was showing, it discards the preview and hides the box.
            if (!enabled)
            {
                _isDragging = false;
                subtitleBox.ReleaseMouseCapture();
                _roiGuideActive = false;
                roiGuideBorder.Visibility = Visibility.Collapsed;
                if (_samplePreviewActive)
                {
                    _samplePreviewActive = false;
                    _currentMessage = null;
                    _sourceBox = null;
                    _scrollHistory.Clear();
                    HideHistorySlots();
                    subtitleBox.Visibility = Visibility.Collapsed;
                    _blurBackdrop?.HideBackdrop();
                }
            }
            ApplyVisualStyle();
            RepositionBox();
        }));
    }

    /// <summary>
    /// Shows the sample message together with the ROI guide, so the user can see both while
    /// adjusting settings. The guide timer is stopped, so the guide stays until a real subtitle
    /// arrives, a clear, or drag mode ends.
    /// </summary>
    public void ShowSampleWithRoiGuide(SubtitleBroadcastMessage sampleMessage)
    {
        _roiGuideActive = true;
        _roiGuideHidden = false;
        _roiGuideLabel = null;
        _samplePreviewActive = true;
        _subtitleCleared = false;
        _sourceBox = sampleMessage.Box;
        base.Dispatcher.BeginInvoke(new Action(delegate
        {
            _roiGuideTimer.Stop();
            RepositionRoiGuide();
            roiGuideBorder.Visibility = Visibility.Visible;
            _currentMessage = sampleMessage;
            RenderSamplePreviewSlots();
            ApplyVisualStyle();
            ApplyMaxWidthConstraints();
            if (!IsVisible)
            {
                Show();
            }
            subtitleBox.Visibility = Visibility.Visible;
            subtitleBox.UpdateLayout();
            RepositionBox();
            WindowEffects.BringToTopmost(this);
            SubtitleBlurBackdropWindow? subtitleBlurBackdropWindow = _blurBackdrop;
            if (subtitleBlurBackdropWindow != null && subtitleBlurBackdropWindow.IsBackdropActive)
            {
                _blurBackdrop!.EnsureZOrderDirectlyBehind(new WindowInteropHelper(this).Handle);
            }
        }));
    }

    /// <summary>
    /// Static mode shows the sample alone. Otherwise it builds fixed history entries that never
    /// expire, so every history slot the mode uses can be seen: one prior line for Smooth, two for
    /// Paged. The sample itself is added last as the current line.
    /// </summary>
    private void RenderSamplePreviewSlots()
    {
        if (_currentMessage == null)
        {
            return;
        }
        if (_config.ScrollMode == SubtitleScrollMode.Static)
        {
            _scrollHistory.Clear();
            HideHistorySlots();
            ApplyMessageText(_currentMessage);
            return;
        }

        _scrollHistory.Clear();
        if (_config.ScrollMode == SubtitleScrollMode.Paged)
        {
            _scrollHistory.Add(new ScrollHistoryEntry(0UL, "場面", "大學を辞めようと思ってね", "I was thinking of dropping out of college.", DateTimeOffset.MaxValue));
        }
        _scrollHistory.Add(new ScrollHistoryEntry(0UL, "トビオ", "いずれ東京に行くことになると思う", "I think I’ll be going to Tokyo.", DateTimeOffset.MaxValue));
        _scrollHistory.Add(new ScrollHistoryEntry(_currentMessage.Seq, string.IsNullOrWhiteSpace(_currentMessage.Speaker) ? null : _currentMessage.Speaker.Trim(), _currentMessage.Vi?.Trim() ?? string.Empty, _currentMessage.En, DateTimeOffset.MaxValue, _currentMessage.Box));
        RenderScrollingSlots(animateTransition: false);
    }

    /// <summary>
    /// Hiding stops any pending flash and collapses the guide. Unhiding brings it back only if the
    /// guide is still marked active.
    /// </summary>
    public void SetRoiGuideTemporarilyHidden(bool hidden)
    {
        _roiGuideHidden = hidden;
        base.Dispatcher.BeginInvoke(new Action(delegate
        {
            if (hidden)
            {
                _roiGuideTimer.Stop();
                roiGuideBorder.Visibility = Visibility.Collapsed;
            }
            else if (_roiGuideActive)
            {
                RepositionRoiGuide();
                roiGuideBorder.Visibility = Visibility.Visible;
            }
        }));
    }

    /// <summary>
    /// Shows the guide for the given duration, optionally with a custom label. When _roiGuideTimer
    /// fires, the guide hides again unless sample preview or drag mode keeps it up.
    /// </summary>
    public void FlashRoiGuide(TimeSpan duration, string? customLabel = null)
    {
        _roiGuideActive = true;
        _roiGuideHidden = false;
        _roiGuideLabel = customLabel;
        base.Dispatcher.BeginInvoke(new Action(delegate
        {
            _roiGuideTimer.Stop();
            if (!IsVisible)
            {
                Show();
            }
            RepositionRoiGuide();
            roiGuideBorder.Visibility = Visibility.Visible;
            WindowEffects.BringToTopmost(this);
            _roiGuideTimer.Interval = duration;
            _roiGuideTimer.Start();
        }));
    }

    /// <summary>
    /// A real subtitle ends any sample preview and drops its fixed history lines, so fake lines
    /// never mix with live ones. The ROI guide is kept only in drag mode.
    /// </summary>
    public void ShowSubtitle(SubtitleBroadcastMessage message)
    {
        base.Dispatcher.BeginInvoke(new Action(delegate
        {
            if (_samplePreviewActive)
            {
                _samplePreviewActive = false;
                _scrollHistory.Clear();
                HideHistorySlots();
            }
            _roiGuideTimer.Stop();
            _roiGuideLabel = null;
            if (!_dragMode && _roiGuideActive)
            {
                _roiGuideActive = false;
                roiGuideBorder.Visibility = Visibility.Collapsed;
            }
            RenderSubtitleCore(message);
        }));
    }

    /// <summary>
    /// A hard clear: it empties history at once and hides the box and backdrop. RenderSubtitleCore
    /// treats a "clear" message more softly, letting unexpired history linger.
    /// </summary>
    public void ClearSubtitle()
    {
        _roiGuideActive = false;
        _roiGuideHidden = false;
        _roiGuideLabel = null;
        _samplePreviewActive = false;
        _subtitleCleared = true;
        base.Dispatcher.BeginInvoke(new Action(delegate
        {
            _roiGuideTimer.Stop();
            _scrollHistory.Clear();
            _currentMessage = null;
            _sourceBox = null;
            HideHistorySlots();
            subtitleBox.Visibility = Visibility.Collapsed;
            roiGuideBorder.Visibility = Visibility.Collapsed;
            _blurBackdrop?.HideBackdrop();
        }));
    }

    /// <summary>
    /// A "clear" type or a blank text counts as a clear. Outside Static mode, lines whose hold time
    /// has not passed stay visible, and _subtitleCleared lets TickScrollExpiry later remove them
    /// all. Otherwise everything is hidden at once.
    /// </summary>
    private void RenderSubtitleCore(SubtitleBroadcastMessage message)
    {
        DateTimeOffset eventReceiptUtc = DateTimeOffset.UtcNow;
        if (message.Type == "clear" || string.IsNullOrWhiteSpace(message.Vi))
        {
            _subtitleCleared = true;
            if (!_samplePreviewActive && _config.ScrollMode != SubtitleScrollMode.Static)
            {
                _scrollHistory.RemoveAll((ScrollHistoryEntry entry) => eventReceiptUtc >= entry.HoldUntilUtc);
                if (_scrollHistory.Count > 0)
                {
                    RenderScrollingSlots(animateTransition: false);
                    ApplyVisualStyle();
                    RepositionBox();
                    return;
                }
            }

            _currentMessage = null;
            _sourceBox = null;
            _scrollHistory.Clear();
            HideHistorySlots();
            subtitleBox.Visibility = Visibility.Collapsed;
            _blurBackdrop?.HideBackdrop();
            return;
        }

        // For a real line, the source box is stabilised first. The message is rewritten to carry
        // that box only when it had one, and then it enters history or is shown directly.
        _subtitleCleared = false;
        (double vw, double vh) = GetViewportSize();
        _sourceBox = CoverLayoutCalculator.PickStableBox(_sourceBox, message.Box, vw, vh);
        SubtitleBroadcastMessage messageToTranslate = ((message.Box == null) ? message : (message with
        {
            Box = _sourceBox
        }));
        _currentMessage = messageToTranslate;
        bool historyChanged = false;
        if (!_samplePreviewActive && _config.ScrollMode != SubtitleScrollMode.Static)
        {
            historyChanged = PushOrUpdateScrollEntry(messageToTranslate, eventReceiptUtc);
            // The slide-up animation runs only when a new line was appended, not when the last
            // line was updated in place.
            RenderScrollingSlots(historyChanged);
        }
        else
        {
            _scrollHistory.Clear();
            HideHistorySlots();
            ApplyMessageText(messageToTranslate);
        }

        ApplyVisualStyle();
        ApplyMaxWidthConstraints();

        // Shown here rather than at construction, so the first real subtitle or sample makes the
        // window visible.
        if (!base.IsVisible)
        {
            base.Show();
        }
        subtitleBox.Visibility = Visibility.Visible;
        subtitleBox.UpdateLayout();
        RepositionBox();
        // Topmost is re-asserted after showing, and the backdrop is put back directly behind this
        // window so its blur stays under the text.
        WindowEffects.BringToTopmost(this);
        SubtitleBlurBackdropWindow? subtitleBlurBackdropWindow = _blurBackdrop;
        if (subtitleBlurBackdropWindow != null && subtitleBlurBackdropWindow.IsBackdropActive)
        {
            _blurBackdrop!.EnsureZOrderDirectlyBehind(new WindowInteropHelper(this).Handle);
        }
    }

    /// <summary>
    /// Adds a line to history or updates the newest one, and returns true only when a new line was
    /// appended. The new line's hold comes from ComputeReadingHoldSeconds.
    /// </summary>
    private bool PushOrUpdateScrollEntry(SubtitleBroadcastMessage message, DateTimeOffset now)
    {
        string? speaker = message.Speaker?.Trim();
        string text = message.Vi?.Trim() ?? string.Empty;
        double holdSeconds = ComputeReadingHoldSeconds(text);
        DateTimeOffset holdUntilUtc = now.AddSeconds(holdSeconds);
        // Starts at Count-2 so the newest entry is never expired here; only older, finished lines
        // are dropped.
        for (int i = _scrollHistory.Count - 2; i >= 0; i--)
        {
            if (now >= _scrollHistory[i].HoldUntilUtc)
            {
                _scrollHistory.RemoveAt(i);
            }
        }

        // Three cases mean the newest entry is being revised, not replaced: the same positive
        // sequence number, the same speaker and text, or the same speaker where one text is a
        // prefix of the other (for example "ab" then "abc"). These compare case-insensitively, and
        // the entry is overwritten in place.
        if (_scrollHistory.Count > 0)
        {
            ScrollHistoryEntry last = _scrollHistory[^1];
            bool sameSeq = message.Seq > 0 && last.Seq == message.Seq;
            bool sameText = string.Equals(last.Speaker ?? string.Empty, speaker ?? string.Empty, StringComparison.OrdinalIgnoreCase) && string.Equals(last.Vi, text, StringComparison.OrdinalIgnoreCase);
            bool extends = string.Equals(last.Speaker ?? string.Empty, speaker ?? string.Empty, StringComparison.OrdinalIgnoreCase) && (text.StartsWith(last.Vi, StringComparison.OrdinalIgnoreCase) || last.Vi.StartsWith(text, StringComparison.OrdinalIgnoreCase));
            if (sameSeq || sameText || extends)
            {
                // A revised entry keeps its previous Box when the update has none. This keeps the
                // cover placement stable.
                _scrollHistory[^1] = new ScrollHistoryEntry(message.Seq, string.IsNullOrWhiteSpace(speaker) ? null : speaker, text, message.En, holdUntilUtc, message.Box ?? last.Box);
                return false;
            }

            // A line that is about to become history is held for at least 3.8 s from now, so it
            // stays readable after being pushed up even if its own hold was nearly over.
            DateTimeOffset minFollowerHold = now.AddSeconds(3.8);
            if (last.HoldUntilUtc < minFollowerHold)
            {
                _scrollHistory[^1] = last with { HoldUntilUtc = minFollowerHold };
            }
        }

        _scrollHistory.Add(new ScrollHistoryEntry(message.Seq, string.IsNullOrWhiteSpace(speaker) ? null : speaker, text, message.En, holdUntilUtc, message.Box));
        // The cap is three in Paged mode and two otherwise. Oldest entries are removed first.
        int num = ((_config.ScrollMode != SubtitleScrollMode.Paged) ? 2 : 3);
        while (_scrollHistory.Count > num)
        {
            _scrollHistory.RemoveAt(0);
        }

        return true;
    }

    /// <summary>
    /// Skips sample preview, drag mode, Static mode and empty history. While a subtitle is live,
    /// the newest entry is protected and only older ones expire. After a clear, every entry may
    /// expire, and an empty history hides the box and backdrop.
    /// </summary>
    private void TickScrollExpiry()
    {
        if (_samplePreviewActive || _dragMode || _config.ScrollMode == SubtitleScrollMode.Static || _scrollHistory.Count == 0)
        {
            return;
        }

        DateTimeOffset now = DateTimeOffset.UtcNow;
        bool changed = false;
        // With three entries and no clear, removeLimit is 2, so only indexes 1 and 0 are checked.
        int removeLimit = (_subtitleCleared ? _scrollHistory.Count : Math.Max(0, _scrollHistory.Count - 1));
        for (int i = removeLimit - 1; i >= 0; i--)
        {
            if (now >= _scrollHistory[i].HoldUntilUtc)
            {
                _scrollHistory.RemoveAt(i);
                changed = true;
            }
        }

        if (!changed)
        {
            return;
        }

        if (_scrollHistory.Count == 0)
        {
            _currentMessage = null;
            _sourceBox = null;
            HideHistorySlots();
            subtitleBox.Visibility = Visibility.Collapsed;
            _blurBackdrop?.HideBackdrop();
            return;
        }

        RenderScrollingSlots(animateTransition: false);
        ApplyVisualStyle();
        ApplyMaxWidthConstraints();
        subtitleBox.UpdateLayout();
        RepositionBox();
    }

    /// <summary>
    /// Smooth mode shows one history slot and Paged shows two. Static, or an empty history, falls
    /// back to showing _currentMessage alone.
    /// </summary>
    private void RenderScrollingSlots(bool animateTransition)
    {
        int historyCap = _config.ScrollMode switch
        {
            SubtitleScrollMode.Smooth => 1,
            SubtitleScrollMode.Paged => 2,
            _ => 0,
        };
        if (historyCap == 0 || _scrollHistory.Count == 0)
        {
            HideHistorySlots();
            if (_currentMessage != null)
            {
                ApplyMessageText(_currentMessage);
            }
            return;
        }

        // The newest entry becomes the main text through a synthesized "update" message carrying
        // that entry's fields and box.
        ScrollHistoryEntry current = _scrollHistory[^1];
        ApplyMessageText(new SubtitleBroadcastMessage("update", current.Seq, current.Speaker, current.En, current.Vi, null, null, current.Box, false));
        // priorCount is the number of history slots to fill. For example, Paged with three entries
        // gives min(2, 2) = 2, so ^3 fills the oldest slot and ^2 the previous slot.
        int priorCount = Math.Min(historyCap, _scrollHistory.Count - 1);
        if (priorCount <= 0)
        {
            HideHistorySlots();
        }
        else if (priorCount == 1)
        {
            oldestSlot.Visibility = Visibility.Collapsed;
            PopulateHistorySlot(previousSlot, _scrollHistory[^2], _config.VisualStyle);
            previousSlot.Visibility = Visibility.Visible;
            historyPanel.Visibility = Visibility.Visible;
        }
        else
        {
            PopulateHistorySlot(oldestSlot, _scrollHistory[^3], _config.VisualStyle);
            oldestSlot.Visibility = Visibility.Visible;
            PopulateHistorySlot(previousSlot, _scrollHistory[^2], _config.VisualStyle);
            previousSlot.Visibility = Visibility.Visible;
            historyPanel.Visibility = Visibility.Visible;
        }

        // Each visible line slides up from 13 DIP below into place, so the new line appears to
        // push the older ones upward.
        if (animateTransition)
        {
            RunSlideUpAnimation(currentSlotTransform);
            if (previousSlot.Visibility == Visibility.Visible)
            {
                RunSlideUpAnimation(previousSlotTransform);
            }
            if (oldestSlot.Visibility == Visibility.Visible)
            {
                RunSlideUpAnimation(oldestSlotTransform);
            }
        }
    }

    /// <summary>
    /// When speaker colours are disabled in the config, every caller treats the mode as Monochrome,
    /// whatever SpeakerColorMode says.
    /// </summary>
    private SpeakerColorMode GetEffectiveSpeakerColorMode()
    {
        return _config.EnableSpeakerColors ? _config.SpeakerColorMode : SpeakerColorMode.Monochrome;
    }

    /// <summary>
    /// The Outlined style uses the yellow variants so history lines match its yellow body text.
    /// Other styles use the light grey pair, with the oldest slot slightly dimmer.
    /// </summary>
    private static Brush ResolveHistoryDefaultFill(OverlayVisualStyle style, bool isOldestSlot)
    {
        return style == OverlayVisualStyle.Outlined
            ? (isOldestSlot ? YellowHistoryOldestBrush : YellowTextBrush)
            : (isOldestSlot ? HistoryOldestBrush : HistoryPreviousBrush);
    }

    /// <summary>
    /// Monochrome paints the speaker prefix in the slot's default fill. Other modes colour the
    /// prefix from the speaker palette, and only ByLanguage also colours the whole line with it.
    /// </summary>
    private void ApplyHistorySlotBrushes(OutlinedTextBlock slot, ScrollHistoryEntry entry, OverlayVisualStyle style, bool isOldestSlot)
    {
        Brush defaultHistoryFill = ResolveHistoryDefaultFill(style, isOldestSlot);
        SpeakerColorMode mode = GetEffectiveSpeakerColorMode();
        if (!string.IsNullOrWhiteSpace(entry.Speaker))
        {
            Brush speakerBrush = ((mode == SpeakerColorMode.Monochrome) ? defaultHistoryFill : ResolveSpeakerBrush(entry.Speaker, style, enableSpeakerColors: true));
            slot.PrefixFill = speakerBrush;
            slot.Fill = ((mode == SpeakerColorMode.ByLanguage) ? speakerBrush : defaultHistoryFill);
        }
        else
        {
            slot.PrefixFill = null;
            slot.Fill = defaultHistoryFill;
        }
    }

    /// <summary>
    /// Speaker lines get the speaker name and a full-width colon prefix. PrefixLength counts those
    /// characters, so OutlinedTextBlock can paint them with PrefixFill.
    /// </summary>
    private void PopulateHistorySlot(OutlinedTextBlock slot, ScrollHistoryEntry entry, OverlayVisualStyle style)
    {
        bool isOldestSlot = slot == oldestSlot;
        if (!string.IsNullOrWhiteSpace(entry.Speaker))
        {
            string prefix = entry.Speaker!.Trim() + "：";
            slot.Text = prefix + entry.Vi;
            slot.PrefixLength = prefix.Length;
        }
        else
        {
            slot.Text = entry.Vi;
            slot.PrefixLength = 0;
        }

        ApplyHistorySlotBrushes(slot, entry, style, isOldestSlot);
    }

    /// <summary>
    /// Text is cleared as well as collapsed, so hidden slots do not keep old lines that could show
    /// up in a later measure.
    /// </summary>
    private void HideHistorySlots()
    {
        oldestSlot.Visibility = Visibility.Collapsed;
        oldestSlot.Text = string.Empty;
        previousSlot.Visibility = Visibility.Collapsed;
        previousSlot.Text = string.Empty;
        historyPanel.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// A 210 ms cubic ease-out from Y = 13 to 0. Each call replaces any animation already running
    /// on that transform.
    /// </summary>
    private static void RunSlideUpAnimation(TranslateTransform transform)
    {
        DoubleAnimation obj = new DoubleAnimation(13.0, 0.0, new Duration(TimeSpan.FromMilliseconds(210.0)))
        {
            EasingFunction = new CubicEase
            {
                EasingMode = EasingMode.EaseOut
            }
        };
        transform.BeginAnimation(TranslateTransform.YProperty, obj);
    }

    /// <summary>
    /// Hold time is 4.5 s plus 0.26 s per space-separated token, clamped to 4.5–9.5 s. For example,
    /// 10 tokens give 7.1 s, and 20 tokens give 9.7 s, which is clamped to 9.5 s.
    /// </summary>
    private static double ComputeReadingHoldSeconds(string viText)
    {
        if (string.IsNullOrWhiteSpace(viText))
        {
            return 4.5;
        }

        int wordLike = viText.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;
        return Math.Clamp(4.5 + (double)wordLike * 0.26, 4.5, 9.5);
    }

    /// <summary>
    /// In Inline layout the speaker becomes a coloured prefix of the main line. Otherwise the
    /// speaker shows in its own block above. English text appears only when ShowOriginalEnglish is
    /// set and the message has some.
    /// </summary>
    private void ApplyMessageText(SubtitleBroadcastMessage message)
    {
        string vi = message.Vi ?? string.Empty;
        bool hasSpeaker = !string.IsNullOrWhiteSpace(message.Speaker);
        if (hasSpeaker && _config.SpeakerLayout == SpeakerDisplayLayout.Inline)
        {
            string speakerPrefix = message.Speaker!.Trim() + "：";
            speakerText.Visibility = Visibility.Collapsed;
            viText.Text = speakerPrefix + vi;
            viText.PrefixLength = speakerPrefix.Length;
        }
        else if (hasSpeaker)
        {
            speakerText.Text = message.Speaker!.Trim();
            speakerText.Visibility = Visibility.Visible;
            viText.Text = vi;
            viText.PrefixLength = 0;
        }
        else
        {
            speakerText.Visibility = Visibility.Collapsed;
            viText.Text = vi;
            viText.PrefixLength = 0;
        }

        enText.Text = message.En ?? string.Empty;
        enText.Visibility = ((!_config.ShowOriginalEnglish || string.IsNullOrWhiteSpace(message.En)) ? Visibility.Collapsed : Visibility.Visible);
    }

    /// <summary>
    /// Starts by resetting every border, padding, effect and stroke to a baseline, so switching
    /// styles never leaves values from the previous one. The per-style switch, then expanded or
    /// drag tweaks, are applied on top.
    /// </summary>
    private void ApplyVisualStyle()
    {
        // Font size is clamped to 14–56. Secondary sizes have floors, and history slots shrink by
        // the configured step once (previous) or twice (oldest).
        double fontSize = Math.Clamp(_config.FontSize, 14.0, 56.0);
        double stepNearScale = SubtitleScaling.GetFontScaleFactor(_config.HistoryScaleStepPercent, 1);
        double stepFarScale = SubtitleScaling.GetFontScaleFactor(_config.HistoryScaleStepPercent, 2);
        double stepNearOpacity = SubtitleScaling.GetLineScaleFactor(_config.HistoryFadeStepPercent, 1);
        double stepFarOpacity = SubtitleScaling.GetLineScaleFactor(_config.HistoryFadeStepPercent, 2);
        viText.FontSize = fontSize;
        speakerText.FontSize = Math.Max(13.0, fontSize * 0.62);
        enText.FontSize = Math.Max(12.0, fontSize * 0.56);
        previousSlot.FontSize = Math.Max(12.0, fontSize * stepNearScale);
        oldestSlot.FontSize = Math.Max(11.0, fontSize * stepFarScale);
        previousSlot.Opacity = stepNearOpacity;
        oldestSlot.Opacity = stepFarOpacity;
        enText.Visibility = ((!_config.ShowOriginalEnglish || string.IsNullOrWhiteSpace(enText.Text)) ? Visibility.Collapsed : Visibility.Visible);
        // For example, BackgroundOpacity 0.65 gives round(165.75) = 166. strokeScale is the font
        // size relative to 26, clamped to 0.75–1.6, so size 39 gives 1.5 and a main stroke of 4.8.
        byte bgAlpha = (byte)Math.Clamp(Math.Round(_config.BackgroundOpacity * 255.0), 0.0, 255.0);
        double strokeScale = Math.Clamp(fontSize / 26.0, 0.75, 1.6);
        // The speaker colour comes from the current message, or from the newest history line when
        // the current message has no speaker.
        string? speakerForColor = _currentMessage?.Speaker;
        if (speakerForColor == null && _scrollHistory.Count > 0)
        {
            speakerForColor = _scrollHistory[^1].Speaker;
        }
        Brush defaultTextBrush = ((_config.VisualStyle == OverlayVisualStyle.Outlined) ? YellowTextBrush : Brushes.White);
        SpeakerColorMode speakerColorMode = GetEffectiveSpeakerColorMode();
        bool hasSpeaker = !string.IsNullOrWhiteSpace(speakerForColor);
        Brush speakerBrush = ((speakerColorMode == SpeakerColorMode.Monochrome) ? defaultTextBrush : ResolveSpeakerBrush(speakerForColor, _config.VisualStyle, enableSpeakerColors: true));
        subtitleBox.Effect = null;
        subtitleBox.BorderThickness = new Thickness(0.0);
        subtitleBox.BorderBrush = Brushes.Transparent;
        subtitleBox.CornerRadius = new CornerRadius(10.0);
        subtitleBox.Padding = new Thickness(18.0, 8.0, 18.0, 8.0);
        coverBorder.Background = Brushes.Transparent;
        coverBorder.BorderBrush = Brushes.Transparent;
        coverBorder.BorderThickness = new Thickness(0.0);
        coverBorder.CornerRadius = new CornerRadius(8.0);
        coverBorder.Padding = new Thickness(0.0);
        coverBorder.Effect = null;
        coverBorder.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        coverBorder.Margin = new Thickness(0.0);
        historyPanel.Effect = null;
        historyPanel.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        historyPanel.Margin = new Thickness(0.0);
        viText.Fill = ((speakerColorMode == SpeakerColorMode.ByLanguage && hasSpeaker) ? speakerBrush : defaultTextBrush);
        viText.PrefixFill = speakerBrush;
        viText.Stroke = OutlineStrokeBrush;
        viText.StrokeThickness = 3.2 * strokeScale;
        speakerText.Fill = speakerBrush;
        speakerText.StrokeThickness = 2.4 * strokeScale;
        enText.StrokeThickness = 2.0 * strokeScale;
        oldestSlot.Fill = ResolveHistoryDefaultFill(_config.VisualStyle, isOldestSlot: true);
        previousSlot.Fill = ResolveHistoryDefaultFill(_config.VisualStyle, isOldestSlot: false);
        // The fill reset above overwrote each slot's per-entry brushes, so they are re-applied for
        // slots still showing a history line.
        if (previousSlot.Visibility == Visibility.Visible && _scrollHistory.Count >= 2)
        {
            ApplyHistorySlotBrushes(previousSlot, _scrollHistory[^2], _config.VisualStyle, isOldestSlot: false);
        }
        if (oldestSlot.Visibility == Visibility.Visible && _scrollHistory.Count >= 3)
        {
            ApplyHistorySlotBrushes(oldestSlot, _scrollHistory[^3], _config.VisualStyle, isOldestSlot: true);
        }
        oldestSlot.StrokeThickness = 2.1 * strokeScale;
        previousSlot.StrokeThickness = 2.4 * strokeScale;
        // Each style sets its own background, padding and stroke weights. For Shadowed, the border
        // alpha is min(70, bgAlpha/2): 166 gives 70, and 100 gives 50.
        switch (_config.VisualStyle)
        {
            case OverlayVisualStyle.Plain:
                subtitleBox.Background = Brushes.Transparent;
                subtitleBox.Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = Colors.Black,
                    BlurRadius = 8.0,
                    ShadowDepth = 2.0,
                    Opacity = 0.85
                };
                break;
            case OverlayVisualStyle.Outlined:
                subtitleBox.Background = Brushes.Transparent;
                subtitleBox.Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = Colors.Black,
                    BlurRadius = 8.0,
                    ShadowDepth = 2.0,
                    Opacity = 0.85
                };
                break;
            case OverlayVisualStyle.Shadowed:
                subtitleBox.Background = new SolidColorBrush(Color.FromArgb(bgAlpha, 10, 12, 18));
                subtitleBox.BorderBrush = new SolidColorBrush(Color.FromArgb((byte)Math.Min(70, bgAlpha / 2), byte.MaxValue, byte.MaxValue, byte.MaxValue));
                subtitleBox.BorderThickness = new Thickness(1.0);
                subtitleBox.CornerRadius = new CornerRadius(12.0);
                subtitleBox.Padding = new Thickness(20.0, 10.0, 20.0, 10.0);
                viText.StrokeThickness = 1.6 * strokeScale;
                oldestSlot.StrokeThickness = 1.2 * strokeScale;
                previousSlot.StrokeThickness = 1.4 * strokeScale;
                subtitleBox.Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = Colors.Black,
                    BlurRadius = 14.0,
                    ShadowDepth = 2.0,
                    Opacity = 0.65
                };
                break;
            // Glass fades from fully transparent at the top to bgAlpha at the bottom.
            case OverlayVisualStyle.Glass:
                subtitleBox.Background = new LinearGradientBrush(Color.FromArgb(0, 6, 8, 14), Color.FromArgb(bgAlpha, 6, 8, 14), new Point(0.5, 0.0), new Point(0.5, 1.0));
                subtitleBox.CornerRadius = new CornerRadius(6.0);
                subtitleBox.Padding = new Thickness(28.0, 14.0, 28.0, 12.0);
                viText.StrokeThickness = 2.2 * strokeScale;
                oldestSlot.StrokeThickness = 1.7 * strokeScale;
                previousSlot.StrokeThickness = 1.9 * strokeScale;
                subtitleBox.Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = Colors.Black,
                    BlurRadius = 10.0,
                    ShadowDepth = 2.0,
                    Opacity = 0.8
                };
                break;
            case OverlayVisualStyle.Solid:
                subtitleBox.Background = Brushes.Transparent;
                viText.StrokeThickness = 0.0;
                speakerText.StrokeThickness = 0.0;
                enText.StrokeThickness = 0.0;
                oldestSlot.StrokeThickness = 0.0;
                previousSlot.StrokeThickness = 0.0;
                subtitleBox.Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = Colors.Black,
                    BlurRadius = 12.0,
                    ShadowDepth = 3.0,
                    Opacity = 0.95
                };
                break;
            // Rounded keeps its panel at least alpha 210, so it stays readable even with a low
            // BackgroundOpacity.
            case OverlayVisualStyle.Rounded:
                byte framedAlpha = (byte)Math.Max((int)bgAlpha, 210);
                subtitleBox.Background = new SolidColorBrush(Color.FromArgb(framedAlpha, 8, 10, 14));
                subtitleBox.BorderBrush = new SolidColorBrush(Color.FromArgb(55, byte.MaxValue, byte.MaxValue, byte.MaxValue));
                subtitleBox.BorderThickness = new Thickness(1.0);
                subtitleBox.CornerRadius = new CornerRadius(10.0);
                subtitleBox.Padding = new Thickness(22.0, 11.0, 22.0, 11.0);
                viText.StrokeThickness = 1.2 * strokeScale;
                oldestSlot.StrokeThickness = 1.0 * strokeScale;
                previousSlot.StrokeThickness = 1.1 * strokeScale;
                break;
        }

        // In expanded mode the subtitle box itself is bare, and coverBorder becomes the visible
        // panel placed over the source subtitle. The early return skips the drag and auto-align
        // tweaks below.
        if (_config.DisplayMode == OverlayDisplayMode.Expanded && !_dragMode)
        {
            subtitleBox.Background = Brushes.Transparent;
            subtitleBox.BorderBrush = Brushes.Transparent;
            subtitleBox.BorderThickness = new Thickness(0.0);
            subtitleBox.Padding = new Thickness(0.0);
            subtitleBox.Effect = null;
            oldestSlot.StrokeThickness = Math.Max(2.1 * strokeScale, oldestSlot.StrokeThickness);
            previousSlot.StrokeThickness = Math.Max(2.4 * strokeScale, previousSlot.StrokeThickness);
            historyPanel.Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = Colors.Black,
                BlurRadius = 8.0,
                ShadowDepth = 2.0,
                Opacity = 0.88
            };
            coverBorder.Padding = new Thickness(20.0, 9.0, 20.0, 9.0);
            coverBorder.CornerRadius = new CornerRadius(8.0);
            // While a line is live or previewed, the cover hides the source text. With Blur, only
            // a faint tint is drawn because SyncBlurBackdrop supplies the blur; otherwise the
            // solid alpha comes from ComputeVisualParams. After a clear, only thicker text strokes
            // and a shadow remain.
            bool useHistoryLayout = !_subtitleCleared || _samplePreviewActive;
            if (useHistoryLayout)
            {
                CoverVisualParams cover = CoverLayoutCalculator.ComputeVisualParams(_config.BackgroundOpacity);
                if (_config.CoverStyle == SourceCoverStyle.Blur)
                {
                    coverBorder.Background = new SolidColorBrush(Color.FromArgb(14, 8, 10, 14));
                    coverBorder.BorderBrush = new SolidColorBrush(Color.FromArgb(46, byte.MaxValue, byte.MaxValue, byte.MaxValue));
                    coverBorder.BorderThickness = new Thickness(1.0);
                    viText.StrokeThickness = Math.Max(2.0 * strokeScale, viText.StrokeThickness);
                    speakerText.StrokeThickness = Math.Max(1.8 * strokeScale, speakerText.StrokeThickness);
                }
                else
                {
                    coverBorder.Background = new SolidColorBrush(Color.FromArgb(cover.SolidAlpha, 8, 10, 14));
                    coverBorder.BorderBrush = new SolidColorBrush(Color.FromArgb(42, byte.MaxValue, byte.MaxValue, byte.MaxValue));
                    coverBorder.BorderThickness = new Thickness(1.0);
                    coverBorder.Effect = new System.Windows.Media.Effects.DropShadowEffect
                    {
                        Color = Colors.Black,
                        BlurRadius = 12.0,
                        ShadowDepth = 2.0,
                        Opacity = 0.65
                    };
                    viText.StrokeThickness = Math.Max(1.4 * strokeScale, viText.StrokeThickness);
                }
            }
            else
            {
                viText.StrokeThickness = Math.Max(2.8 * strokeScale, viText.StrokeThickness);
                coverBorder.Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = Colors.Black,
                    BlurRadius = 8.0,
                    ShadowDepth = 2.0,
                    Opacity = 0.85
                };
            }
            return;
        }

        // The drag tint is added only if the style left the background as the shared
        // Brushes.Transparent instance. The reference comparison works because every style assigns
        // that same object.
        if (_dragMode)
        {
            if (subtitleBox.Background == Brushes.Transparent)
            {
                subtitleBox.Background = new SolidColorBrush(Color.FromArgb(55, 47, 113, 243));
            }
            subtitleBox.BorderBrush = new SolidColorBrush(Color.FromRgb(47, 113, 243));
            subtitleBox.BorderThickness = new Thickness(2.0);
            subtitleBox.CornerRadius = new CornerRadius(10.0);
        }
        else if (_config.AutoAlignBottom && subtitleBox.Background == Brushes.Transparent)
        {
            // With auto-align, a transparent box loses its bottom padding so the text sits right
            // on the configured bottom margin.
            subtitleBox.Padding = new Thickness(18.0, 6.0, 18.0, 0.0);
        }
    }

    /// <summary>
    /// Maps the normalized ROI onto the viewport. For the default ROI on 1920×1080, the guide lands
    /// at x 230.4, y 820.8 with size 1459.2×205.2. The origin is clamped to leave at least 20 DIP
    /// before the right and bottom edges, and the size never drops below 80×36.
    /// </summary>
    private void RepositionRoiGuide()
    {
        (double vw, double vh) tuple = GetViewportSize();
        double vw = tuple.vw;
        double vh = tuple.vh;
        NormalizedRect roi = _config.Roi;
        double x = Math.Clamp(roi.X * vw, 0.0, Math.Max(0.0, vw - 20.0));
        double y = Math.Clamp(roi.Y * vh, 0.0, Math.Max(0.0, vh - 20.0));
        double width = Math.Max(80.0, roi.Width * vw);
        double height = Math.Max(36.0, roi.Height * vh);
        roiGuideBorder.Width = width;
        roiGuideBorder.Height = height;
        Canvas.SetLeft(roiGuideBorder, x);
        Canvas.SetTop(roiGuideBorder, y);
        // Without a custom label, the text lists the ROI as whole-number percentages.
        roiGuideText.Text = _roiGuideLabel ?? $"SOURCE ROI · {roi.X:P0},{roi.Y:P0},{roi.Width:P0},{roi.Height:P0}";
        // Callers may have just made the guide visible, so a pending temporary hide is enforced
        // again here.
        if (_roiGuideHidden)
        {
            roiGuideBorder.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Uses the newest history entry's box first, then the current message's box, then the
    /// stabilised _sourceBox.
    /// </summary>
    private SubtitleNormBoxDto? ResolveActiveSourceBox()
    {
        if (_scrollHistory.Count > 0 && _scrollHistory[^1].Box != null)
        {
            return _scrollHistory[_scrollHistory.Count - 1].Box;
        }

        return _currentMessage?.Box ?? _sourceBox;
    }

    /// <summary>
    /// In expanded mode the cover may grow to the source box width plus 44 DIP, but not past the
    /// viewport less 20, with a 200 DIP floor. For example, vw 1920, W 0.5 and a text cap of 800
    /// give max(800, 1004) = 1004. A box width of 0.005 or less counts as no box.
    /// </summary>
    private void ApplyMaxWidthConstraints()
    {
        (double vw, double vh) tuple = GetViewportSize();
        double vw = tuple.vw;
        double vh = tuple.vh;
        double maxWidth = SubtitleLayout.ComputeTextBoxWidth(vw, vh, _config.MaxWidthPercent, 20.0);
        historyPanel.MaxWidth = maxWidth;
        if (_config.DisplayMode == OverlayDisplayMode.Expanded && !_dragMode)
        {
            SubtitleNormBoxDto? src = ((!_subtitleCleared || _samplePreviewActive) ? ResolveActiveSourceBox() : null);
            double coverMaxWidth = ((src != null && src.W > 0.005) ? Math.Min(Math.Max(200.0, vw - 20.0), Math.Max(maxWidth, src.W * vw + 44.0)) : maxWidth);
            subtitleBox.MaxWidth = vw;
            coverBorder.MaxWidth = coverMaxWidth;
        }
        else
        {
            subtitleBox.MaxWidth = maxWidth;
            coverBorder.MaxWidth = maxWidth;
        }
    }

    /// <summary>
    /// Skipped during a drag so layout does not fight the mouse. A hidden box only hides the
    /// backdrop.
    /// </summary>
    private void RepositionBox()
    {
        if (_isDragging)
        {
            return;
        }
        if (subtitleBox.Visibility != Visibility.Visible)
        {
            _blurBackdrop?.HideBackdrop();
            return;
        }

        (double vw, double vh) tuple = GetViewportSize();
        double vw = tuple.vw;
        double vh = tuple.vh;
        double maxWidth = SubtitleLayout.ComputeTextBoxWidth(vw, vh, _config.MaxWidthPercent, 20.0);
        // Expanded path: measures the cover and history at their natural sizes, then lets
        // ComputeCoverLayout place them against the ROI and source box.
        if (_config.DisplayMode == OverlayDisplayMode.Expanded && !_dragMode)
        {
            SubtitleNormBoxDto? src = ((!_subtitleCleared || _samplePreviewActive) ? ResolveActiveSourceBox() : null);
            double coverMaxWidth = ((src != null && src.W > 0.005) ? Math.Min(Math.Max(200.0, vw - 20.0), Math.Max(maxWidth, src.W * vw + 44.0)) : maxWidth);
            subtitleBox.Width = double.NaN;
            subtitleBox.MaxWidth = vw;
            subtitleBox.MinHeight = 0.0;
            coverBorder.Width = double.NaN;
            coverBorder.MaxWidth = coverMaxWidth;
            coverBorder.MinHeight = 0.0;
            coverBorder.Measure(new Size(coverMaxWidth, vh * 0.5));
            double coverWidth = coverBorder.DesiredSize.Width;
            double coverHeight = coverBorder.DesiredSize.Height;
            bool includeHistory = historyPanel.Visibility == Visibility.Visible;
            double historyWidth = 0.0;
            double historyHeight = 0.0;
            if (includeHistory)
            {
                historyPanel.MaxWidth = maxWidth;
                historyPanel.Measure(new Size(maxWidth, vh * 0.4));
                historyWidth = historyPanel.DesiredSize.Width;
                historyHeight = historyPanel.DesiredSize.Height;
            }

            ExactCoverLayout layout = CoverLayoutCalculator.ComputeCoverLayout(vw, vh, _config.Roi, src, coverWidth, coverHeight, historyWidth, historyHeight, 8.0);
            coverBorder.Width = layout.CoverRect.Width;
            coverBorder.MaxWidth = layout.CoverRect.Width;
            coverBorder.MinHeight = layout.CoverRect.Height;
            // When history is shown, the box starts at the leftmost of the two rects, and each
            // child is offset by a margin. For example, cover left 300 and history left 400 give
            // origin 300 and a history margin of 100. The box top is the history top, so history
            // sits above the cover.
            if (includeHistory && historyWidth > 1.0 && historyHeight > 1.0)
            {
                double originX = Math.Min(layout.CoverRect.Left, layout.HistoryRect.Left);
                historyPanel.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                historyPanel.Margin = new Thickness(Math.Max(0.0, layout.HistoryRect.Left - originX), 0.0, 0.0, 8.0);
                coverBorder.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                coverBorder.Margin = new Thickness(Math.Max(0.0, layout.CoverRect.Left - originX), 0.0, 0.0, 0.0);
                Canvas.SetLeft(subtitleBox, originX);
                Canvas.SetTop(subtitleBox, layout.HistoryRect.Top);
            }
            else
            {
                historyPanel.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                historyPanel.Margin = new Thickness(0.0);
                coverBorder.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                coverBorder.Margin = new Thickness(0.0);
                Canvas.SetLeft(subtitleBox, layout.CoverRect.Left);
                Canvas.SetTop(subtitleBox, layout.CoverRect.Top);
            }
            // The backdrop follows the final cover rect, and SyncBlurBackdrop decides whether it
            // is needed at all.
            SyncBlurBackdrop(layout.CoverRect);
            return;
        }

        // Compact path: width is capped by ComputeTextBoxWidth, height measured against 65 % of
        // the viewport. DesiredSize of 10 or less falls back to ActualWidth and ActualHeight.
        _blurBackdrop?.HideBackdrop();
        coverBorder.Width = double.NaN;
        coverBorder.MaxWidth = maxWidth;
        coverBorder.MinHeight = 0.0;
        historyPanel.MaxWidth = maxWidth;
        subtitleBox.Width = double.NaN;
        subtitleBox.MaxWidth = maxWidth;
        subtitleBox.MinHeight = 0.0;
        subtitleBox.Measure(new Size(maxWidth, vh * 0.65));
        double measuredWidth = ((subtitleBox.DesiredSize.Width > 10.0) ? subtitleBox.DesiredSize.Width : subtitleBox.ActualWidth);
        double measuredHeight = ((subtitleBox.DesiredSize.Height > 10.0) ? subtitleBox.DesiredSize.Height : subtitleBox.ActualHeight);
        double left;
        double top;
        // Bottom alignment centres the box and places its bottom at the configured margin, clamped
        // to 45 % of the height. For example, vh 1080, margin 60 and height 100 give top 920. Left
        // keeps 8 DIP from each edge.
        if (_config.AutoAlignBottom)
        {
            double bottomMargin = Math.Clamp((double)_config.BottomMarginPx, 0.0, Math.Max(0.0, vh * 0.45));
            left = (vw - measuredWidth) / 2.0;
            top = vh - bottomMargin - measuredHeight;
            left = Math.Clamp(left, 8.0, Math.Max(8.0, vw - measuredWidth - 8.0));
            top = Math.Clamp(top, 0.0, Math.Max(0.0, vh - measuredHeight));
        }
        else
        {
            // Anchor mode centres the box on AnchorX; for example, 0.5 × 1920 − 600 / 2 = 660. Top
            // comes from ComputeTopOffset, and left keeps 12 DIP from each edge.
            double lineHeight = SubtitleLayout.ComputeLineSpacing(_config.FontSize);
            left = _config.AnchorX * vw - measuredWidth / 2.0;
            top = SubtitleLayout.ComputeTopOffset(vh, _config.AnchorY, lineHeight, measuredHeight, 12.0);
            left = Math.Clamp(left, 12.0, Math.Max(12.0, vw - measuredWidth - 12.0));
        }
        Canvas.SetLeft(subtitleBox, left);
        Canvas.SetTop(subtitleBox, top);
    }

    /// <summary>
    /// The backdrop is shown only for expanded mode with Blur cover style, outside drag mode, with
    /// a visible box that is live or previewed. The presentation-source check matters because
    /// PointToScreen throws when the visual is not connected to one.
    /// </summary>
    private void SyncBlurBackdrop(CoverRectD coverRect)
    {
        if (_config.DisplayMode != OverlayDisplayMode.Expanded ||
            _config.CoverStyle != SourceCoverStyle.Blur ||
            _dragMode ||
            subtitleBox.Visibility != Visibility.Visible ||
            (_subtitleCleared && !_samplePreviewActive) || PresentationSource.FromVisual(rootCanvas) == null)
        {
            _blurBackdrop?.HideBackdrop();
            return;
        }

        // The cover's canvas corners are converted to screen pixels, with a minimum size of 16×14.
        // The overlay handle is passed so the backdrop can sit directly behind this window.
        Point topLeftScreen = rootCanvas.PointToScreen(new Point(coverRect.Left, coverRect.Top));
        Point bottomRightScreen = rootCanvas.PointToScreen(new Point(coverRect.Right, coverRect.Bottom));
        int pixelX = (int)Math.Round(topLeftScreen.X);
        int pixelY = (int)Math.Round(topLeftScreen.Y);
        int pixelWidth = Math.Max(16, (int)Math.Round(bottomRightScreen.X - topLeftScreen.X));
        int pixelHeight = Math.Max(14, (int)Math.Round(bottomRightScreen.Y - topLeftScreen.Y));
        CoverVisualParams cover = CoverLayoutCalculator.ComputeVisualParams(_config.BackgroundOpacity);
        double dpiScaleX = VisualTreeHelper.GetDpi(this).DpiScaleX;
        IntPtr overlayHwnd = new WindowInteropHelper(this).Handle;
        _blurBackdrop ??= new SubtitleBlurBackdropWindow();
        _blurBackdrop.ShowAtPhysicalBounds(new PixelRect(pixelX, pixelY, pixelWidth, pixelHeight), cover.BlurTintAlpha, cover.UseStrongAcrylic, overlayHwnd, dpiScaleX);
    }

    /// <summary>
    /// Only compact mode repositions on resize. Expanded layout is driven by the explicit
    /// RepositionBox calls after each render.
    /// </summary>
    private void SubtitleBox_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (!_isDragging && _config.DisplayMode == OverlayDisplayMode.Compact)
        {
            RepositionBox();
        }
    }

    /// <summary>
    /// Records where the drag began, in screen pixels and canvas DIPs. A NaN position, from a box
    /// never positioned, counts as 0. Capturing the mouse keeps move events arriving when the
    /// pointer leaves the box.
    /// </summary>
    private void SubtitleBox_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (_dragMode)
        {
            _isDragging = true;
            _dragStartScreen = PointToScreen(e.GetPosition(this));
            _dragStartLeft = Canvas.GetLeft(subtitleBox);
            _dragStartTop = Canvas.GetTop(subtitleBox);
            if (double.IsNaN(_dragStartLeft))
            {
                _dragStartLeft = 0.0;
            }

            if (double.IsNaN(_dragStartTop))
            {
                _dragStartTop = 0.0;
            }

            subtitleBox.CaptureMouse();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Screen deltas are in physical pixels and are divided by the DPI scale to get DIPs; for
    /// example, 150 px at 1.5 is 100 DIP. Holding Shift keeps only the larger axis. The box stays
    /// at least 8 DIP inside the viewport.
    /// </summary>
    private void SubtitleBox_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (!_isDragging || !_dragMode)
        {
            return;
        }

        Point screenPos = PointToScreen(e.GetPosition(this));
        double dpiScaleX = VisualTreeHelper.GetDpi(this).DpiScaleX;
        double dpiScaleY = VisualTreeHelper.GetDpi(this).DpiScaleY;
        double dx = (screenPos.X - _dragStartScreen.X) / dpiScaleX;
        double dy = (screenPos.Y - _dragStartScreen.Y) / dpiScaleY;
        if ((System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Shift) != 0)
        {
            if (Math.Abs(dx) >= Math.Abs(dy))
            {
                dy = 0.0;
                dragHintText.Text = "↔ 水平移动";
            }
            else
            {
                dx = 0.0;
                dragHintText.Text = "↕ 垂直移动";
            }
        }
        else
        {
            dragHintText.Text = "DRAG · hold Shift for single axis";
        }

        (double vw, double vh) tuple = GetViewportSize();
        double vw = tuple.vw;
        double vh = tuple.vh;
        double newLeft = Math.Clamp(_dragStartLeft + dx, 8.0, Math.Max(8.0, vw - subtitleBox.ActualWidth - 8.0));
        double newTop = Math.Clamp(_dragStartTop + dy, 8.0, Math.Max(8.0, vh - subtitleBox.ActualHeight - 8.0));
        Canvas.SetLeft(subtitleBox, newLeft);
        Canvas.SetTop(subtitleBox, newTop);
        e.Handled = true;
    }

    /// <summary>
    /// Turns the final position into anchors. X is the box centre over the viewport width, clamped
    /// to 0.05–0.95; for example, left 660 and width 600 on 1920 give 0.5. Y comes from
    /// ComputeVerticalPosition. The local config is updated so later relayouts keep the new spot
    /// before the owner reconfigures.
    /// </summary>
    private void SubtitleBox_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (!_isDragging)
        {
            return;
        }

        _isDragging = false;
        subtitleBox.ReleaseMouseCapture();
        dragHintText.Text = "DRAG · hold Shift for single axis";
        (double vw, double vh) tuple = GetViewportSize();
        double vw = tuple.vw;
        double vh = tuple.vh;
        double left = Canvas.GetLeft(subtitleBox);
        double top = Canvas.GetTop(subtitleBox);
        double lineHeight = SubtitleLayout.ComputeLineSpacing(_config.FontSize);
        double newAnchorX = Math.Clamp((left + subtitleBox.ActualWidth / 2.0) / vw, 0.05, 0.95);
        double newAnchorY = SubtitleLayout.ComputeVerticalPosition(vh, top, lineHeight, subtitleBox.ActualHeight);
        _config = _config with
        {
            AnchorX = newAnchorX,
            AnchorY = newAnchorY
        };
        OnAnchorMoved?.Invoke(newAnchorX, newAnchorY);
        e.Handled = true;
    }

    private void DoneDragBtn_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        OnDragModeExitRequested?.Invoke();
    }

    /// <summary>
    /// Escape or Return only asks to leave drag mode; the owner must call SetDragMode(false).
    /// </summary>
    private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (_dragMode && (e.Key == System.Windows.Input.Key.Escape || e.Key == System.Windows.Input.Key.Return))
        {
            e.Handled = true;
            OnDragModeExitRequested?.Invoke();
        }
    }

    /// <summary>
    /// Eight entries. The order matters because ResolveSpeakerBrush maps each speaker to an index
    /// by hash modulo 8, and reordering changes every speaker's colour.
    /// </summary>
    private static SolidColorBrush[] BuildSpeakerPalette()
    {
        return new SolidColorBrush[8]
        {
            FreezeBrush(Color.FromRgb(251, 191, 36)),
            FreezeBrush(Color.FromRgb(96, 165, 250)),
            FreezeBrush(Color.FromRgb(244, 114, 182)),
            FreezeBrush(Color.FromRgb(52, 211, 153)),
            FreezeBrush(Color.FromRgb(167, 139, 250)),
            FreezeBrush(Color.FromRgb(251, 146, 60)),
            FreezeBrush(Color.FromRgb(34, 211, 238)),
            FreezeBrush(Color.FromRgb(163, 230, 53))
        };
    }

    /// <summary>
    /// Companion palette for the Outlined style. It also has eight entries, so the same speaker
    /// keeps the same index in both palettes.
    /// </summary>
    private static SolidColorBrush[] BuildYellowSafeSpeakerPalette()
    {
        return new SolidColorBrush[8]
        {
            FreezeBrush(Color.FromRgb(96, 165, 250)),
            FreezeBrush(Color.FromRgb(34, 211, 238)),
            FreezeBrush(Color.FromRgb(244, 114, 182)),
            FreezeBrush(Color.FromRgb(52, 211, 153)),
            FreezeBrush(Color.FromRgb(255, 255, 255)),
            FreezeBrush(Color.FromRgb(56, 189, 248)),
            FreezeBrush(Color.FromRgb(251, 113, 133)),
            FreezeBrush(Color.FromRgb(45, 212, 191))
        };
    }

    /// <summary>
    /// Frozen brushes are immutable and can be shared across windows and threads without copying.
    /// </summary>
    private static SolidColorBrush FreezeBrush(Color color)
    {
        SolidColorBrush solidColorBrush = new SolidColorBrush(color);
        solidColorBrush.Freeze();
        return solidColorBrush;
    }

    /// <summary>
    /// Speaker colour is stable across sessions. The key is trimmed, loses trailing ASCII colons
    /// and is lower-cased, so "Alex:" and "alex" match. It is hashed with 32-bit FNV-1a, relying on
    /// uint multiplication wrapping, and reduced modulo the palette length. Disabled colours, a
    /// blank speaker, or an empty key give white for Outlined and DefaultSpeakerBrush otherwise.
    /// </summary>
    public static Brush ResolveSpeakerBrush(string? speaker, OverlayVisualStyle style, bool enableSpeakerColors = true)
    {
        if (!enableSpeakerColors)
        {
            return style == OverlayVisualStyle.Outlined ? Brushes.White : DefaultSpeakerBrush;
        }

        SolidColorBrush[] palette = ((style == OverlayVisualStyle.Outlined) ? YellowSafeSpeakerPalette : SpeakerPalette);
        if (string.IsNullOrWhiteSpace(speaker))
        {
            return (style == OverlayVisualStyle.Outlined) ? Brushes.White : DefaultSpeakerBrush;
        }

        string key = speaker.Trim().TrimEnd(':').Trim().ToLowerInvariant();
        if (key.Length == 0)
        {
            return (style == OverlayVisualStyle.Outlined) ? Brushes.White : DefaultSpeakerBrush;
        }

        uint hash = 2166136261u;
        foreach (char c in key)
        {
            hash ^= c;
            hash *= 16777619u;
        }

        int index = (int)(hash % (uint)palette.Length);
        return palette[index];
    }
}
