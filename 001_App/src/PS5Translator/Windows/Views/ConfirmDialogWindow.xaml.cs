/*
 * Shows a modal confirm-or-cancel window and reports the choice as a bool. ShowConfirm builds the
 * dialog from the given text and options. When the owner window is loaded and large enough, it
 * sizes the dialog to cover that owner exactly; otherwise it uses a centered 440x260 box. It
 * returns true only when DialogResult is true. The Confirm button sets true, while Cancel, Escape
 * and a click on the backdrop outside the card all set false.
 */
using System.Windows;
using System.Windows.Input;

using App.Composition;

namespace PS5Translator.Windows.Views
{
    public partial class ConfirmDialogWindow : Window
    {
        public ConfirmDialogWindow(string title, string message,
            string confirmLabel = "Xác nhận", string cancelLabel = "Hủy", string? tip = null, bool isDanger = true)
        {
            InitializeComponent();
            Title = title;
            TitleText.Text = title;
            MessageText.Text = message;
            ConfirmButton.Content = confirmLabel;
            CancelButton.Content = cancelLabel;
            
            if (!string.IsNullOrWhiteSpace(tip))
            {
                TipText.Text = tip;
                TipText.Visibility = Visibility.Visible;
            }

            if (!isDanger)
            {
                // Non-danger dialogs give the confirm button a different style, whose resource key
                // comes from EmbeddedResourceStore; FindResource throws if no resource has that
                // key.
                ConfirmButton.Style = (Style)FindResource(EmbeddedResourceStore.Lookup(96, 2751, 18, -1302302759));
            }

            // Initial focus goes to Cancel, so a stray Enter or Space press acts on Cancel rather
            // than Confirm.
            Loaded += (_, _) => CancelButton.Focus();
        }

        public static bool ShowConfirm(Window? owner, string title, string message,
            string confirmLabel = "Xác nhận", string cancelLabel = "Hủy", string? tip = null, bool isDanger = true)
        {
            var dlg = new ConfirmDialogWindow(title, message, 
                confirmLabel, cancelLabel, tip, isDanger);

            // The 100-unit size check skips owners that are tiny or not yet laid out, which use
            // the centered fallback instead.
            if (owner != null && owner.IsLoaded && owner.ActualWidth > 100 && owner.ActualHeight > 100)
            {
                dlg.Owner = owner;
                dlg.WindowStartupLocation = WindowStartupLocation.Manual;
                try
                {
                    // PointToScreen returns device pixels, so dividing by the DPI scale gives WPF
                    // units: at 150% scaling, a screen X of 300 becomes a Left of 200.
                    var p = owner.PointToScreen(new Point(0, 0));
                    var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(owner);
                    dlg.Left = p.X / dpi.DpiScaleX;
                    dlg.Top = p.Y / dpi.DpiScaleY;
                    dlg.Width = owner.ActualWidth;
                    dlg.Height = owner.ActualHeight;
                }
                catch
                {
                    // PointToScreen throws when the owner has no presentation source; the dialog
                    // then centers on its owner at the fallback size.
                    dlg.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    dlg.Width = 440; dlg.Height = 260;
                }
            }
            else
            {
                dlg.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                dlg.Width = 440; dlg.Height = 260;
            }

            // A null result from ShowDialog also counts as not confirmed.
            return dlg.ShowDialog() == true;
        }

        private void Confirm_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void Backdrop_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void DialogCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Marking the click handled stops it from bubbling up to the backdrop handler, which
            // would cancel the dialog.
            e.Handled = true;
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                Cancel_Click(sender, e);
            }
        }
    }
}
