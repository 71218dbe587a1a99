/*
 * Shows translated text surfaces as a click-through WPF overlay laid over a host region, from
 * snapshots that callers on any thread push in. Each public entry point either runs on the UI
 * thread or re-posts itself to the dispatcher, skipping work once dispatcher shutdown has begun.
 * Placement comes from a host rectangle in physical pixels, converted to device-independent units
 * with the current DPI, or else from the primary screen. TranslationOverlay holds the drawing and
 * fade state, and _latestUpdate keeps the last snapshot so a DPI change can redraw it and a
 * deferred show can tell whether a hide happened since.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using App.Composition;
using ScreenTranslation;

namespace PS5Translator.Windows.Views;

public partial class ScreenArOverlayWindow : Window
{
    /// <summary>
    /// Hosts one DrawingVisual as its only visual child, so surfaces are drawn straight into a
    /// DrawingContext; with hit testing off it takes no mouse input.
    /// </summary>
    private sealed class DrawingVisualHost : FrameworkElement
    {
        private readonly DrawingVisual _drawingVisual = new();

        public DrawingVisualHost()
        {
            IsHitTestVisible = false;
            AddVisualChild(_drawingVisual);
        }

        protected override int VisualChildrenCount => 1;
        protected override Visual GetVisualChild(int index) => _drawingVisual;
        public DrawingContext RenderOpen() => _drawingVisual.RenderOpen();
    }

    private readonly DrawingVisualHost _bubbleCanvas = new();
    private readonly Image _fullFrameImage = new() { IsHitTestVisible = false, Stretch = System.Windows.Media.Stretch.Fill };
    private readonly TranslateTransform _frameTransform = new();
    private readonly TranslationOverlay _overlayState = new();
    /// <summary>
    /// Holds only rectangles of at least 200x120 physical pixels; null means the window falls back
    /// to the primary screen.
    /// </summary>
    private PS5Translator.Core.Abstractions.PixelRect? _hostBounds;
    /// <summary>
    /// Cleared by both hide paths, which is how the deferred Present callback learns it must not
    /// reshow the window.
    /// </summary>
    private ScreenSnapshot? _latestUpdate;
    private bool _excludeFromCapture = true;

    public ScreenArOverlayWindow()
    {
        InitializeComponent();
        Left = 0;
        Top = 0;
        Width = SystemParameters.PrimaryScreenWidth;
        Height = SystemParameters.PrimaryScreenHeight;

        _fullFrameImage.RenderTransform = _frameTransform;
        OverlayCanvas.Children.Add(_bubbleCanvas);
        OverlayCanvas.Children.Add(_fullFrameImage);
        // The native window calls run here because the window handle exists from this event on.
        SourceInitialized += (_, _) =>
        {
            WindowEffects.SetExcludeFromCapture(this, true);
            WindowEffects.EnableNativeNonActivating(this);
            WindowEffects.SetExcludeFromCapture(this, _excludeFromCapture);
            if (_hostBounds is { Width: >= 200, Height: >= 120 } initialBounds)
                WindowEffects.ApplyPhysicalBounds(this, initialBounds, true, false);
        };
        // Resetting the overlay state before redrawing makes the last snapshot repaint at the new
        // DIP size, with no fade.
        DpiChanged += (_, _) =>
        {
            ApplyHostBoundsCore();
            if (_latestUpdate is not null && IsVisible)
            {
                _overlayState.Reset();
                RenderUpdateCore(_latestUpdate, animateFadeIn: false);
            }
        };
    }

    public void SetExcludeFromCapture(bool exclude)
    {
        // Repeated calls with the same value do nothing.
        if (_excludeFromCapture == exclude) return;
        _excludeFromCapture = exclude;
        if (Dispatcher.CheckAccess())
            WindowEffects.SetExcludeFromCapture(this, exclude);
        else if (!Dispatcher.HasShutdownStarted)
            Dispatcher.BeginInvoke(() => WindowEffects.SetExcludeFromCapture(this, exclude));
    }

    public void SetHostPhysicalBounds(PS5Translator.Core.Abstractions.PixelRect? physicalBounds)
    {
        if (!Dispatcher.CheckAccess())
        {
            if (!Dispatcher.HasShutdownStarted) Dispatcher.BeginInvoke(() => SetHostPhysicalBounds(physicalBounds));
            return;
        }
        // Rectangles under 200x120 are treated as no host, so the window covers the primary
        // screen.
        PS5Translator.Core.Abstractions.PixelRect? normalized = physicalBounds is { Width: >= 200, Height: >= 120 } bounds
            ? bounds
            : null;
        // Unchanged bounds are skipped only while visible; a hidden window always has them
        // reapplied.
        if (Nullable.Equals(_hostBounds, normalized) && IsVisible) return;
        _hostBounds = normalized;
        _overlayState.Reset();
        if (Dispatcher.CheckAccess()) ApplyHostBoundsCore();
        else if (!Dispatcher.HasShutdownStarted) Dispatcher.BeginInvoke(ApplyHostBoundsCore);
    }

    public void RenderUpdate(ScreenSnapshot update)
    {
        if (Dispatcher.HasShutdownStarted) return;
        if (Dispatcher.CheckAccess()) RenderUpdateOnUiThread(update);
        else Dispatcher.BeginInvoke(() => RenderUpdateOnUiThread(update));
    }

    /// <summary>
    /// A fade-in is used when the window is hidden or fading out, so an update arriving mid-fade
    /// brings the overlay back.
    /// </summary>
    private void RenderUpdateOnUiThread(ScreenSnapshot update)
    {
        var shouldAnimateFadeIn = !IsVisible || _overlayState.IsFadingOut;
        _latestUpdate = update;
        ApplyHostBoundsCore();
        // Starting a hidden window at opacity 0 makes the later fade begin from fully transparent.
        if (!IsVisible) _overlayState.SetOpacity(RootGrid, 0d);
        RenderUpdateCore(update, shouldAnimateFadeIn);
    }

    public void FadeOutAndHide()
    {
        if (Dispatcher.HasShutdownStarted) return;
        // Send priority lets the hide run ahead of render updates queued at the default priority.
        if (Dispatcher.CheckAccess()) FadeOutAndHideOnUiThread();
        else Dispatcher.BeginInvoke(DispatcherPriority.Send, FadeOutAndHideOnUiThread);
    }

    private void FadeOutAndHideOnUiThread()
    {
        if (!IsVisible) { HideImmediateOnUiThread(); return; }
        // Cleared before the fade starts, so a Present callback firing during the fade won't show
        // the window again.
        _latestUpdate = null;
        _overlayState.FadeOutThen(RootGrid, HideImmediateOnUiThread);
    }

    public void HideImmediate()
    {
        if (Dispatcher.HasShutdownStarted) return;
        if (Dispatcher.CheckAccess()) HideImmediateOnUiThread();
        else Dispatcher.BeginInvoke(DispatcherPriority.Send, HideImmediateOnUiThread);
    }

    private void HideImmediateOnUiThread()
    {
        _latestUpdate = null;
        _overlayState.Reset(_fullFrameImage);
        _overlayState.SetOpacity(RootGrid, 0d);
        // Opening and closing an empty context replaces the bubble drawing with nothing.
        using (_bubbleCanvas.RenderOpen())
        {
        }
        if (IsVisible) Hide();
    }

    private void ApplyHostBoundsCore()
    {
        // The native placement is tried only while visible; on success WPF's own
        // Left/Top/Width/Height are set to match. Example: X 300 and Width 1920 at DpiScaleX 1.5
        // give Left 200 and Width 1280. Math.Max keeps the divisor at 0.5 or more.
        if (_hostBounds is { Width: >= 200, Height: >= 120 } bounds && IsVisible && WindowEffects.ApplyPhysicalBounds(this, bounds, true, false))
        {
            var currentDpi = VisualTreeHelper.GetDpi(this);
            Left = bounds.X / Math.Max(0.5, currentDpi.DpiScaleX);
            Top = bounds.Y / Math.Max(0.5, currentDpi.DpiScaleY);
            Width = bounds.Width / Math.Max(0.5, currentDpi.DpiScaleX);
            Height = bounds.Height / Math.Max(0.5, currentDpi.DpiScaleY);
            return;
        }

        // Used when hidden or when the native placement fails, so only WPF coordinates are set.
        var dpi = VisualTreeHelper.GetDpi(this);
        if (_hostBounds is { Width: >= 200, Height: >= 120 } b)
        {
            Left = b.X / Math.Max(0.5, dpi.DpiScaleX);
            Top = b.Y / Math.Max(0.5, dpi.DpiScaleY);
            Width = b.Width / Math.Max(0.5, dpi.DpiScaleX);
            Height = b.Height / Math.Max(0.5, dpi.DpiScaleY);
            return;
        }

        Left = 0;
        Top = 0;
        Width = SystemParameters.PrimaryScreenWidth;
        Height = SystemParameters.PrimaryScreenHeight;
    }

    private void RenderUpdateCore(ScreenSnapshot update, bool animateFadeIn)
    {
        // An empty snapshot hides at once instead of drawing nothing.
        if (update.Surfaces.Count == 0) { HideImmediate(); return; }

        var dpi = VisualTreeHelper.GetDpi(this);
        var pixelsPerDip = dpi.PixelsPerDip;
        // Without a host, ActualWidth is used after layout, then an explicit Width, then the
        // screen width; the >10 checks skip zero or unset sizes before layout.
        var viewWidth = _hostBounds is { Width: >= 200, Height: >= 120 } hostBounds
            ? hostBounds.Width / Math.Max(0.5, dpi.DpiScaleX)
            : (ActualWidth > 10 ? ActualWidth : !double.IsNaN(Width) && Width > 10 ? Width : SystemParameters.PrimaryScreenWidth);
        var viewHeight = _hostBounds is { Width: >= 200, Height: >= 120 } hostBounds2
            ? hostBounds2.Height / Math.Max(0.5, dpi.DpiScaleY)
            : (ActualHeight > 10 ? ActualHeight : !double.IsNaN(Height) && Height > 10 ? Height : SystemParameters.PrimaryScreenHeight);

        // The bubble layer is repainted only when this returns true.
        if (_overlayState.TryUpdateSurfacesHash(update.Surfaces, viewWidth, viewHeight, pixelsPerDip))
        {
            using var ctx = _bubbleCanvas.RenderOpen();
            _overlayState.DrawSurfaces(ctx, update.Surfaces, viewWidth, viewHeight, pixelsPerDip);
        }

        // The window is shown now if Present returns false, a translated surface exists, or it is
        // already visible; otherwise the callback shows it whenever Present invokes it, provided
        // no hide has cleared _latestUpdate.
        if (!_overlayState.Present(update.Surfaces, _fullFrameImage, _frameTransform, viewWidth, viewHeight, pixelsPerDip, Dispatcher, () =>
            {
                if (_latestUpdate is not null)
                    ShowAndFadeOverlay(animateFadeIn);
            })
            || TranslationOverlay.HasTranslatedSurface(update.Surfaces)
            || IsVisible)
        {
            ShowAndFadeOverlay(animateFadeIn);
        }
    }

    private void ShowAndFadeOverlay(bool animateFadeIn)
    {
        // Show comes before placement because the native path in ApplyHostBoundsCore requires
        // IsVisible.
        if (!IsVisible)
        {
            Show();
            ApplyHostBoundsCore();
        }

        // Reapplied after every show, alongside the opacity animation.
        WindowEffects.EnableNativeNonActivating(this);
        _overlayState.AnimateOpacity(RootGrid, animateFadeIn);
    }
}
