/*
 * A modal WPF dialog that collects an NPSSO token and passes it to an async callback supplied by
 * the caller. The dialog closes with success only when that callback reports ok. The constructor
 * picks the first panel to show: View and Edit modes open on a choice panel, and any other mode
 * opens straight on the login panel. ShowDialogModal builds the window, sizes it over its owner
 * when it can, blocks on ShowDialog, and returns the Outcome set by whichever handler closed the
 * dialog. The _isSubmitting flag links the submit path to the close handlers, so the dialog cannot
 * be dismissed while a submission is being awaited.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using App.Composition;


namespace PS5Translator.Windows.Views
{
    public partial class PsnPresenceLoginWindow : Window
    {
        /// <summary>
        /// Receives the trimmed token and the allow-same-account flag. Returns whether it
        /// succeeded, whether a failure was the same-account case, and a message to show inline
        /// when it fails.
        /// </summary>
        private readonly Func<string, bool, Task<(bool ok, bool isSameOasNpsso, string message)>> _onSubmitNpsso;
        private readonly Action<string> _openExternalUrl;
        /// <summary>
        /// Set once input passes validation and cleared when the callback finishes. While set,
        /// re-submission, Cancel, NeverAsk, backdrop clicks and Escape are all ignored.
        /// </summary>
        private bool _isSubmitting;

        public PsnPresenceDialogOutcome Outcome { get; private set; }

        public PsnPresenceLoginWindow(
            PsnPresenceDialogMode mode,
            Func<string, bool, Task<(bool ok, bool isSameOasNpsso, string message)>> onSubmitNpsso,
            Action<string> openExternalUrl)
        {
            InitializeComponent();
            _onSubmitNpsso = onSubmitNpsso;
            _openExternalUrl = openExternalUrl;

            if (mode == PsnPresenceDialogMode.View || mode == PsnPresenceDialogMode.Edit)
            {
                ChoicePanel.Visibility = Visibility.Visible;
                LoginPanel.Visibility = Visibility.Collapsed;
                if (mode == PsnPresenceDialogMode.View)
                {
                    // View mode hides the never-ask option and relabels Cancel as "Close", while
                    // Edit mode keeps both as they are.
                    NeverAskButton.Visibility = Visibility.Collapsed;
                    CancelButton.Content = "Close";
                }

                // Focus is set on Loaded so it is applied once the visual tree is in place.
                Loaded += (_, _) => CancelButton.Focus();
            }
            else
            {
                ChoicePanel.Visibility = Visibility.Collapsed;
                LoginPanel.Visibility = Visibility.Visible;
                Loaded += (_, _) => NpssoInputBox.Focus();
            }
        }

        public static PsnPresenceDialogOutcome ShowDialogModal(
            Window? owner,
            PsnPresenceDialogMode mode,
            Func<string, bool, Task<(bool ok, bool isSameOasNpsso, string message)>> onSubmitNpsso,
            Action<string> openExternalUrl)
        {
            var win = new PsnPresenceLoginWindow(mode, onSubmitNpsso, openExternalUrl);
            // The owner must be loaded and larger than 100 by 100. If not, the dialog is centred
            // on screen at a fixed 560 by 420.
            if (owner != null && owner.IsLoaded && owner.ActualWidth > 100 && owner.ActualHeight > 100)
            {
                win.Owner = owner;
                win.WindowStartupLocation = WindowStartupLocation.Manual;
                try
                {
                    // PointToScreen gives device pixels, and dividing by the DPI scale turns them
                    // into the device-independent units used by Left and Top. For example, an
                    // owner at 300,200 physical pixels with a scale of 1.5 gives Left 200 and Top
                    // about 133.3. Width and Height are already in those units, so the dialog
                    // overlays the owner exactly.
                    var topLeft = owner.PointToScreen(new System.Windows.Point(0, 0));
                    var dpi = VisualTreeHelper.GetDpi(owner);
                    win.Left = topLeft.X / dpi.DpiScaleX;
                    win.Top = topLeft.Y / dpi.DpiScaleY;
                    win.Width = owner.ActualWidth;
                    win.Height = owner.ActualHeight;
                }
                catch
                {
                    // Fallback if DPI calculations fail
                    win.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    win.Width = 560;
                    win.Height = 420;
                }
            }
            else
            {
                win.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                win.Width = 560;
                win.Height = 420;
            }

            // Blocks until one of the handlers below closes the window.
            win.ShowDialog();
            return win.Outcome;
        }

        private void ProceedToLogin_Click(object sender, RoutedEventArgs e)
        {
            ChoicePanel.Visibility = Visibility.Collapsed;
            LoginPanel.Visibility = Visibility.Visible;
            NpssoInputBox.Focus();
        }

        private void NeverAsk_Click(object sender, RoutedEventArgs e)
        {
            if (_isSubmitting)
                return;
            // Records Cancelled with DialogResult false.
            Outcome = PsnPresenceDialogOutcome.Cancelled;
            DialogResult = false;
            Close();
        }

        private void OpenPlayStation_Click(object sender, RoutedEventArgs e)
        {
            // Opens a URL read from EmbeddedResourceStore, hides the link panel, and shows a cyan
            // status message.
            _openExternalUrl(EmbeddedResourceStore.Lookup(210, 6578, 28, -1924656027));
            OpenLinksPanel.Visibility = Visibility.Collapsed;
            SetInlineStatus("SsNeonCyanBrush", EmbeddedResourceStore.Lookup(211, 6606, 130, -1528127765));
        }

        private void OpenSsoCookie_Click(object sender, RoutedEventArgs e)
        {
            // This uses the same lookup arguments as CopySsoLink_Click, so the link that is copied
            // matches the one opened here.
            _openExternalUrl(EmbeddedResourceStore.Lookup(212, 6736, 44, -726913347));
            OpenLinksPanel.Visibility = Visibility.Collapsed;
            SetInlineStatus("SsNeonCyanBrush", EmbeddedResourceStore.Lookup(213, 6780, 88, -1896323733));
        }

        private void CopySsoLink_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Clipboard access can throw if another process holds the clipboard. The catch
                // below then shows a gold status message instead.
                Clipboard.SetText(EmbeddedResourceStore.Lookup(212, 6736, 44, -726913347));
                SetInlineStatus("SsNeonCyanBrush", EmbeddedResourceStore.Lookup(214, 6868, 134, -522518879));
            }
            catch
            {
                SetInlineStatus("SsUbGoldBrush", EmbeddedResourceStore.Lookup(216, 7014, 92, -628824351));
            }
        }

        private void PasteClipboard_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var text = Clipboard.GetText();
                // Empty or whitespace-only clipboard text is rejected and the input box is left
                // unchanged.
                if (string.IsNullOrWhiteSpace(text))
                {
                    SetInlineStatus("SsUbGoldBrush", EmbeddedResourceStore.Lookup(217, 7106, 83, -1075824619));
                    return;
                }

                // The pasted text is trimmed and the caret is placed at its end, ready for submit.
                NpssoInputBox.Text = text.Trim();
                NpssoInputBox.CaretIndex = NpssoInputBox.Text.Length;
                NpssoInputBox.Focus();
            }
            catch
            {
                SetInlineStatus("SsUbGoldBrush", EmbeddedResourceStore.Lookup(218, 7189, 76, -785066975));
            }
        }

        private void NpssoInputBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            NpssoPlaceholder.Visibility = string.IsNullOrEmpty(NpssoInputBox.Text) ? Visibility.Visible : Visibility.Collapsed;
            // Any edit hides the link panel, which is shown only after a same-account failure.
            OpenLinksPanel.Visibility = Visibility.Collapsed;
        }

        private void Backdrop_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Clicking the backdrop behaves exactly like Cancel, including being ignored during a
            // submission.
            Cancel_Click(sender, e);
        }

        private void DialogCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Marking the event handled keeps a click inside the card from being routed on to the
            // backdrop handler, which would cancel the dialog.
            e.Handled = true;
        }

        private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                e.Handled = true;
                Cancel_Click(sender, e);
            }
        }

        private async Task SubmitInternalAsync(bool allowSameAsRemotePlay)
        {
            if (_isSubmitting)
                return;

            var npssoHash = NpssoInputBox.Text.Trim();


            if (string.IsNullOrWhiteSpace(npssoHash))
            {
                SetInlineStatus("SsUbGoldBrush", "Paste your SSO token first.");
                NpssoInputBox.Focus();
                return;
            }

            // The flag is set and the buttons are disabled before the await, which blocks double
            // clicks and cancelling mid-request. The finally block restores them on every path.
            _isSubmitting = true;
            SubmitButton.IsEnabled = false;
            CancelLoginButton.IsEnabled = false;
            OpenLinksPanel.Visibility = Visibility.Collapsed;
            SetInlineStatus("SsNeonCyanBrush", "Connecting... Please wait.");

            try
            {
                // On success the input is cleared, Outcome becomes Discarded, and DialogResult
                // becomes true before the dialog closes.
                var (ok, isSameOasNpsso, message) = await _onSubmitNpsso(npssoHash, allowSameAsRemotePlay);
                if (ok)
                {
                    NpssoInputBox.Clear();
                    Outcome = PsnPresenceDialogOutcome.Discarded;
                    DialogResult = true;
                    Close();
                    return;
                }

                // A same-account failure is shown in gold and reveals OpenLinksPanel. Any other
                // failure is shown in crimson with the panel hidden.
                SetInlineStatus(isSameOasNpsso ? "SsUbGoldBrush" : "SsCrimsonBrush", message);
                OpenLinksPanel.Visibility = isSameOasNpsso ? Visibility.Visible : Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                // An exception thrown by the callback is shown as a crimson message rather than
                // escaping the handler.
                SetInlineStatus("SsCrimsonBrush", ex.Message);
            }
            finally
            {
                // This also runs after Close on the success path.
                _isSubmitting = false;
                SubmitButton.IsEnabled = true;
                CancelLoginButton.IsEnabled = true;
            }
        }

        /// <summary>Updates the inline login status line.</summary>
        private void SetInlineStatus(string brushKey, string message)
        {
            // SetResourceReference looks up the brush by key as a dynamic resource, so the key
            // must exist in the window's resources or the application's resources.
            StatusIndicator.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, brushKey);
            StatusText.Text = message;
            StatusPanel.Visibility = Visibility.Visible;
        }

        private async void SubmitLogin_Click(object sender, RoutedEventArgs e)
        {
            // This async void handler relies on SubmitInternalAsync catching the callback's
            // exceptions.
            await SubmitInternalAsync(false);
        }

        private async void ForceUseSameAccount_Click(object sender, RoutedEventArgs e)
        {
            // Passes true so the callback may accept a token it would otherwise flag as the same
            // account.
            await SubmitInternalAsync(true);
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            if (_isSubmitting)
                return;
            // Records Saved with DialogResult false.
            Outcome = PsnPresenceDialogOutcome.Saved;
            DialogResult = false;
            Close();
        }

    }
}
