/*
 * Shows a modal WPF overlay where the user drags a rectangle to pick a region, either over a
 * captured image drawn letterboxed in the window or over a mostly transparent full-window layer.
 * The constructor places and sizes the window, chooses one of three chrome modes and wires the
 * layout, key and mouse handlers. LayoutBackdropAndCurrentRoi computes _imageRect, the area every
 * drag is confined to, and then redraws any existing region through RenderCurrentRoi. The three
 * mouse handlers share _dragStart and _isDragging. On release, a drag of at least 16x12 DIPs is
 * stored both as screen pixels and as fractions of _imageRect, and the dialog closes with true.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using App.Composition;
using PS5Translator.Core.Abstractions;

namespace PS5Translator.Windows.Views;

public partial class RoiSelectorWindow : Window
{
    /// <summary>
    /// Existing region as fractions of _imageRect. It is only drawn for reference and never
    /// changes.
    /// </summary>
    private readonly NormalizedRect? _currentRoi;
    private readonly System.Windows.Media.Imaging.BitmapSource? _backgroundImage;
    /// <summary>
    /// Physical-pixel bounds of the window. Null unless the caller passed bounds of at least
    /// 120x80.
    /// </summary>
    private readonly PixelRect? _targetBounds;

    /// <summary>
    /// DIP area on OverlayCanvas that holds the image, or the whole window when there is no image.
    /// It starts empty so RenderCurrentRoi hides the reference region until the first layout.
    /// </summary>
    private System.Windows.Rect _imageRect = new(0, 0, 0, 0);
    private System.Windows.Point _dragStart;
    private bool _isDragging;

    /// <summary>
    /// Both Selected properties are set only by a successful drag. ResetToDefaultRequested is set
    /// only by the reset button. Callers read them after the dialog returns.
    /// </summary>
    public PixelRect? SelectedPixelRect { get; private set; }
    public NormalizedRect? SelectedNormalizedRect { get; private set; }
    public bool ResetToDefaultRequested { get; private set; }

    public RoiSelectorWindow(
        string instruction = "Kéo chuột để khoanh vùng chữ (Nhấn ESC để hủy)",
        NormalizedRect? currentRoi = null,
        System.Windows.Media.Imaging.BitmapSource? backgroundImage = null,
        bool allowResetDefault = false,
        PixelRect? targetPhysicalBounds = null,
        System.Windows.Rect? initialBoundsDips = null,
        bool showInlineChrome = false)
    {
        InitializeComponent();
        InstructionText.Text = instruction;
        _currentRoi = currentRoi;
        _backgroundImage = backgroundImage;
        _targetBounds = targetPhysicalBounds is { Width: >= 120, Height: >= 80 }
            ? targetPhysicalBounds.Value
            : null;

        // Placement priority is explicit DIP bounds, then the target bounds' numbers used as DIPs,
        // then the primary screen. Each source must be at least 120x80.
        if (initialBoundsDips is { Width: >= 120, Height: >= 80 } bounds)
        {
            Left = bounds.Left;
            Top = bounds.Top;
            Width = bounds.Width;
            Height = bounds.Height;
        }
        else if (_targetBounds is { } requested)
        {
            Left = requested.X;
            Top = requested.Y;
            Width = requested.Width;
            Height = requested.Height;
        }
        else
        {
            Left = 0;
            Top = 0;
            Width = SystemParameters.PrimaryScreenWidth;
            Height = SystemParameters.PrimaryScreenHeight;
        }

        // The target bounds go to WindowEffects.ApplyPhysicalBounds once the native window exists
        // and again on Loaded.
        SourceInitialized += (_, _) =>
        {
            if (_targetBounds is { } target)
                WindowEffects.ApplyPhysicalBounds(this, target, true, true);
        };
        // _imageRect depends on the actual window size, so any size or DPI change must recompute
        // it and move the overlays.
        SizeChanged += (_, _) => LayoutBackdropAndCurrentRoi();
        DpiChanged += (_, _) => LayoutBackdropAndCurrentRoi();

        // With an image, a nearly opaque dark backdrop surrounds the letterboxed picture.
        if (_backgroundImage is not null)
        {
            Background = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromArgb(
                    245,
                    9,
                    12,
                    18));
            BackdropImage.Source = _backgroundImage;
            BackdropImage.Visibility = Visibility.Visible;
            ImageFrame.Visibility = Visibility.Visible;
            CancelButton.Visibility = Visibility.Visible;
            if (_targetBounds is not null)
                TargetBoundsBorder.Visibility = Visibility.Visible;
        }
        else if (showInlineChrome)
        {
            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(46, 0, 0, 0));
            CancelButton.Visibility = Visibility.Visible;
            InstructionBorder.IsHitTestVisible = true;
            if (_targetBounds is not null)
                TargetBoundsBorder.Visibility = Visibility.Visible;
        }
        else
        {
            // With no chrome, the instruction banner ignores hit testing, so a drag can start on
            // top of it.
            InstructionBorder.IsHitTestVisible = false;
        }

        if (allowResetDefault)
        {
            ResetDefaultButton.Visibility = Visibility.Visible;
            // The reset button sits in the instruction banner, so the banner must accept clicks
            // again.
            InstructionBorder.IsHitTestVisible = true;
        }

        // This first pass runs before rendering, when ActualWidth is still 0, so it falls back to
        // Width and Height.
        LayoutBackdropAndCurrentRoi();

        Loaded += (_, _) =>
        {
            if (_targetBounds is { } target)
                WindowEffects.ApplyPhysicalBounds(this, target, true, true);
            LayoutBackdropAndCurrentRoi();
        };
        KeyDown += (_, e) =>
        {
            // Escape cancels without setting any result property.
            if (e.Key == Key.Escape)
            {
                DialogResult = false;
                Close();
            }
        };

        MouseLeftButtonDown += OnMouseDown;
        MouseMove += OnMouseMove;
        MouseLeftButtonUp += OnMouseUp;
    }

    private void LayoutBackdropAndCurrentRoi()
    {
        var width = ActualWidth > 0 ? ActualWidth : Width;
        var height = ActualHeight > 0 ? ActualHeight : Height;
        // Returning early keeps the previous _imageRect when no size is known yet.
        if (width <= 0 || height <= 0) return;

        if (_backgroundImage is not null && _backgroundImage.PixelWidth > 0 && _backgroundImage.PixelHeight > 0)
        {
            var sourceAspect = (double)_backgroundImage.PixelWidth / _backgroundImage.PixelHeight;
            double imageWidth;
            double imageHeight;
            // Fits the image inside the window while keeping its aspect ratio. For example, a
            // 1920x1080 window (ratio 1.78) and a 1000x1000 image (ratio 1) give a height of 1080
            // and a width of 1080. The image is then centred at left (1920-1080)/2 = 420 and top
            // 0.
            if (width / height >= sourceAspect)
            {
                imageHeight = height;
                imageWidth = imageHeight * sourceAspect;
            }
            else
            {
                imageWidth = width;
                imageHeight = imageWidth / sourceAspect;
            }

            var left = Math.Round((width - imageWidth) / 2d);
            var top = Math.Round((height - imageHeight) / 2d);
            _imageRect = new System.Windows.Rect(left, top, imageWidth, imageHeight);

            Canvas.SetLeft(BackdropImage, left);
            Canvas.SetTop(BackdropImage, top);
            BackdropImage.Width = imageWidth;
            BackdropImage.Height = imageHeight;

            Canvas.SetLeft(ImageFrame, left);
            Canvas.SetTop(ImageFrame, top);
            ImageFrame.Width = imageWidth;
            ImageFrame.Height = imageHeight;
        }
        else
        {
            _imageRect = new System.Windows.Rect(0, 0, width, height);
        }

        var chromeMargin = width < 900 ? 10d : 18d;
        Canvas.SetLeft(InstructionBorder, chromeMargin);
        Canvas.SetTop(InstructionBorder, chromeMargin);
        // The banner is never limited to less than 260 DIPs, even in very narrow windows.
        InstructionBorder.MaxWidth = Math.Max(260d, width - chromeMargin * 2d);

        if (TargetBoundsBorder.Visibility == Visibility.Visible)
        {
            Canvas.SetLeft(TargetBoundsBorder, 0);
            Canvas.SetTop(TargetBoundsBorder, 0);
            TargetBoundsBorder.Width = width;
            TargetBoundsBorder.Height = height;
        }

        RenderCurrentRoi();
    }

    private void RenderCurrentRoi()
    {
        // Regions of 0.005 or less on either axis are treated as absent and hidden.
        if (_currentRoi is not { Width: > 0.005, Height: > 0.005 } || _imageRect.Width <= 0 || _imageRect.Height <= 0)
        {
            RoiRectangle.Visibility = Visibility.Collapsed;
            RoiLabelBorder.Visibility = Visibility.Collapsed;
            return;
        }

        var roi = _currentRoi.Value;
        // X and Y are clamped to 0.98 so the rectangle starts inside the image. The size has a
        // floor of 16x12 DIPs and is capped at the image's right and bottom edges. For example,
        // with an image rect 1000 wide at X 0, roi X 0.9 and width 0.3 give left 900 and width
        // Clamp(300, 16, 100) = 100.
        var left = _imageRect.X + Math.Clamp(roi.X, 0, 0.98) * _imageRect.Width;
        var top = _imageRect.Y + Math.Clamp(roi.Y, 0, 0.98) * _imageRect.Height;
        var width = Math.Clamp(roi.Width * _imageRect.Width, 16, Math.Max(16, _imageRect.Right - left));
        var height = Math.Clamp(roi.Height * _imageRect.Height, 12, Math.Max(12, _imageRect.Bottom - top));

        Canvas.SetLeft(RoiRectangle, left);
        Canvas.SetTop(RoiRectangle, top);
        RoiRectangle.Width = width;
        RoiRectangle.Height = height;
        RoiRectangle.Visibility = Visibility.Visible;

        // Builds the label from looked-up text pieces and the roi's fractional width and height,
        // both formatted with the same format string.
        RoiSizeText.Text = EmbeddedResourceStore.Lookup(339, 11392, 32, -363727997)
            + roi.Width.ToString(EmbeddedResourceStore.Lookup(340, 11424, 2, -1218487341))
            + EmbeddedResourceStore.Lookup(341, 11426, 4, -554451737)
            + roi.Height.ToString(EmbeddedResourceStore.Lookup(340, 11424, 2, -1218487341))
            + EmbeddedResourceStore.Lookup(81, 2224, 1, -1878029297);
        // The label goes inside the rectangle when it is at least 34 tall, otherwise 28 above it,
        // but never above the image top plus 6. Its left edge stays at least 250 DIPs from the
        // image's right edge when the image is wide enough.
        var labelTop = height >= 34d ? top + 6d : Math.Max(_imageRect.Top + 6d, top - 28d);
        Canvas.SetLeft(RoiLabelBorder, Math.Clamp(left + 6d, _imageRect.Left + 6d, Math.Max(_imageRect.Left + 6d, _imageRect.Right - 250d)));
        Canvas.SetTop(RoiLabelBorder, labelTop);
        RoiLabelBorder.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Every drag point passes through this, so a selection can never extend past the image area.
    /// </summary>
    private System.Windows.Point ClampToImageRect(System.Windows.Point p)
        => new(
            Math.Clamp(p.X, _imageRect.Left, _imageRect.Right),
            Math.Clamp(p.Y, _imageRect.Top, _imageRect.Bottom));

    /// <summary>
    /// Walks up the visual tree, so a press on a button's inner content also counts as the button
    /// and does not start a drag.
    /// </summary>
    private static bool IsInsideButton(System.Windows.DependencyObject? source)
    {
        while (source is not null)
        {
            if (source is System.Windows.Controls.Button)
                return true;
            source = System.Windows.Media.VisualTreeHelper.GetParent(source);
        }
        return false;
    }

    private void ResetDefaultBtn_Click(object sender, RoutedEventArgs e)
    {
        // Handled stops the click from routing further once the dialog is closing.
        e.Handled = true;
        ResetToDefaultRequested = true;
        DialogResult = true;
        Close();
    }

    private void CancelSelectBtn_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        DialogResult = false;
        Close();
    }

    private void OnMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (IsInsideButton(e.OriginalSource as System.Windows.DependencyObject))
            return;

        // The start point is clamped the same way, so a press in the letterbox margin starts at
        // the nearest image edge.
        _dragStart = ClampToImageRect(e.GetPosition(OverlayCanvas));
        _isDragging = true;

        SelectionRectangle.Visibility = Visibility.Visible;
        DragLabelBorder.Visibility = Visibility.Collapsed;

        Canvas.SetLeft(SelectionRectangle, _dragStart.X);
        Canvas.SetTop(SelectionRectangle, _dragStart.Y);
        SelectionRectangle.Width = 0;
        SelectionRectangle.Height = 0;

        // Capture keeps the move and release events arriving even when the pointer leaves the
        // window mid-drag.
        CaptureMouse();
    }

    private void OnMouseMove(object sender, MouseEventArgs e)
    {
        if (!_isDragging) return;

        System.Windows.Point curr = ClampToImageRect(e.GetPosition(OverlayCanvas));

        // The min/abs pair normalises a drag in any direction into a top-left corner with a
        // positive size.
        var x = Math.Min(_dragStart.X, curr.X);
        var y = Math.Min(_dragStart.Y, curr.Y);
        var width = Math.Abs(curr.X - _dragStart.X);
        var height = Math.Abs(curr.Y - _dragStart.Y);

        Canvas.SetLeft(SelectionRectangle, x);
        Canvas.SetTop(SelectionRectangle, y);
        SelectionRectangle.Width = width;
        SelectionRectangle.Height = height;

        // The size label appears only at the same 16x12 threshold that OnMouseUp needs to accept
        // the drag.
        if (width >= 16 && height >= 12)
        {
            // Sizes are shown as fractions of _imageRect. A separate looked-up text is used if no
            // image area exists.
            DragSizeText.Text = _imageRect is { Width: > 0, Height: > 0 }
                ? EmbeddedResourceStore.Lookup(343, 11441, 13, -1972796679)
                    + (width / _imageRect.Width).ToString(EmbeddedResourceStore.Lookup(340, 11424, 2, -1218487341))
                    + EmbeddedResourceStore.Lookup(341, 11426, 4, -554451737)
                    + (height / _imageRect.Height).ToString(EmbeddedResourceStore.Lookup(340, 11424, 2, -1218487341))
                    + EmbeddedResourceStore.Lookup(81, 2224, 1, -1878029297)
                : EmbeddedResourceStore.Lookup(342, 11430, 11, -942891823);
            var labelTop = height >= 34 ? y + 6 : Math.Max(_imageRect.Top + 6, y - 28);
            // Same placement as the reference label, but it reserves 190 DIPs from the right edge.
            Canvas.SetLeft(DragLabelBorder, Math.Clamp(x + 6, _imageRect.Left + 6, Math.Max(_imageRect.Left + 6, _imageRect.Right - 190)));
            Canvas.SetTop(DragLabelBorder, labelTop);
            DragLabelBorder.Visibility = Visibility.Visible;
        }
        else
        {
            DragLabelBorder.Visibility = Visibility.Collapsed;
        }
    }

    private void OnMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (!_isDragging) return;
        // The flag is cleared first, so a stray release or move without a new press does nothing.
        _isDragging = false;
        ReleaseMouseCapture();

        System.Windows.Point curr = ClampToImageRect(e.GetPosition(OverlayCanvas));
        var x = Math.Min(_dragStart.X, curr.X);
        var y = Math.Min(_dragStart.Y, curr.Y);
        var width = Math.Abs(curr.X - _dragStart.X);
        var height = Math.Abs(curr.Y - _dragStart.Y);

        if (width >= 16 && height >= 12 && _imageRect.Width > 0 && _imageRect.Height > 0)
        {
            RoiRectangle.Visibility = Visibility.Collapsed;
            RoiLabelBorder.Visibility = Visibility.Collapsed;

            // Both corners are converted to screen device pixels. The width and height come from
            // the rounded difference and are never below 1.
            var p1 = OverlayCanvas.PointToScreen(new System.Windows.Point(x, y));
            var p2 = OverlayCanvas.PointToScreen(new System.Windows.Point(x + width, y + height));

            SelectedPixelRect = new PixelRect(
                (int)Math.Round(p1.X),
                (int)Math.Round(p1.Y),
                Math.Max(1, (int)Math.Round(p2.X - p1.X)),
                Math.Max(1, (int)Math.Round(p2.Y - p1.Y)));
            // The fractions are relative to the image area, not the window, with position capped
            // at 0.98 and size kept between 0.02 and 1. For example, image X 420 and width 1080
            // with a drag at x 960 and width 270 give X 0.5 and width 0.25.
            SelectedNormalizedRect = new NormalizedRect(
                Math.Clamp((x - _imageRect.X) / _imageRect.Width, 0, 0.98),
                Math.Clamp((y - _imageRect.Y) / _imageRect.Height, 0, 0.98),
                Math.Clamp(width / _imageRect.Width, 0.02, 1),
                Math.Clamp(height / _imageRect.Height, 0.02, 1));

            DialogResult = true;
        }
        else
        {
            // A drag that is too small is treated as a cancel, with no result properties set.
            DialogResult = false;
        }

        Close();
    }
}
