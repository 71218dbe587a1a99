/*
 * Shows a modal window in one of three modes: a changelog viewer, an optional update offer, or a
 * mandatory lock that blocks the app until it is updated, unlocked or shut down. The static Show
 * methods build the window, size it over the owner, run it modally and then read its public result
 * properties. The release notes are rendered by a small line-based Markdown reader that builds WPF
 * elements and inline runs. The update button downloads or reuses a staged package and either
 * hands it to the caller through DeferredStagedUpdateToApply or applies it at once. The allowClose
 * flag must be set before any Close call, or the mandatory mode's OnClosing cancels it.
 */
using PS5Translator.Windows.Services;
using System;
using System.Net.Http;
using System.Threading;
using System.Windows;
using System.Diagnostics;
using System.Windows.Threading;
using System.Text.RegularExpressions;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using App;
using App.Composition;
using DictionaryCatalog;
using PS5Translator.Core.Dictionary;
using PS5Translator.Core.Security;
using PS5Translator.Core.Updates;
using PronounGuides;

namespace PS5Translator.Windows.Views
{
    /// <summary>
    /// Popup nativo do WPF para atualizações e changelog do aplicativo.
    /// </summary>
    public partial class AppUpdateDialogWindow : Window
    {
        /// <summary>
        /// Shared client passed in by the caller; it is used for the unlock sync, the update check
        /// and the download.
        /// </summary>
        private readonly HttpClient httpClient;
        private readonly string currentVersion;
        /// <summary>
        /// Not readonly because a successful unlock sync can replace it with the store URL from the
        /// server response.
        /// </summary>
        private string targetReleaseUrl;
        /// <summary>
        /// In mandatory mode the window cannot be closed by Escape, by a backdrop click or by
        /// OnClosing unless allowClose was set first.
        /// </summary>
        private readonly bool isMandatoryLock;
        /// <summary>
        /// Hides the update button and makes UpdateNow_Click return at once.
        /// </summary>
        private readonly bool isChangelogOnly;
        /// <summary>
        /// Passed to the unlock sync and required by it: with no release and no store, the sync
        /// step is skipped.
        /// </summary>
        private readonly ITranslationClient secretStore;

        /// <summary>
        /// Starts as the release given by the caller and may be filled later when the lock sync
        /// finds an update to offer.
        /// </summary>
        private AppReleaseInfo knownRelease;
        /// <summary>
        /// Set only for the download path of UpdateNow_Click and cleared in its finally block; it
        /// blocks re-entry and changes how Later, Escape and backdrop clicks behave.
        /// </summary>
        private bool isUpdateInProgress;
        /// <summary>
        /// Created for each download attempt and disposed in the finally block; Later_Click cancels
        /// it.
        /// </summary>
        private CancellationTokenSource currentCts;
        /// <summary>
        /// Gate read by OnClosing; each code path that closes the window on purpose sets it before
        /// calling Close.
        /// </summary>
        private bool allowClose;
        /// <summary>
        /// TickCount64 value taken when the window loads; zero until then, which turns off the key
        /// guard in Window_PreviewKeyDown.
        /// </summary>
        private long dialogShownTicks;
        /// <summary>
        /// True quando o instalador foi lançado ou quando a atualização baixada ficou pronta para
        /// ser aplicada pelo shell após o fechamento do diálogo.
        /// </summary>
        public bool UpdateLaunchedRestart { get; private set; }
        /// <summary>
        /// Set only when a staged package passes IsStagedUpdateValid; the caller then applies it
        /// after the dialog closes. It stays null when the dialog applied the package itself
        /// through ApplyStagedUpdate.
        /// </summary>
        public PS5Translator.Windows.Services.StagedWindowsUpdate DeferredStagedUpdateToApply { get; private set; }

        /// <summary>
        /// True quando o diálogo obrigatório detectou, durante a própria consulta/download, que a
        /// licença está válida/operacional e liberou cliques. O shell não deve reexecutar uma nova
        /// verificação de lease logo em seguida.
        /// </summary>
        public bool LeaseSynchronizedUnlock { get; private set; }

        /// <summary>
        /// True somente quando o usuário escolheu explicitamente fechar o aplicativo no diálogo
        /// obrigatório de atualização.
        /// </summary>
        public bool RequestedAppShutdown { get; private set; }

