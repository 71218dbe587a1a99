using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ScreenTranslation;

namespace PS5Translator.Windows.Views
{
    /// <summary>
    /// Modal dialog for the TV remote actions of the TV module (opened through
    /// MainWindowBinder's TV bridge for TvCompanionController): the Android TV PIN pairing step and
    /// the LAN TV picker that lists saved and discovered TVs.
    /// </summary>
    public partial class TvRemoteActionDialogWindow : Window
    {
        /// <summary>The picker's choice. Saved is set when the TV is a saved one (the caller prefers it).</summary>
        public sealed class LanTvSelection
        {
            public LanTvSelection(DeviceIdentity? discovered, TvDevice? saved, bool forceRepair)
            {
                Discovered = discovered;
                Saved = saved;
                OpenWebBrowser = forceRepair;
            }

            public DeviceIdentity? Discovered { get; }

            public TvDevice? Saved { get; }

            /// <summary>True when the TV is to be paired again (the "Pair again" button); the TV module reads it as forceRepair.</summary>
            public bool OpenWebBrowser { get; }
        }

        /// <summary>One row of the picker: a saved TV, a discovered TV, or a saved TV found again on the LAN.</summary>
        private sealed class TvRow
        {
            public TvDevice? Saved;
            public DeviceIdentity? Discovered;
        }

        private readonly Func<string, Task<(bool, string)>>? _submitPinAsync;
        private readonly Func<CancellationToken, Task<IReadOnlyList<DeviceIdentity>>>? _discover;
        private readonly Func<IReadOnlyList<TvDevice>>? _loadSaved;
        private readonly List<TvRow> _rows = new List<TvRow>();

        private CancellationTokenSource? _scanCts;
        private int _scanGeneration;
        private bool _busy;

        private (bool, string) _pinResult = (false, string.Empty);
        private LanTvSelection? _selection;

        private TvRemoteActionDialogWindow(string deviceName, Func<string, Task<(bool, string)>> submitPinAsync)
        {
            InitializeComponent();
            _submitPinAsync = submitPinAsync;

            TitleText.Text = "Pair Android TV";
            MessageText.Text = "Enter the code shown on " + (string.IsNullOrWhiteSpace(deviceName) ? "your TV" : deviceName.Trim()) + ".";
            PinPanel.Visibility = Visibility.Visible;
            PrimaryButton.Content = "Pair";
            Loaded += (_, _) => PinBox.Focus();
        }

        private TvRemoteActionDialogWindow(
            Func<CancellationToken, Task<IReadOnlyList<DeviceIdentity>>> discover,
            Func<IReadOnlyList<TvDevice>> loadSaved)
        {
            InitializeComponent();
            _discover = discover;
            _loadSaved = loadSaved;

            TitleText.Text = "Choose a TV";
            MessageText.Text = "Saved TVs and TVs found on your local network.";
            PickerPanel.Visibility = Visibility.Visible;
            RescanButton.Visibility = Visibility.Visible;
            RepairButton.Visibility = Visibility.Visible;
            PrimaryButton.Content = "Connect";
            Loaded += async (_, _) =>
            {
                LoadSavedRows();
                await ScanAsync();
            };
            // Closing the picker stops a scan still running.
            Closed += (_, _) => CancelScan();
        }

        /// <summary>
        /// Asks for the PIN the Android TV shows and submits it. A failed code keeps the dialog
        /// open for another try. Returns (true, message) once pairing succeeds; on cancel it
        /// returns false with the last failure message (empty when none was tried).
        /// </summary>
        public static (bool, string) ShowAndroidPinPairing(Window owner, string deviceName, Func<string, Task<(bool, string)>> submitPinAsync)
        {
            var dlg = new TvRemoteActionDialogWindow(deviceName, submitPinAsync);
            TvOutdatedDialogWindow.AttachOwnerBounds(dlg, owner, 520, 420);
            dlg.ShowDialog();
            return dlg._pinResult;
        }

