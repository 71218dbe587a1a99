/*
 * Shows a borderless popup card with one translated result, placed near a given physical-pixel
 * point and kept inside the virtual screen. When the native handle appears, it makes the window
 * non-activating and asks DWM for dark mode, rounded corners and a system backdrop; on older
 * builds, or if the backdrop call fails, it uses an accent-policy blur instead. ShowResult runs on
 * the dispatcher: it stores the trimmed text, resets the copy icon, shows and places the window,
 * then animates it in. Copy puts the stored text on the clipboard and shows a check icon until a
 * timer restores it. Escape or the close button hides the window and raises OnDismissed.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using App.Composition;

namespace PS5Translator.Windows.Views
{
    /// <summary>
    /// Non-modal, borderless popup card that shows the translated text
    /// from an active QuickROI capture region.
    /// </summary>
    public partial class QuickRoiPopupWindow : Window
    {
        private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
        private const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
        private const int DWMWA_SYSTEMBACKDROP_TYPE = 38;
        private const int DWMWCP_ROUND = 2;
        private const int DWMSBT_TRANSIENTWINDOW = 3;

        /// <summary>
        /// Raised after the popup hides; the window is only hidden, so later ShowResult calls reuse
        /// it.
        /// </summary>
        public event Action? OnDismissed;

        /// <summary>
        /// Trimmed copy of the last translation, so Copy_Click copies exactly what ResultText
        /// shows; empty means there is nothing to copy.
        /// </summary>
        private string _latestTranslatedText = string.Empty;
        private readonly DispatcherTimer _copyIconTimer;

        public QuickRoiPopupWindow()
        {
            InitializeComponent();

            // Sets how long the check icon stays after a copy; the handler stops the timer, so
            // each start fires once.
            _copyIconTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1400) };
            _copyIconTimer.Tick += (_, _) =>
            {
                _copyIconTimer.Stop();
                ResetCopyIcon();
            };

            // The window handle exists only from SourceInitialized onward, so native styling
            // cannot run in the constructor.
            SourceInitialized += (_, _) =>
            {
                WindowEffects.EnableNativeNonActivating(this);
                ApplyFrostedGlassBackdrop();
            };

            KeyDown += (_, e) =>
            {
                if (e.Key == Key.Escape)
                {
                    DismissPopup();
                }
            };
        }

        private void ApplyFrostedGlassBackdrop()
        {
            // Any failure in the native calls is swallowed, so the popup still shows, just without
            // the styling.
            try
            {
                var hwnd = new WindowInteropHelper(this).Handle;
                if (hwnd == IntPtr.Zero) return;

                var source = HwndSource.FromHwnd(hwnd);
                if (source?.CompositionTarget is not null)
                {
                    // A transparent composition background lets the DWM backdrop show through
                    // instead of being painted over.
                    source.CompositionTarget.BackgroundColor = Colors.Transparent;
                }

                int enabled = 1;
                DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref enabled, sizeof(int));

                if (Environment.OSVersion.Version.Build >= 22000)
                {
                    int corner = DWMWCP_ROUND;
                    DwmSetWindowAttribute(hwnd, DWMWA_WINDOW_CORNER_PREFERENCE, ref corner, sizeof(int));
                }

                if (Environment.OSVersion.Version.Build >= 22621)
                {
                    int type = DWMSBT_TRANSIENTWINDOW;
                    int result = DwmSetWindowAttribute(hwnd, DWMWA_SYSTEMBACKDROP_TYPE, ref type, sizeof(int));
                    // A zero result means the system backdrop was accepted and the legacy blur is
                    // skipped; any other result falls through to it.
                    if (result == 0) return;
                }

                // Reached on builds below 22621 or when the backdrop attribute was rejected.
                ApplyLegacyAcrylicBlur(hwnd);
            }
            catch
            {
            }
        }

        private static void ApplyLegacyAcrylicBlur(IntPtr hwnd)
        {
            const int ACCENT_ENABLE_ACRYLICBLURBEHIND = 4;
            var accent = new AccentPolicy
            {
                AccentState = ACCENT_ENABLE_ACRYLICBLURBEHIND,
                AccentFlags = 2,
                GradientColor = 0xA82C2624u,
                AnimationId = 0
            };
            int accentSize = Marshal.SizeOf<AccentPolicy>();
            // The accent struct is copied to unmanaged memory because the composition data carries
            // only a pointer; the finally frees it even if the call throws.
            IntPtr accentPtr = Marshal.AllocHGlobal(accentSize);
            try
            {
                Marshal.StructureToPtr(accent, accentPtr, false);
                var data = new WindowCompositionAttributeData
                {
                    Attribute = 19,
                    Data = accentPtr,
                    DataSize = accentSize
                };
                SetWindowCompositionAttribute(hwnd, ref data);
            }
            finally
            {
                Marshal.FreeHGlobal(accentPtr);
            }
        }

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);

        [DllImport("user32.dll")]
        private static extern int SetWindowCompositionAttribute(IntPtr hwnd, ref WindowCompositionAttributeData data);

        /// <summary>
        /// The field order and types form the native layout passed by reference, so reordering them
        /// breaks marshaling.
        /// </summary>
        private struct WindowCompositionAttributeData
        {
            public int Attribute;
            public IntPtr Data;
            public int DataSize;
        }

        private struct AccentPolicy
        {
            public int AccentState;
            public int AccentFlags;
            public uint GradientColor;
            public int AnimationId;
        }

        public void ShowResult(string sourceEn, string translatedVi, string? sourceTag, double nearPhysX, double nearPhysY)
        {
            Dispatcher.Invoke(() =>
            {
                // A null translation becomes an empty string.
                _latestTranslatedText = (translatedVi ?? string.Empty).Trim();
                _copyIconTimer.Stop();
                // Clears any check icon left over from a copy of the previous result.
                ResetCopyIcon();

                ResultPanel.ToolTip = string.IsNullOrWhiteSpace(sourceTag)
                    ? "popup.tooltip.translated_reference"
                    : string.Concat("popup.tooltip.translated_reference_with_tag", sourceTag);
                ResultText.Text = _latestTranslatedText;
                ResultScroller.ScrollToTop();

                // Show and UpdateLayout run before measuring, so ActualWidth and ActualHeight
                // reflect the new text.
                Show();
                UpdateLayout();

                var dpi = VisualTreeHelper.GetDpi(this);
                // If layout has not yet given a size above 40 DIPs, the size falls back to
                // MaxWidth capped at 560 (and MaxHeight capped at 420).
                double cardWidth = ActualWidth > 40 ? ActualWidth : Math.Min(MaxWidth, 560);
                double cardHeight = ActualHeight > 40 ? ActualHeight : Math.Min(MaxHeight, 420);

                // Converts DIPs to physical pixels so the size can be compared with the bounds and
                // the anchor point, which are in physical pixels.
                double widthPx = cardWidth * dpi.DpiScaleX;
                double heightPx = cardHeight * dpi.DpiScaleY;

                var physBounds = WindowCaptureSource.GetVirtualScreenBounds();
                // For example, with bounds X 0 and width 1920, and a card 840 px wide, maxPhysX is
                // 1064, so 1500 clamps to 1064 and -5 clamps to 16. Math.Max keeps the upper limit
                // at least as large as the lower one, so Math.Clamp does not throw when the card
                // is wider than the screen.
                double maxPhysX = Math.Max(physBounds.X + 16, physBounds.X + physBounds.Width - widthPx - 16);
                double maxPhysY = Math.Max(physBounds.Y + 16, physBounds.Y + physBounds.Height - heightPx - 16);
                double physX = Math.Clamp(nearPhysX, physBounds.X + 16, maxPhysX);
                double physY = Math.Clamp(nearPhysY, physBounds.Y + 16, maxPhysY);

                // Converts back to DIPs using this window's own DPI scale.
                Left = physX / dpi.DpiScaleX;
                Top = physY / dpi.DpiScaleY;

                PlayEntranceAnimation();
                WindowEffects.BringToTopmost(this);
            });
        }

        private void PlayEntranceAnimation()
        {
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            // The card fades in and rises 5 DIPs over 140 ms.
            var fade = new DoubleAnimation(0.0, 1.0, TimeSpan.FromMilliseconds(140)) { EasingFunction = ease };
            var rise = new DoubleAnimation(5.0, 0.0, TimeSpan.FromMilliseconds(140)) { EasingFunction = ease };
            CardRoot.BeginAnimation(OpacityProperty, fade);
            CardTransform.BeginAnimation(TranslateTransform.YProperty, rise);
        }

        private void CardRoot_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState != MouseButtonState.Pressed) return;
            // Presses on buttons, scrollbars or thumbs are left to those controls instead of
            // starting a window drag.
            if (IsInsideInteractiveChild(e.OriginalSource as DependencyObject)) return;
            // DragMove can throw when the button is no longer pressed; the exception is ignored.
            try { DragMove(); } catch { }
        }

        private static bool IsInsideInteractiveChild(DependencyObject? source)
        {
            // Walks up the visual parents to the root, so a press on any element nested inside a
            // control still counts.
            for (DependencyObject? current = source; current != null; current = VisualTreeHelper.GetParent(current))
            {
                if (current is ButtonBase || current is System.Windows.Controls.Primitives.ScrollBar || current is System.Windows.Controls.Primitives.Thumb)
                    return true;
            }
            return false;
        }

        private void Copy_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(_latestTranslatedText)) return;

            try
            {
                // Clipboard.SetText can throw when another process holds the clipboard; the catch
                // keeps the click harmless.
                Clipboard.SetText(_latestTranslatedText);
                if (TryFindResource("QuickRoiIconCheck") is Geometry check)
                    CopyIcon.Data = check;
                CopyButton.Foreground = new SolidColorBrush(Color.FromRgb(52, 211, 153));
                _copyIconTimer.Stop();
                // Stop then Start restarts the countdown, so repeated copies keep the check icon
                // for the full interval.
                _copyIconTimer.Start();
            }
            catch { }
        }

        private void ResetCopyIcon()
        {
            if (TryFindResource("QuickRoiIconCopy") is Geometry copy)
                CopyIcon.Data = copy;
            // ClearValue returns the button to its styled foreground rather than setting a fixed
            // brush.
            CopyButton.ClearValue(Control.ForegroundProperty);
        }

        private void DismissPopup()
        {
            // Stopping the timer first means no tick fires against the hidden card.
            _copyIconTimer.Stop();
            Hide();
            OnDismissed?.Invoke();
        }

        private void Close_Click(object sender, RoutedEventArgs e) => DismissPopup();
    }
}