        /// <summary>
        /// All optional arguments default to the optional update mode; ShowMandatoryLockDialog
        /// fills the lock message, the version hint and the store URL from the entitlement status.
        /// </summary>
        public AppUpdateDialogWindow(
            HttpClient httpClient,
            string currentVersion,
            AppReleaseInfo release,
            bool isMandatoryLock = false,
            ITranslationClient secretStore = null,
            string lockReasonMessage = null,
            string targetVersionHint = null,
            string storeUrlHint = null,
            bool isChangelogOnly = false)
        {
            InitializeComponent();
            this.httpClient = httpClient;
            this.secretStore = secretStore;
            this.currentVersion = currentVersion;
            knownRelease = release;
            this.isMandatoryLock = isMandatoryLock;
            this.isChangelogOnly = isChangelogOnly;
            // Quando não há release conhecida (ex.: o lock instalado é a versão mais recente conhecida),
            // usa o storeUrl da resposta do lock como destino do botão "Atualizar agora".
            targetReleaseUrl = string.IsNullOrWhiteSpace(storeUrlHint)
                ? release?.HtmlUrl ?? "https://talvimex.github.io/PS5DubMyGames/"
                : storeUrlHint;
            // Runs after the fields are set because the presentation reads knownRelease,
            // isChangelogOnly and isMandatoryLock.
            ApplyDialogPresentation(lockReasonMessage, targetVersionHint);

            // Focus is moved only once the window has loaded, to the button that fits the mode:
            // Later (labelled Fechar) in changelog mode, Update now otherwise.
            Loaded += (_, _) =>
            {
                // Starts the short window in which Window_PreviewKeyDown swallows Enter and Space.
                dialogShownTicks = Environment.TickCount64;

                if (this.isChangelogOnly)
                {
                    laterButton.Focus();
                }
                else
                {
                    updateNowButton.Focus();
                }
            };
        }

        /// <summary>
        /// Used when no release is known, so the lock message (or an empty string) is the only
        /// content.
        /// </summary>
        private void PopulatePlainNotesMessage(string message)
        {
            changelogPanel.Children.Clear();
            AppendMarkdownBlocks(changelogPanel, message, isFirstSection: true);
        }

        /// <summary>
        /// Renders the notes for a known release; release must not be null because its properties
        /// are read without a check.
        /// </summary>
        private void PopulateFormattedChangelog(
            AppReleaseInfo release,
            string fallbackMessage,
            bool renderHistoryCardsWhenMultiple)
        {
            changelogPanel.Children.Clear();

            // Mostra os cards detalhados de cada versão apenas no contexto de changelog
            // (botão da janela de configurações). O diálogo de atualização disponível
            // continua mostrando somente a entrada da versão pendente.
            if (renderHistoryCardsWhenMultiple)
            {
                // One card per history entry is drawn only when there are at least two entries;
                // with one entry or none, the code falls through to the single ReleaseNotes text
                // below.
                var history = release.ChangelogHistory;
                if (history != null && history.Count > 1)
                {
                    for (var index = 0; index < history.Count; index++)
                    {
                        var entry = history[index];

                        if (index > 0)
                        {
                            // Divisor entre cards uma do outro
                            var divider = new Border
                            {
                                Height = 1,
                                Margin = new Thickness(0, 10, 0, 10)
                            };
                            divider.SetResourceReference(Border.BackgroundProperty, "BorderSofColorKey");
                            changelogPanel.Children.Add(divider);
                        }

                        var versionHeader = new StackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            Margin = new Thickness(0, 0, 0, 5)
                        };

                        // Header such as "v1.4.0  ·  <local short date and time>"; the "g" format
                        // uses the current culture, and the UTC time is converted to local time
                        // first.
                        var versionText = new TextBlock
                        {
                            Text = $"v{entry.Version}",
                            FontSize = 12.5,
                            FontWeight = FontWeights.SemiBold,
                            VerticalAlignment = VerticalAlignment.Center
                        };
                        versionText.SetResourceReference(TextBlock.ForegroundProperty, "PrimaryColorKey");

                        var publishedText = new TextBlock
                        {
                            Text = $"  ·  {entry.PublishedAtUtc.ToLocalTime():g}",
                            FontSize = 11.5,
                            VerticalAlignment = VerticalAlignment.Center
                        };
                        publishedText.SetResourceReference(TextBlock.ForegroundProperty, "InputPlaceholderColorKey");

                        versionHeader.Children.Add(versionText);
                        versionHeader.Children.Add(publishedText);
                        changelogPanel.Children.Add(versionHeader);

                        // An entry with blank notes still gets a body, a single placeholder
                        // bullet, so every card has content under its header.
                        var notes = string.IsNullOrWhiteSpace(entry.Notes)
                            ? "- Não há notas de alteração registradas para essa release."
                            : entry.Notes.Trim();
                        AppendMarkdownBlocks(changelogPanel, notes, isFirstSection: true);
                    }

                    return;
                }
            }

