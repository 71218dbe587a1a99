/*
 * A modal WPF dialog tells the user that the app version on a connected TV is older than the
 * required one and shows both versions with the device name and IP. ShowPrompt creates the dialog,
 * lays it over the owner window through AttachOwnerBounds, shows it modally and returns whether
 * the user chose to update. When a ClientHub is passed, the dialog listens for client-count
 * changes and closes itself once no outdated TV remains. Every close path sets
 * OpenTvInstallerAfterClose, and only the update button sets it to true.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DictionaryCatalog;
using PS5Translator.Core.LanServer;

namespace PS5Translator.Windows.Views
{
    public partial class TvOutdatedDialogWindow : Window
    {
        /// <summary>
        /// ShowPrompt reads this after the modal loop ends.
        /// </summary>
        public bool OpenTvInstallerAfterClose { get; private set; }

        private readonly ClientHub? _lanServer;

        public TvOutdatedDialogWindow(ConnectedTvDeviceInfo device, ClientHub? lanServer = null)
        {
            _lanServer = lanServer;
            InitializeComponent();

            var raw = VersionHelper.FormatVersionTag(device.Version);
            var req = VersionHelper.FormatVersionTag(device.RequiredMinVersion);
            TitleText.Text = "The version of the app on your TV for " + device.FriendlyOsName + " is outdated.";
            DeviceNameText.Text = device.FriendlyOsName;
            // A blank or whitespace address shows as empty text.
            DeviceIpText.Text = string.IsNullOrWhiteSpace(device.Ip) ? string.Empty : device.Ip;
            VersionText.Text = raw + " | required " + req;
            RequirementText.Text = "PS5 Translator server version " + req + " or newer to receive dubbing, subtitles and commands. TVs using an older app will not receive updates until the app on the TV is updated.";

            if (_lanServer != null)
            {
                // Subscribed only when a hub is passed, and unsubscribed on Closed so the hub
                // stops calling into a closed dialog.
                _lanServer.OnClientCountChanged += OnLanClientsChanged;
                Closed += (_, _) => _lanServer.OnClientCountChanged -= OnLanClientsChanged;
            }

            Loaded += (_, _) => UpdateNowButton.Focus();
        }

        /// <summary>Closes the dialog once no outdated TV is connected any more.</summary>
        private void OnLanClientsChanged()
        {
            if (_lanServer == null) return;
            if (_lanServer.HasOutdatedTvConnected) return;
            // Closing is queued on the dispatcher so it runs on the UI thread, and the IsLoaded
            // and IsVisible check skips a dialog that has already closed.
            Dispatcher.BeginInvoke(() =>
            {
                if (IsLoaded && IsVisible)
                {
                    OpenTvInstallerAfterClose = false;
                    Close();
                }
            });
        }

        public static bool ShowPrompt(
            Window owner,
            ConnectedTvDeviceInfo device,
            ClientHub? lanServer = null)
        {
            var dlg = new TvOutdatedDialogWindow(device, lanServer);
            // Bounds are set before ShowDialog, which blocks until the dialog closes.
            AttachOwnerBounds(dlg, owner);
            dlg.ShowDialog();
            return dlg.OpenTvInstallerAfterClose;
        }

        internal static void AttachOwnerBounds(Window dlg, Window? owner, double fallbackWidth = 520, double fallbackHeight = 320)
        {
            // With no owner, an unloaded owner or an owner of 100 px or less, the dialog is
            // centred on screen at a fixed fallback size (520×320 unless given).
            if (owner == null || !owner.IsLoaded || owner.ActualWidth <= 100 || owner.ActualHeight <= 100)
            {
                dlg.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                dlg.Width = fallbackWidth;
                dlg.Height = fallbackHeight;
                return;
            }

            // With a usable owner, the dialog covers the owner exactly.
            dlg.Owner = owner;
            dlg.WindowStartupLocation = WindowStartupLocation.Manual;
            try
            {
                var topLeft = owner.PointToScreen(new Point(0, 0));
                var dpi = VisualTreeHelper.GetDpi(owner);
                // PointToScreen returns device pixels while Left and Top take device-independent
                // units, so at 150% scaling an owner at pixel 300,150 gives Left 200 and Top 100.
                dlg.Left = topLeft.X / dpi.DpiScaleX;
                dlg.Top = topLeft.Y / dpi.DpiScaleY;
                dlg.Width = owner.ActualWidth;
                dlg.Height = owner.ActualHeight;
            }
            catch
            {
                // If the conversion throws, the dialog is centred on the owner at the fallback
                // size.
                dlg.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                dlg.Width = fallbackWidth;
                dlg.Height = fallbackHeight;
            }
        }

        private void Later_Click(object sender, RoutedEventArgs e)
        {
            OpenTvInstallerAfterClose = false;
            DialogResult = false;
            Close();
        }

        private void UpdateNow_Click(object sender, RoutedEventArgs e)
        {
            OpenTvInstallerAfterClose = true;
            DialogResult = true;
            Close();
        }

        private void Backdrop_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            OpenTvInstallerAfterClose = false;
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Marks the click handled so it does not bubble on to the backdrop handler and close the
        /// dialog.
        /// </summary>
        private void DialogCard_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e) =>
            e.Handled = true;

        private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Escape acts like the later button, and marking the key handled keeps it from
            // reaching other handlers.
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                OpenTvInstallerAfterClose = false;
                DialogResult = false;
                Close();
                e.Handled = true;
            }
        }
    }
}