        /// <summary>
        /// Lists the saved TVs, scans the LAN and returns the TV the user picks (with whether to
        /// pair it again), or null when the picker is cancelled.
        /// </summary>
        public static LanTvSelection? ShowLanTvPicker(
            Window owner,
            Func<CancellationToken, Task<IReadOnlyList<DeviceIdentity>>> discover,
            Func<IReadOnlyList<TvDevice>> loadSaved)
        {
            var dlg = new TvRemoteActionDialogWindow(discover, loadSaved);
            TvOutdatedDialogWindow.AttachOwnerBounds(dlg, owner, 520, 420);
            dlg.ShowDialog();
            return dlg._selection;
        }

        // ---------------- PIN pairing ----------------

        private void PinBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            PrimaryButton.IsEnabled = !_busy && !string.IsNullOrWhiteSpace(PinBox.Text);
        }

        private async Task SubmitPinAsync()
        {
            string pin = (PinBox.Text ?? string.Empty).Trim();
            if (_busy || pin.Length == 0 || _submitPinAsync == null)
            {
                return;
            }

            SetBusy(true);
            ShowStatus("Pairing…", false);
            (bool ok, string message) result;
            try
            {
                result = await _submitPinAsync(pin);
            }
            catch (Exception ex)
            {
                result = (false, ex.Message);
            }
            finally
            {
                SetBusy(false);
            }

            _pinResult = (result.ok, result.message ?? string.Empty);
            if (result.ok)
            {
                DialogResult = true;
                Close();
                return;
            }

            // The TV keeps its pairing session open, so the code can be typed again.
            ShowStatus(string.IsNullOrWhiteSpace(result.message) ? "Pairing failed. Check the code and try again." : result.message, true);
            PinBox.SelectAll();
            PinBox.Focus();
        }

        // ---------------- LAN picker ----------------

        private void LoadSavedRows()
        {
            IReadOnlyList<TvDevice>? saved = null;
            try
            {
                saved = _loadSaved?.Invoke();
            }
            catch (Exception ex)
            {
                ShowStatus(ex.Message, true);
            }

            if (saved != null)
            {
                foreach (var tv in saved)
                {
                    if (tv != null)
                    {
                        _rows.Add(new TvRow { Saved = tv });
                    }
                }
            }

            RenderRows();
        }

        private async Task ScanAsync()
        {
            if (_discover == null)
            {
                return;
            }

            CancelScan();
            var cts = new CancellationTokenSource();
            _scanCts = cts;
            int generation = ++_scanGeneration;
            RescanButton.IsEnabled = false;
            ShowStatus("Searching the local network…", false);

            IReadOnlyList<DeviceIdentity>? found = null;
            string? error = null;
            try
            {
                found = await _discover(cts.Token);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }

            // A newer scan or a closed window owns the result now.
            if (generation != _scanGeneration || cts.IsCancellationRequested)
            {
                return;
            }

            RescanButton.IsEnabled = true;
            if (error != null)
            {
                ShowStatus(error, true);
                return;
            }

            int count = MergeDiscovered(found);
            ShowStatus(count == 0 ? "No TV found on the local network." : count + " TV(s) found on the local network.", false);
        }

        /// <summary>
        /// Adds the discovered TVs to the rows. A TV that matches a saved one (same hardware id,
        /// MAC or IP) is attached to that saved row instead of listed twice. Returns how many were
        /// found.
        /// </summary>
        private int MergeDiscovered(IReadOnlyList<DeviceIdentity>? found)
        {
            object? selected = (TvList.SelectedItem as ListBoxItem)?.Tag;
            _rows.RemoveAll(r => r.Saved == null);
            foreach (var row in _rows)
            {
                row.Discovered = null;
            }

            int count = 0;
            if (found != null)
            {
                foreach (var device in found)
                {
                    if (device == null)
                    {
                        continue;
                    }

                    count++;
                    var match = _rows.Find(r => r.Saved != null && r.Discovered == null && IsSameTv(r.Saved, device));
                    if (match != null)
                    {
                        match.Discovered = device;
                    }
                    else
                    {
                        _rows.Add(new TvRow { Discovered = device });
                    }
                }
            }

            RenderRows(selected);
            return count;
        }