            // fallbackMessage is shown only when the release has no notes of its own; in the
            // dialog it is the lock reason text.
            var message = string.IsNullOrWhiteSpace(release.ReleaseNotes)
                ? fallbackMessage
                : release.ReleaseNotes.Trim();

            AppendMarkdownBlocks(changelogPanel, message, isFirstSection: true);
        }

        /// <summary>
        /// Reads the text line by line and adds one WPF element per non-blank line: a divider for
        /// "---", "***" or "___", a heading for lines starting with '#', a two-column grid for
        /// bullet or numbered items, and a wrapped text block otherwise. Lines are checked in that
        /// order, so a line starting with '#' is never treated as a bullet.
        /// </summary>
        private static void AppendMarkdownBlocks(Panel container, string markdown, bool isFirstSection)
        {
            // Null becomes an empty string, and CRLF and lone CR are turned into LF so that text
            // with any line ending splits the same way.
            var sourceLines = (markdown ?? string.Empty)
                .Replace("\r\n", "\n")
                .Replace('\r', '\n')
                .Split('\n');

            // needsDivider adds extra top margin to headings and paragraphs that follow earlier
            // content; all callers pass isFirstSection true, so it starts false here.
            var needsDivider = !isFirstSection && container.Children.Count > 0;

            foreach (var rawLine in sourceLines)
            {
                // Trimmed text drives the divider, heading and quote checks, while the bullet
                // regex below gets the raw line so it can measure the indent.
                var line = rawLine.Trim();
                if (string.IsNullOrEmpty(line)) continue;

                // Only the exact three-character rules count; "----" or "- - -" is not taken as a
                // divider here.
                if (line == "---" || line == "***" || line == "___")
                {
                    var divider = new Border
                    {
                        Height = 1,
                        Margin = new Thickness(0, 8, 0, 8)
                    };
                    divider.SetResourceReference(Border.BackgroundProperty, "BorderSofColorKey");
                    container.Children.Add(divider);
                    needsDivider = true;
                    continue;
                }

                // "## Fixes" becomes the heading "Fixes"; a line made only of '#' marks is
                // skipped.
                if (line.StartsWith('#'))
                {
                    var headingText = line.TrimStart('#').Trim();
                    if (string.IsNullOrEmpty(headingText)) continue;

                    var headingBlock = new TextBlock
                    {
                        FontSize = 12.8,
                        FontWeight = FontWeights.SemiBold,
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(0, needsDivider ? 9 : 0, 0, 4)
                    };
                    headingBlock.SetResourceReference(TextBlock.ForegroundProperty, "PrimaryColorKey");
                    AppendFormattedInlines(headingBlock, headingText, "PrimaryColorKey");
                    container.Children.Add(headingBlock);
                    needsDivider = true;
                    continue;
                }

                // Matches "- item", "* item", "+ item", "1. item" and "2) item", each needing
                // whitespace after the marker.
                var bulletMatch = BulletLineRegex.Match(rawLine);
                if (bulletMatch.Success)
                {
                    // A tab counts as four spaces, so one tab or two spaces make a nested item: "
                    // - sub" has indent 2 and gets the hollow marker with a 14-unit left margin.
                    var indentLevel = bulletMatch.Groups["indent"].Value
                        .Replace("\t", "    ").Length;
                    var isNested = indentLevel >= 2;
                    var itemText = bulletMatch.Groups["text"].Value.Trim();

                    var bulletRow = new Grid
                    {
                        Margin = new Thickness(isNested ? 14 : 0, 2, 0, 2)
                    };
                    bulletRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
                    bulletRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                    var marker = new TextBlock
                    {
                        Text = isNested ? "◦" : "•",
                        FontSize = 12.5,
                        LineHeight = 19,
                        VerticalAlignment = VerticalAlignment.Top
                    };
                    marker.SetResourceReference(TextBlock.ForegroundProperty, "InputPlaceholderColorKey");
                    Grid.SetColumn(marker, 0);

                    var content = new TextBlock
                    {
                        FontSize = 12.5,
                        LineHeight = 19,
                        TextWrapping = TextWrapping.Wrap
                    };
                    content.SetResourceReference(TextBlock.ForegroundProperty, "TextColorKey");
                    AppendFormattedInlines(content, itemText, "TextColorKey");
                    Grid.SetColumn(content, 1);

                    bulletRow.Children.Add(marker);
                    bulletRow.Children.Add(content);
                    container.Children.Add(bulletRow);
                    needsDivider = true;
                    continue;
                }

                // A quote line such as "> note" loses its leading '>' marks and is drawn as a
                // normal paragraph.
                var plain = line.StartsWith('>') ? line.TrimStart('>').Trim() : line;

                var regularBlock = new TextBlock
                {
                    FontSize = 12.5,
                    LineHeight = 19,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, needsDivider ? 4 : 0, 0, 3)
                };
                regularBlock.SetResourceReference(TextBlock.ForegroundProperty, "TextColorKey");
                AppendFormattedInlines(regularBlock, plain, "TextColorKey");
                container.Children.Add(regularBlock);
                needsDivider = true;
            }
        }

        /// <summary>
        /// indent captures the leading whitespace and text captures everything after the marker and
        /// its spaces; the text group needs at least one character.
        /// </summary>
        private static readonly Regex BulletLineRegex = new Regex(
            @"^(?<indent>\s*)(?:[-*+]|\d+[.)])\s+(?<text>.+)$",
            RegexOptions.Compiled);

        /// <summary>
        /// Three alternatives are tried at each position: "**text**", a single-asterisk span that
        /// is not touching a word character or another asterisk, and a backtick span. None of them
        /// can span a line break or be nested.
        /// </summary>
        private static readonly Regex InlineFormattingRegex = new Regex(
            @"(?:\*\*(?<bold1>[^*\r\n]+?)\*\*|(?<![\w*])\*(?!\*)(?<italic>[^*\r\n]+?)(?<!\*)\*(?!\*)|`(?<code>[^`\r\n]+?)`)",
            RegexOptions.Compiled);

        /// <summary>
        /// Splits text into runs: plain text between matches becomes plain runs, and each match
        /// becomes a styled run. For "Fix **crash** in `app`" the runs are "Fix ", "crash", " in "
        /// and "app".
        /// </summary>
        private static void AppendFormattedInlines(
            TextBlock target,
            string text,
            string primaryForegroundKey)
        {
            var lastIndex = 0;

            foreach (Match match in InlineFormattingRegex.Matches(text))
            {
                // Adds the plain text between the end of the last match and the start of this one,
                // if any.
                if (match.Index > lastIndex)
                {
                    target.Inlines.Add(new Run(text.Substring(lastIndex, match.Index - lastIndex)));
                }

                if (match.Groups["bold1"].Success)
                {
                    var bold = new Run(match.Groups["bold1"].Value)
                    {
                        FontWeight = FontWeights.SemiBold
                    };
                    bold.SetResourceReference(TextElement.ForegroundProperty, "PrimaryColorKey");
                    target.Inlines.Add(bold);
                }
                else if (match.Groups["italic"].Success)
                {
                    var italic = new Run(match.Groups["italic"].Value)
                    {
                        FontFamily = new FontFamily("Consolas, Cascadia Mono, 'Source Code Pro', monospace"),
                        FontSize = 11.5
                    };
                    italic.SetResourceReference(TextElement.ForegroundProperty, "PrimaryColorKey");
                    target.Inlines.Add(italic);
                }
                else if (match.Groups["code"].Success)
                {
                    var code = new Run(match.Groups["code"].Value)
                    {
                        FontWeight = FontWeights.SemiBold
                    };
                    code.SetResourceReference(TextElement.ForegroundProperty, primaryForegroundKey);
                    target.Inlines.Add(code);
                }

                // Moves past the whole match, markers included, so the asterisks and backticks
                // never appear in the output.
                lastIndex = match.Index + match.Length;
            }

            // Adds any plain text after the last match; with no matches at all this adds the whole
            // string as one run.
            if (lastIndex < text.Length)
            {
                target.Inlines.Add(new Run(text.Substring(lastIndex)));
            }
        }

        /// <summary>
        /// Optional update entry point; the returned pair tells the caller whether a restart was
        /// started or prepared and which staged package, if any, it must apply.
        /// </summary>
        public static (bool restartingForUpdate, PS5Translator.Windows.Services.StagedWindowsUpdate pendingApply) ShowUpdateDialog(
            Window owner,
            HttpClient httpClient,
            string currentVersion,
            AppReleaseInfo release)
        {
            var dialog = new AppUpdateDialogWindow(httpClient, currentVersion, release);
            AttachOwnerBounds(dialog, owner);
            dialog.ShowDialog();
            return (dialog.UpdateLaunchedRestart, dialog.DeferredStagedUpdateToApply);
        }

        /// <summary>
        /// Read-only mode: no result is returned because the window offers no update action.
        /// </summary>
        public static void ShowChangelogDialog(Window owner, HttpClient httpClient, string currentVersion, AppReleaseInfo release)
        {
            var dialog = new AppUpdateDialogWindow(httpClient, currentVersion, release, isChangelogOnly: true);
            AttachOwnerBounds(dialog, owner);
            dialog.ShowDialog();
        }

        /// <summary>
        /// Blocking entry point: besides the update results, it reports whether the sync found the
        /// license unlocked and whether the user chose to close the app.
        /// </summary>
        public static (bool restartingForUpdate, PS5Translator.Windows.Services.StagedWindowsUpdate pendingApply, bool leaseUnlocked, bool requestedAppShutdown) ShowMandatoryLockDialog(
            Window owner,
            HttpClient httpClient,
            ITranslationClient secretStore,
            string currentVersion,
            AppReleaseInfo knownRelease,
            PS5Translator.Core.Security.RuntimeEntitlementStatus status)
        {
            // The latest version is preferred as the title hint, and the required minimum is used
            // when the status has no latest version.
            var dialog = new AppUpdateDialogWindow(
                httpClient,
                currentVersion,
                knownRelease,
                isMandatoryLock: true,
                secretStore: secretStore,
                lockReasonMessage: status.Message,
                targetVersionHint: status.LatestVersion ?? status.RequiredMinVersion,
                storeUrlHint: status.StoreUrl);
            AttachOwnerBounds(dialog, owner);
            dialog.ShowDialog();
            return (dialog.UpdateLaunchedRestart, dialog.DeferredStagedUpdateToApply, dialog.LeaseSynchronizedUnlock, dialog.RequestedAppShutdown);
        }

        /// <summary>
        /// Makes the dialog cover the owner window exactly when the owner is loaded and larger than
        /// 100 by 100 units; otherwise it is centred on the screen at 580 by 480.
        /// </summary>
        private static void AttachOwnerBounds(AppUpdateDialogWindow dlg, Window owner)
        {
            // The size check keeps tiny or not yet measured owners from giving a dialog that is
            // too small.
            if (owner != null && owner.IsLoaded && owner.ActualWidth > 100 && owner.ActualHeight > 100)
            {
                dlg.Owner = owner;
                dlg.WindowStartupLocation = WindowStartupLocation.Manual;
                try
                {
                    // PointToScreen returns device pixels, so each value is divided by the DPI
                    // scale to get WPF units: a top-left at 300 pixels on a 150% display gives
                    // Left 200.
                    var screenTopLeft = owner.PointToScreen(new Point(0, 0));
                    var dpi = VisualTreeHelper.GetDpi(owner);
                    dlg.Left = screenTopLeft.X / dpi.DpiScaleX;
                    dlg.Top = screenTopLeft.Y / dpi.DpiScaleY;
                    dlg.Width = owner.ActualWidth;
                    dlg.Height = owner.ActualHeight;
                }
                catch
                {
                    dlg.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    dlg.Width = 580;
                    dlg.Height = 480;
                }
            }
            else
            {
                dlg.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                dlg.Width = 580;
                dlg.Height = 480;
            }
        }

        /// <summary>
        /// In mandatory mode any close that did not go through a path setting allowClose, such as
        /// Alt+F4 or the system close button, is cancelled.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            if (isMandatoryLock && !allowClose)
            {
                e.Cancel = true;
                return;
            }

            base.OnClosing(e);
        }

        /// <summary>
        /// Runs the whole update: it reuses a staged package, may sync the lock state, falls back
        /// to the release page when nothing can be downloaded, then downloads and either hands off
        /// or applies the package. Errors and cancellation are shown inline and the window stays
        /// open.
        /// </summary>
        private async void UpdateNow_Click(object sender, RoutedEventArgs e)
        {
            // Also guards against a repeat click while a download is running, because the button
            // is disabled only on the download path.
            if (isUpdateInProgress || isChangelogOnly) return;

            if (knownRelease != null)
            {
                // Se este mesmo artefato já foi baixado antes, reaproveita o pacote preparado
                // em vez de baixá-lo novamente.
                var cached = AppUpdater.GetStagedUpdate();
                // Reuse needs a staged package whose version equals the release version, compared
                // without regard to case, so "V2.0" matches "v2.0".
                if (cached != null && string.Equals(cached.Version, knownRelease.Version, StringComparison.OrdinalIgnoreCase))
                {
                    // A valid package is not applied here: it is handed to the caller through
                    // DeferredStagedUpdateToApply and applied after the dialog closes.
                    if (AppUpdater.IsStagedUpdateValid(cached))
                    {
                        DeferredStagedUpdateToApply = cached;
                        UpdateLaunchedRestart = true;
                        allowClose = true;
                        DialogResult = true;
                        Close();
                        return;
                    }

                    // For a package that fails the validity check, the code tries to apply it
                    // directly; on failure it shows the message and does not download again.
                    var cachedApply = AppUpdater.ApplyStagedUpdate(cached, true);
                    if (cachedApply.LaunchedRestart)
                    {
                        UpdateLaunchedRestart = true;
                        allowClose = true;
                        DialogResult = true;
                        Close();
                        return;
                    }

                    ShowError(cachedApply.Message);
                    return;
                }
            }

            // From here the Later button acts as Cancel in optional mode, and Escape and backdrop
            // clicks are ignored until the finally block runs.
            isUpdateInProgress = true;
            currentCts = new CancellationTokenSource();

            errorText.Visibility = Visibility.Collapsed;
            progressPanel.Visibility = Visibility.Visible;
            progressBar.IsIndeterminate = true;
            progressBytesText.Text = "";
            stageMessageText.Text = "Aguardando resposta do instalador...";
            updateNowButton.IsEnabled = false;
            statusText.Text = "Conectando ao GitHub seguro da Zenberia's Dub com verificação criptográfica ativa...";

            if (!isMandatoryLock)
            {
                laterButton.Content = "Cancelar";
            }

            try
            {
                // Antes de buscar o release, sincronizamos o status de desbloqueio do app.
                // Se o lock foi solto remotamente enquanto a janela estava aberta, fechamos a modal
                // para destrancar o app sem forçar o download.
                if (isMandatoryLock && knownRelease == null && secretStore != null)
                {
                    stageMessageText.Text = "Sincronizando estado operacional legítimo do app remoto...";
                    var remote = new LicenseUnlockClient(httpClient);
                    // The sync runs only in mandatory mode with no known release; it can unlock
                    // the app, point to a new store URL or explain why the version is blocked.
                    var unlockResult = await remote.UnlockWithRequestAsync(secretStore, currentVersion, currentCts.Token, true);

                    // A blank store URL keeps the earlier destination for OpenReleasePage.
                    if (!string.IsNullOrWhiteSpace(unlockResult.StoreUrl))
                    {
                        targetReleaseUrl = unlockResult.StoreUrl;
                    }

                    stageMessageText.Text = "Buscando nova versão exata oferecida pelo GitHub oficial com verificação SHA256 assinada e integral...";
                    var check = await AppUpdater.CheckForUpdateAsync(httpClient, currentCts.Token);

                    // When an update exists, the dialog adopts that release and redraws its title,
                    // status and notes, then goes on to the download below in the same click.
                    if (check.HasUpdate && check.Release != null)
                    {
                        knownRelease = check.Release;
                        ApplyDialogPresentation(unlockResult.Message, check.LatestVersion);
                    }
                    else
                    {
                        // Se o sistema informou desbloqueio positivo na sincronia, liberamos o app imediatamente.
                        if (unlockResult.Success)
                        {
                            // The app is released only if the server reported success and the
                            // local entitlement state also reads as unlocked; otherwise the dialog
                            // stays open with an error.
                            var state = EntitlementManager.GetEntitlementStatus(null);
                            if (state.IsUnlocked)
                            {
                                LeaseSynchronizedUnlock = true;
                                allowClose = true;
                                DialogResult = true;
                                Close();
                                return;
                            }
                        }

                        // This message names the latest version, or the minimum required one when
                        // no latest version is given.
                        if (unlockResult.ForceUpdateRequired)
                        {
                            ShowError($"O aplicativo da sua versão atual ({currentVersion}) foi bloqueado pelo administrador remoto. O instalador da versão atual foi removido dos servidores para segurança, impedindo a instalação silenciosa contínua. Visite a página de lançamentos: {unlockResult.LatestVersion ?? unlockResult.MinRequiredVersion}. Acesse: https://github.com/talvimex/PS5DubMyGames/releases");
                            return;
                        }

                        ShowError(unlockResult.Message);
                        return;
                    }
                }

                // With no release, or a release with no preferred asset and nothing staged, there
                // is nothing to download, so the release page is opened instead.
                if (knownRelease == null || (knownRelease.PreferredAsset == null && AppUpdater.GetStagedUpdate() == null))
                {
                    // The optional dialog closes after opening the page, while the mandatory one
                    // stays open and only notes that the page was opened.
                    OpenReleasePage();
                    if (!isMandatoryLock)
                    {
                        allowClose = true;
                        Close();
                    }
                    else
                    {
                        ShowError("Abrimos o site oficial.");
                    }
                    return;
                }

                progressBar.IsIndeterminate = false;
                progressBar.Value = 0;
                progressBytesText.Text = "0 MB";
                stageMessageText.Text = "Preparando download o arquivo...";

                // Progress is created on the UI thread, so its callbacks run there and
                // UpdateDownloadPresentation can touch controls directly.
                var standardProgress = new Progress<FileDownloadProgress>(UpdateDownloadPresentation);

                var (ok, message, staged) = await AppUpdater.DownloadUpdateAsync(
                    httpClient,
                    knownRelease,
                    standardProgress,
                    currentCts.Token);

                if (!ok || staged == null)
                {
                    ShowError(message);
                    return;
                }
                // Same hand-off as the cached path: a valid package goes to the caller and the
                // dialog closes with a restart flag.
                if (AppUpdater.IsStagedUpdateValid(staged))
                {
                    DeferredStagedUpdateToApply = staged;
                    UpdateLaunchedRestart = true;
                    allowClose = true;
                    DialogResult = true;
                    Close();
                    return;
                }
                // Fallback for a package that fails the validity check; the dialog closes only if
                // the apply step reports that it started a restart.
                var standardApply = AppUpdater.ApplyStagedUpdate(staged, true);
                if (standardApply.LaunchedRestart)
                {
                    UpdateLaunchedRestart = true;
                    allowClose = true;
                    DialogResult = true;
                    Close();
                }
                else
                {
                    ShowError(standardApply.Message);
                }
            }
            catch (OperationCanceledException)
            {
                ShowError("A atualização foi cancelada.");
            }
            catch (Exception ex)
            {
                ShowError($"Ocorreu um erro inesperado: {ex.Message}");
            }
            finally
            {
                // Runs on every exit, including after Close, so the flags, the token source and
                // the button and label texts go back to their idle state.
                isUpdateInProgress = false;
                currentCts?.Dispose();
                currentCts = null;
                updateNowButton.IsEnabled = true;
                // knownRelease is read again here because the lock sync may have filled it during
                // this click.
                statusText.Text = isMandatoryLock
                    ? knownRelease != null
                        ? "Atualização obrigatória disponível."
                        : "Esta versão do aplicativo foi bloqueada."
                    : "Uma nova versão está disponível para instalação.";
                laterButton.Content = isMandatoryLock ? "Fechar PS5 DubMyGames" : "Atualizar depois";
                progressBar.IsIndeterminate = false;
            }
        }

        /// <summary>
        /// The progress panel stays visible; only the bar's indeterminate animation is stopped.
        /// </summary>
        private void ShowError(string msg)
        {
            errorText.Text = msg;
            errorText.Visibility = Visibility.Visible;
            progressBar.IsIndeterminate = false;
        }

        private void OpenGithub_Click(object sender, RoutedEventArgs e)
        {
            OpenReleasePage();
        }

        /// <summary>
        /// Prefers the release's own page and uses targetReleaseUrl only when the release has no
        /// URL.
        /// </summary>
        private void OpenReleasePage()
        {
            try
            {
                // UseShellExecute lets the operating system open the URL with its default handler;
                // any failure is ignored and leaves the dialog as it was.
                Process.Start(new ProcessStartInfo()
                {
                    FileName = !string.IsNullOrWhiteSpace(knownRelease?.HtmlUrl) ? knownRelease.HtmlUrl : targetReleaseUrl,
                    UseShellExecute = true
                });
            }
            catch { }
        }

        /// <summary>
        /// Its role depends on the state: it cancels a running optional download, closes the whole
        /// app in mandatory mode, and otherwise dismisses the dialog.
        /// </summary>
        private void Later_Click(object sender, RoutedEventArgs e)
        {
            // It only cancels and returns; the awaited download then throws
            // OperationCanceledException, which shows the cancelled message, and the dialog stays
            // open.
            if (isUpdateInProgress && !isMandatoryLock)
            {
                currentCts?.Cancel();
                return;
            }

            // Close alone would return control to the caller, so Shutdown is also called;
            // RequestedAppShutdown tells the caller this exit was chosen by the user.
            if (isMandatoryLock)
            {
                currentCts?.Cancel();
                RequestedAppShutdown = true;
                allowClose = true;
                Close();
                Application.Current?.Shutdown();
                return;
            }

            allowClose = true;
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Clicking outside the card dismisses only an idle optional dialog.
        /// </summary>
        private void Backdrop_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (isUpdateInProgress || isMandatoryLock) return;

            allowClose = true;
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Marking the event handled stops the bubbling mouse event here, so it does not reach
        /// handlers on elements that contain the card.
        /// </summary>
        private void DialogCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// Uses the preview event so the key is stopped before the focused button can react to it.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key is Key.Enter or Key.Space)
            {
                // Within 450 ms of loading, Enter and Space are swallowed, so a key press that
                // arrives as the dialog appears cannot activate the focused button.
                if (dialogShownTicks > 0 && Environment.TickCount64 - dialogShownTicks < 450)
                {
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Escape acts like Later only for an idle optional dialog; in the other cases it is
        /// swallowed and does nothing.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                if (isMandatoryLock || isUpdateInProgress)
                {
                    e.Handled = true;
                    return;
                }

                allowClose = true;
                DialogResult = false;
                Close();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Called on the UI thread for each download progress report from DownloadUpdateAsync.
        /// </summary>
        private void UpdateDownloadPresentation(FileDownloadProgress progress)
        {
            // The pattern is false for a null total and for zero, so both show the indeterminate
            // bar with just the bytes received.
            if (progress.TotalBytes is > 0)
            {
                progressBar.IsIndeterminate = false;
                progressBar.Value = progress.Percent;
                // The "0" format rounds to a whole number: 42.6 is shown as "43%".
                progressBytesText.Text = $"{progress.Percent:0}%";
                stageMessageText.Text = string.Concat(
                    progress.StageMessage,
                    "  •  ",
                    DictionaryCatalogEntry.FormatBytes(progress.BytesReceived),
                    " / ",
                    DictionaryCatalogEntry.FormatBytes(progress.TotalBytes.Value));
                return;
            }

            progressBar.IsIndeterminate = true;
            progressBytesText.Text = DictionaryCatalogEntry.FormatBytes(progress.BytesReceived);
            stageMessageText.Text = progress.StageMessage;
        }

        /// <summary>
        /// Fills the texts, the changelog and the buttons for the dialog's mode: changelog only,
        /// mandatory lock (with or without a known release) or an optional update. Called from the
        /// constructor and again when a lock sync finds a release to offer.
        /// </summary>
        private void ApplyDialogPresentation(string lockReasonMessage, string targetVersionHint)
        {
            // The release version takes precedence over the hint; the hint matters only when no
            // release is known yet.
            string version = knownRelease?.Version ?? targetVersionHint;
            // A leading 'v' or 'V' is removed before one is added back, so "v1.2" and "1.2" both
            // give " v1.2", and a blank version gives no label at all.
            string versionLabel = string.IsNullOrWhiteSpace(version) ? string.Empty : " v" + version.TrimStart('v', 'V');

            if (isChangelogOnly)
            {
                Title = titleText.Text = "Novidades" + versionLabel;
                subtitleText.Text = "Versão atual: " + currentVersion;
                detailText.Visibility = Visibility.Collapsed;
                updateNowButton.Visibility = Visibility.Collapsed;
                laterButton.Content = "Fechar";
                statusText.Text = string.Empty;
            }
            else if (isMandatoryLock)
            {
                // Without a release the title only says the version is blocked, since there is no
                // version to offer.
                Title = titleText.Text = knownRelease != null ? "Atualização obrigatória" + versionLabel : "Versão bloqueada";
                subtitleText.Text = "Versão atual: " + currentVersion;
                detailText.Text = lockReasonMessage ?? string.Empty;
                detailText.Visibility = string.IsNullOrWhiteSpace(lockReasonMessage) ? Visibility.Collapsed : Visibility.Visible;
                laterButton.Content = "Fechar PS5 DubMyGames";
                statusText.Text = knownRelease != null
                    ? "Atualização obrigatória disponível."
                    : "Esta versão do aplicativo foi bloqueada.";
                // The status dot is recoloured only in this branch; the other branches leave it as
                // it is.
                statusDot.Fill = System.Windows.Media.Brushes.OrangeRed;
            }
            else
            {
                Title = titleText.Text = "Nova versão disponível" + versionLabel;
                subtitleText.Text = "Versão atual: " + currentVersion;
                detailText.Visibility = Visibility.Collapsed;
                statusText.Text = "Uma nova versão está disponível para instalação.";
            }

            // The history cards are shown only for the changelog; an update shows its own notes.
            if (knownRelease != null)
            {
                PopulateFormattedChangelog(knownRelease, lockReasonMessage ?? string.Empty, renderHistoryCardsWhenMultiple: isChangelogOnly);
            }
            else
            {
                PopulatePlainNotesMessage(lockReasonMessage ?? string.Empty);
            }
        }
    }
}
