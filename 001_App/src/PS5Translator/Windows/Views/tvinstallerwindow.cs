/*
 * A WPF window installs the app on a TV at the IP address the user types, using one of three
 * platform routines chosen by radio buttons. The radio choice sets SelectedTabIndex and the
 * visible panels, and Install_Click reads that index to pick the routine. Install_Click passes the
 * TV address, AppendLog, a cancellation token and the LAN port to that routine. If it succeeds,
 * the window records the platform and runs an optional caller-supplied post-install step. The
 * window's CancellationTokenSource is cancelled when the window closes, and all progress goes to
 * the log box through the dispatcher.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using PS5Translator.Core.LanServer;
using App.Composition;

namespace PS5Translator.Windows.Views
{
    public partial class TvInstallerWindow : Window
    {
        /// <summary>
        /// Reads the text box live and trimmed, so a caller can still get the last typed address
        /// after the window has closed.
        /// </summary>
        public string LastTvIp => TvIpTextBox.Text.Trim();
        /// <summary>
        /// Set only by PlatformTab_Checked, so it stays 0 until a radio has been handled, and
        /// Install_Click then takes the first branch.
        /// </summary>
        public int SelectedTabIndex { get; private set; }
        /// <summary>
        /// Set together with InstalledPlatform only after the platform routine returns without
        /// throwing, before the optional post-install callback runs.
        /// </summary>
        public bool InstallSucceeded { get; private set; }
        public string InstalledPlatform { get; private set; } = string.Empty;
        private readonly HttpClient _httpClient;
        private readonly int _lanPort;
        /// <summary>
        /// Replaced on each install, and cancelled and disposed when the window closes.
        /// </summary>
        private CancellationTokenSource? _cts;
        private readonly string? _initialPlatform;
        /// <summary>
        /// Called after a successful install with the platform name, the TV address, the log writer
        /// and the current token.
        /// </summary>
        private readonly Func<string, string, Action<string>, CancellationToken, Task>? _onPostInstallAsync;

        public TvInstallerWindow(HttpClient httpClient, string? initialTvIp = null, int lanPort = global::App.SeedBundleBuilder.DefaultPort, string? initialPlatform = null, Func<string, string, Action<string>, CancellationToken, Task>? onPostInstallAsync = null)
        {
            _httpClient = httpClient;
            // A port outside 1..65535 falls back to the default, so both 0 and 70000 become
            // DefaultPort.
            _lanPort    = (lanPort > 0 && lanPort <= 65535) ? lanPort : global::App.SeedBundleBuilder.DefaultPort;
            _initialPlatform = initialPlatform;
            _onPostInstallAsync = onPostInstallAsync;
            InitializeComponent();
            // The initial platform is applied on Loaded because PlatformTab_Checked ignores any
            // call made before the window is loaded.
            Loaded += (_, _) =>
            {
                ApplyInitialPlatform(_initialPlatform);
            };
            SourceInitialized += (_, _) =>
            {
                ThemeManager.SetWindowDarkMode(this, !ThemeManager.UsesLightSurface);
            };
            if (!string.IsNullOrWhiteSpace(initialTvIp))
                TvIpTextBox.Text = initialTvIp.Trim();
            PopulateHostIps();

            this.Closed += (_, _) =>
            {
                // Cancels a running install; exceptions thrown during cancellation are swallowed
                // so the source is still disposed.
                try { _cts?.Cancel(); } catch { }
                _cts?.Dispose();
            };
        }

        private void ApplyInitialPlatform(string? rawPlatform)
        {
            if (string.IsNullOrWhiteSpace(rawPlatform))
                return;

            // The name is trimmed and lowercased, so " WebOS " selects the second radio, and an
            // unmatched name leaves the radios as they were.
            var p = rawPlatform.Trim().ToLowerInvariant();
            if (p == "tizen" || p == "samsung")
            {
                FirstPlatformRadio.IsChecked = true;
                // The handler is called directly so that the panels and SelectedTabIndex follow
                // the radio once the window has loaded.
                PlatformTab_Checked(FirstPlatformRadio, new RoutedEventArgs());
            }
            else if (p == "webos" || p == "lg-webos")
            {
                SecondPlatformRadio.IsChecked = true;
                PlatformTab_Checked(SecondPlatformRadio, new RoutedEventArgs());
            }
            else if (p == "google-tv" || p == "androidtv")
            {
                ThirdPlatformRadio.IsChecked = true;
                PlatformTab_Checked(ThirdPlatformRadio, new RoutedEventArgs());
            }
        }

        private void PopulateHostIps()
        {
            var inv = DictionaryCatalog.ClientHub.DiscoverLanAddresses();
            // Takes the first preferred LAN address, else the first local address, else a fixed
            // literal when neither list has any entry.
            var suggested = inv.PreferredLanIps.FirstOrDefault()
                         ?? inv.AllLocalIps.FirstOrDefault()
                         ?? "192.168.0.1";
            HostIpTextBox.Text = suggested;
            // The full address list is shown only when more than one local address exists.
            if (inv.AllLocalIps.Count > 1)
            {
                HostIpNoteText.Text = $"IPs detikable na tvá stroji: {string.Join(", ", inv.AllLocalIps)}\nPřipojovací URL typicky {suggested} (LAN 192.168.x nebo 10.x), ne 172.x ani 169.254.x.";
                HostIpNoteText.Visibility = Visibility.Visible;
            }
        }

        private void PlatformTab_Checked(object sender, RoutedEventArgs e)
        {
            // Calls made before load are ignored, and ApplyInitialPlatform repeats the call from
            // Loaded.
            if (!IsLoaded) return;
            if (FirstPlatformRadio.IsChecked == true)
            {
                SelectedTabIndex = 0;
                FirstTabPanel.Visibility = Visibility.Visible;
                SecondTabPanel.Visibility = Visibility.Collapsed;
                ThirdTabPanel.Visibility = Visibility.Collapsed;
                SharedTabPanel.Visibility = Visibility.Collapsed;
                TabDescriptionText.Text = "Po dokončení se aplikace otevře na TV z tvé API URL (stejné jako v Nastavení). Pokud bylo v dialogu prázdné, api/status v aplikaci offline velká big or status je offline. Stáhnutí i instalace .wgt se projeví na TV.";
            }
            else if (SecondPlatformRadio.IsChecked == true)
            {
                SelectedTabIndex = 1;
                FirstTabPanel.Visibility = Visibility.Collapsed;
                SecondTabPanel.Visibility = Visibility.Visible;
                ThirdTabPanel.Visibility = Visibility.Collapsed;
                // Only the second platform shows the shared panel.
                SharedTabPanel.Visibility = Visibility.Visible;
                TabDescriptionText.Text = "Pokud zadáš IP vaší TV do parametru www.yourdomain.com, instalace se zahájí. Po dokončení se aplikace otevře na TV (nebo nabídne tlačítko) s URL z počitového okna; v aplikaci je overlay. Pokud je hostování na své cestě, overlay je nutný, jinak na některé cestě TV bude pro neexistující už zupan guard je nastaven. Aplikace se jinak může otevřít po vypsání (VENCE) na Mac příslušné Mac. Pokud je hostování na své cestě, overlay je nutný, jinak na některé cestě TV bude pro neexistující už zupan guard je nastaven. Aplikace se jinak může otevřít po vypsání (VENCE) na Mac příslušné Mac. V 4ms má zvolit z IP dětí vašeho hotelu a předat ji do objednávky.";
            }
            else
            {
                SelectedTabIndex = 2;
                FirstTabPanel.Visibility = Visibility.Collapsed;
                SecondTabPanel.Visibility = Visibility.Collapsed;
                ThirdTabPanel.Visibility = Visibility.Visible;
                SharedTabPanel.Visibility = Visibility.Collapsed;
                TabDescriptionText.Text = "Po dokončení se aplikace otevře na Google TV výběrem PS5 Translator. Access apps must recognize that PS5 Translator is installed. Pokud se app vypřesi. Přesvědčte sa, že apps mají, uvolněna do aplikace.";
            }
        }

        private void CopyHostIp_Click(object sender, RoutedEventArgs e)
        {
            // Logs only when the text is non-blank and Clipboard2.SetText reports success.
            if (!string.IsNullOrWhiteSpace(HostIpTextBox.Text) && Clipboard2.SetText(HostIpTextBox.Text))
                AppendLog("Zkopírováno: " + HostIpTextBox.Text);
        }

        private async void Install_Click(object sender, RoutedEventArgs e)
        {
            var tvIp = TvIpTextBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(tvIp))
            {
                AppendLog("Zadej IP adresu televize, na kterou se má instalovat.");
                return;
            }

            // The button stays disabled until the finally block, so only one install runs at a
            // time and the previous token source can be disposed here.
            InstallButton.IsEnabled = false;
            LogTextBox.Clear();
            _cts?.Dispose();
            _cts = new CancellationTokenSource();

            try
            {
                string platform;
                // The branch follows SelectedTabIndex, and only the second branch passes the
                // package path from its text box.
                if (SelectedTabIndex == 0)
                {
                    platform = "tizen";
                    await new TizenPackagingService(_httpClient).ConnectAsync(tvIp, AppendLog, _cts.Token, _lanPort);
                }
                else if (SelectedTabIndex == 1)
                {
                    platform = "webos";
                    await new LocalServerClient(_httpClient).StreamLinesAsync(tvIp, PackagePathTextBox.Text, AppendLog, _cts.Token, _lanPort);
                }
                else
                {
                    platform = "google-tv";
                    await new PrivateKeyStore().RunAsync(tvIp, AppendLog, _cts.Token, _lanPort);
                }

                InstallSucceeded = true;
                InstalledPlatform = platform;

                // Exceptions from the callback are swallowed, so a failing post-install step still
                // leaves InstallSucceeded true and logs nothing.
                if (_onPostInstallAsync != null)
                {
                    try
                    {
                        await _onPostInstallAsync(platform, tvIp, AppendLog, _cts.Token);
                    }
                    catch
                    {
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Reached when the token is cancelled, for example by closing the window, while
                // the platform routine runs.
                AppendLog("Instalace byla zrušena.");
            }
            catch (Exception ex)
            {
                // Any other failure is logged by its message only.
                AppendLog("Chyba: " + ex.Message);
            }
            finally
            {
                InstallButton.IsEnabled = true;
            }
        }

        private void AppendLog(string message)
        {
            // BeginInvoke queues the write on the UI thread, so callers can log from any thread;
            // each line gets an hours:minutes:seconds stamp, and the box scrolls to the end.
            base.Dispatcher.BeginInvoke(() =>
            {
                this.LogTextBox.AppendText($"[{DateTime.Now:HH:mm:ss}] {message}" + Environment.NewLine);
                this.LogTextBox.ScrollToEnd();
            });
        }
    }
}