        private static bool IsSameTv(TvDevice saved, DeviceIdentity device)
        {
            return SameText(saved.HardwareUid, device.HardwareUid)
                || SameText(saved.MacAddress, device.MacAddress)
                || SameText(saved.LastIp, device.Ip);
        }

        private static bool SameText(string? a, string? b)
        {
            return !string.IsNullOrWhiteSpace(a) && !string.IsNullOrWhiteSpace(b)
                && string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        private void RenderRows(object? reselect = null)
        {
            TvList.Items.Clear();
            foreach (var row in _rows)
            {
                var item = new ListBoxItem { Content = DescribeRow(row), Tag = row, Padding = new Thickness(6, 4, 6, 4) };
                TvList.Items.Add(item);
                if (ReferenceEquals(row, reselect))
                {
                    TvList.SelectedItem = item;
                }
            }

            UpdatePickerButtons();
        }

        private static string DescribeRow(TvRow row)
        {
            if (row.Saved != null)
            {
                return row.Saved.ShortLabel + (row.Discovered != null ? " · saved, online" : " · saved");
            }

            var device = row.Discovered!;
            string name = string.IsNullOrWhiteSpace(device.FriendlyName) ? TvDevice.ClassifyPlatform(device.Platform) : device.FriendlyName.Trim();
            return string.IsNullOrWhiteSpace(device.Ip) ? name : name + " (" + device.Ip + ")";
        }

        private void TvList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdatePickerButtons();
        }

        private void TvList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (TvList.SelectedItem != null)
            {
                Pick(false);
            }
        }

        private void UpdatePickerButtons()
        {
            bool hasSelection = TvList.SelectedItem != null;
            PrimaryButton.IsEnabled = hasSelection;
            RepairButton.IsEnabled = hasSelection;
        }

        private void Pick(bool forceRepair)
        {
            if ((TvList.SelectedItem as ListBoxItem)?.Tag is not TvRow row)
            {
                return;
            }

            _selection = new LanTvSelection(row.Discovered, row.Saved, forceRepair);
            DialogResult = true;
            Close();
        }

        private void CancelScan()
        {
            var cts = _scanCts;
            _scanCts = null;
            if (cts != null)
            {
                try { cts.Cancel(); } catch { }
                cts.Dispose();
            }
        }

        private async void Rescan_Click(object sender, RoutedEventArgs e)
        {
            await ScanAsync();
        }

        private void Repair_Click(object sender, RoutedEventArgs e)
        {
            Pick(true);
        }

        // ---------------- shared ----------------

        private async void Primary_Click(object sender, RoutedEventArgs e)
        {
            if (_submitPinAsync != null)
            {
                await SubmitPinAsync();
            }
            else
            {
                Pick(false);
            }
        }

        private void SetBusy(bool busy)
        {
            _busy = busy;
            PinBox.IsEnabled = !busy;
            CancelButton.IsEnabled = !busy;
            PrimaryButton.IsEnabled = !busy && !string.IsNullOrWhiteSpace(PinBox.Text);
        }

        private void ShowStatus(string text, bool warning)
        {
            StatusText.Text = text;
            StatusText.SetResourceReference(TextBlock.ForegroundProperty, warning ? "WarningBrush" : "HintTextBrush");
            StatusText.Visibility = string.IsNullOrWhiteSpace(text) ? Visibility.Collapsed : Visibility.Visible;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            if (_busy)
            {
                return;
            }

            DialogResult = false;
            Close();
        }

        /// <summary>A click outside the card dismisses the dialog like Cancel.</summary>
        private void Backdrop_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Cancel_Click(sender, e);
        }

        /// <summary>Keeps a click on the card from bubbling to the backdrop, which would close it.</summary>
        private void DialogCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) =>
            e.Handled = true;

        private async void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                Cancel_Click(sender, e);
            }
            else if (e.Key == Key.Enter && _submitPinAsync != null)
            {
                e.Handled = true;
                await SubmitPinAsync();
            }
        }

        /// <summary>While a PIN is being submitted the dialog stays open, so the result is not lost.</summary>
        private void Window_Closing(object? sender, CancelEventArgs e)
        {
            if (_busy)
            {
                e.Cancel = true;
            }
        }
    }
}
