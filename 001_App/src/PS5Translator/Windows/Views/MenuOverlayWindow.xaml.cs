/*
 * Shows translated text boxes in a click-through overlay window above a host area. Host bounds
 * arrive either in device-independent units or in physical pixels. Each setter clears the other
 * field, so at most one source is active, and queues ApplyHostBoundsCore on the dispatcher.
 * RenderBoxes runs on the UI thread: it re-applies bounds, rebuilds the canvas from normalized
 * coordinates, and shows the window only when there is at least one box. ClearAndHide empties the
 * canvas and hides the window.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PS5Translator.Core.Pipeline;
using PS5Translator.Core.Abstractions;
using System.Windows.Interop;
using System.Windows.Automation;
using System.Runtime.InteropServices;
using App.Composition;

namespace PS5Translator.Windows.Views;

public partial class MenuOverlayWindow : Window
{
    private Rect? _hostBounds;
    private PixelRect? _hostPhysicalBounds;

    public MenuOverlayWindow()
    {
        InitializeComponent();
        Left = 0;
        Top = 0;
        Width = SystemParameters.PrimaryScreenWidth;
        Height = SystemParameters.PrimaryScreenHeight;

        // Click-through and physical placement need the native window handle, which exists only
        // once SourceInitialized fires, so physical bounds set before that point are applied here.
        SourceInitialized += (_, _) =>
        {
            WindowEffects.SetClickThrough(this, true);
            if (_hostPhysicalBounds is { Width: >= 200, Height: >= 120 } physicalBounds)
            {
                WindowEffects.ApplyPhysicalBounds(this, physicalBounds, topmost: true, activate: false);
            }
        };
    }

    public void SetHostBounds(Rect? hostBounds)
    {
        _hostPhysicalBounds = null;
        // Bounds smaller than 200 by 120 are dropped, which makes ApplyHostBoundsCore fall back to
        // the primary screen.
        _hostBounds = hostBounds is { Width: >= 200, Height: >= 120 } ? hostBounds : null;

        // BeginInvoke queues the update on the UI thread and returns without waiting for it.
        Dispatcher.BeginInvoke(new Action(ApplyHostBoundsCore));
    }

    public void SetHostPhysicalBounds(PixelRect? physicalBounds)
    {
        _hostBounds = null;
        _hostPhysicalBounds = physicalBounds is { Width: >= 200, Height: >= 120 } ? physicalBounds : null;
        Dispatcher.BeginInvoke(new Action(ApplyHostBoundsCore));
    }

    private void ApplyHostBoundsCore()
    {
        // Physical bounds take priority. If native placement fails, they are converted to
        // device-independent units by dividing by the DPI scale, so X = 1920 at a 1.5 scale gives
        // Left = 1280.
        if (_hostPhysicalBounds is { Width: >= 200, Height: >= 120 } physicalBounds)
        {
            if (!WindowEffects.ApplyPhysicalBounds(this, physicalBounds, topmost: true, activate: false))
            {
                var dpi = VisualTreeHelper.GetDpi(this);
                var dpiX = dpi.DpiScaleX;
                var dpiY = dpi.DpiScaleY;
                Left = physicalBounds.X / dpiX;
                Top = physicalBounds.Y / dpiY;
                Width = physicalBounds.Width / dpiX;
                Height = physicalBounds.Height / dpiY;
            }

            // Returning here keeps the device-independent path below from overwriting the physical
            // placement.
            return;
        }

        // With no host bounds the window covers the primary screen. The 0.5 tolerance skips
        // reassigning position and size for sub-pixel differences.
        var b = _hostBounds ?? new Rect(0, 0, SystemParameters.PrimaryScreenWidth, SystemParameters.PrimaryScreenHeight);
        if (Math.Abs(Left - b.Left) > 0.5 ||
            Math.Abs(Top - b.Top) > 0.5 ||
            Math.Abs(Width - b.Width) > 0.5 ||
            Math.Abs(Height - b.Height) > 0.5)
        {
            Left = b.Left;
            Top = b.Top;
            Width = b.Width;
            Height = b.Height;
        }
    }

    public void RenderBoxes(IReadOnlyList<MenuOverlayBox> boxes)
    {
        // Invoke blocks the caller until the canvas has been rebuilt on the UI thread.
        Dispatcher.Invoke(() =>
        {
            ApplyHostBoundsCore();
            OverlayCanvas.Children.Clear();

            // Map normalized 0..1 coords to actual overlay pixel space.
            var w = ActualWidth  > 10 ? ActualWidth  :
                    (!double.IsNaN(Width)  && Width  > 10 ? Width  : SystemParameters.PrimaryScreenWidth);
            // Each dimension falls back from the laid-out size to the assigned size and then to
            // the primary screen, skipping NaN values and values of 10 or less.
            var h = ActualHeight > 10 ? ActualHeight :
                    (!double.IsNaN(Height) && Height > 10 ? Height : SystemParameters.PrimaryScreenHeight);

            foreach (var box in boxes)
            {
                var bgColor = Color.FromArgb(
                    box.BackgroundColor.A, box.BackgroundColor.R,
                    box.BackgroundColor.G, box.BackgroundColor.B);
                var fgColor = Color.FromArgb(
                    box.ForegroundColor.A, box.ForegroundColor.R,
                    box.ForegroundColor.G, box.ForegroundColor.B);

                // A normalized X of 0.25 on a 1920-wide overlay gives pixelX = 480.
                var pixelX = box.NormalizedBounds.X * w;
                var pixelY = box.NormalizedBounds.Y * h;
                // Width: at least 48 px
                var pixelW = Math.Max(48.0, box.NormalizedBounds.Width  * w + 8);
                // A normalized height of 0.02 on 1080 gives 21.6 + 4 = 25.6, above the 22 minimum.
                var pixelH = Math.Max(22.0, box.NormalizedBounds.Height * h +  4);

                var panel = new Border
                {
                    Width           = pixelW,
                    MinHeight       = pixelH,
                    Background      = new SolidColorBrush(bgColor),
                    CornerRadius    = new CornerRadius(4),
                    Padding         = new Thickness(5, 2, 5, 2)
                };

                // Font size is 52% of the box height, clamped to 12–22, so a 25.6 px box gets
                // about 13.3.
                var text = new System.Windows.Controls.TextBlock
                {
                    Text              = box.TranslatedVi,
                    Foreground        = new SolidColorBrush(fgColor),
                    FontFamily        = new FontFamily("Segoe UI"),
                    FontWeight        = FontWeights.SemiBold,
                    FontSize          = Math.Clamp(pixelH * 0.52, 12, 22),
                    TextWrapping      = TextWrapping.Wrap,
                    VerticalAlignment = VerticalAlignment.Center
                };

                panel.Child = text;
                // The panel moves 4 left and 2 up to centre the added width and height over the
                // source text, without going past the canvas edge.
                Canvas.SetLeft(panel, Math.Max(0, pixelX - 4));
                Canvas.SetTop(panel, Math.Max(0, pixelY - 2));
                OverlayCanvas.Children.Add(panel);
            }

            if (boxes.Count > 0)
            {
                // Bounds and click-through are re-applied after every Show, so the shown overlay
                // still lets input reach the host.
                Show();
                ApplyHostBoundsCore();
                WindowEffects.SetClickThrough(this, true);
            }
            else
            {
                // An empty list hides the window instead of leaving an empty overlay on screen.
                Hide();
            }
        });
    }

    public void ClearAndHide()
    {
        Dispatcher.Invoke(() =>
        {
            OverlayCanvas.Children.Clear();
            Hide();
        });
    }
}
