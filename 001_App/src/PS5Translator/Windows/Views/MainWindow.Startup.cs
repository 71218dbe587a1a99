using System;
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using App;
using App.Composition;
using App.LiveSession;
using Messaging;
using PronounGuides;
using PS5Translator.Core.Caching;

namespace PS5Translator.Windows.Views
{
    /// <summary>
    /// The window's start: the services it holds for its lifetime, its view, its handlers, and the
    /// modules that MainWindowBinder.InitializeWindow creates. Also the handlers that the view
    /// connects (MainWindow.Generated.cs) and that no other part holds; each hands its job to the
    /// module that does it.
    /// </summary>
    public partial class MainWindow
    {
        public MainWindow() : this(string.Empty)
        {
        }

        /// <summary>
        /// Services first, then the view, then the handlers, then the binder. Each step uses what
        /// the earlier ones made.
        /// </summary>
        public MainWindow(string startupArgument)
        {
            EventBus = new EventBus();
            ImageCache = new JsonFileStore();
            // API calls and downloads each get their own client, so timeout or default headers set
            // on one never reach the other.
            ApiClient = new HttpClient();
            DownloadClient = new HttpClient();
            // Every store path below sits under this folder, so ConfigPath has to be set before
            // any of them is built.
            ConfigPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), EmbeddedResourceStore.Lookup(124, 3521, 13, -1200436743));
            OcrEngine = new NativeOcrEngine(null, deferInit: true);
            LocalDictionary = new CompositeDictionary();
            // Status text and learned-guide notices go back through these window callbacks.
            PronounResolver = new PronounResolver(Path.Combine(ConfigPath, "pronoun_guides"), SetStatusAndLog, NotifyPronounGuideLearned);
            TranslationMemory = new TranslationMemoryStore(Path.Combine(ConfigPath, "translation_memory.db"));
            HotkeyService = new ConversionService();
            gamepad = new GameRegistry();
            DictionarySettings = new SettingsStore(Path.Combine(ConfigPath, "dictionary_settings.json"));
            DependencyInstaller = new DependencyInstaller();
            VoiceRuntimeInstaller = new VoiceRuntimeInstaller(Path.Combine(ConfigPath, "voice_runtime"), null, EventBus);
            // Needs ApiClient and both installers, so it must come after them. The key, LAN server
            // and localizer are passed as methods, so they are read on each call, not fixed here.
            SubtitleSpeaker = new SubtitleSpeaker(ApiClient, DependencyInstaller, VoiceRuntimeInstaller, GetGeminiApiKey, GetActiveLanServer, GetLocalizer);
            InitializeComponent();
            Loaded += MainWindow_Loaded;
            Closing += OnClosing;
            Deactivated += OnWindowDeactivated;
            StateChanged += OnWindowStateChanged;
            LocationChanged += OnPopupsCloseRequested;
            IsVisibleChanged += OnThemeDependencyChanged;
            SourceInitialized += OnDarkTitleBarRequested;
            // ThemesPage is an element of the view and is null until InitializeComponent has run.
            // Subscribing above that call would throw.
            ThemesPage.VisualThemeSelected += PageThemes_VisualThemeSelected;
            ThemesPage.ThemePackStatusReported += PageThemes_ThemePackStatusReported;
            // The key boxes' paste: the module reads the box from the sender.
            DataObject.AddPastingHandler(this, (sender, e) => OnPreviewPaste(e.Source, e));
            // Runs last, so the services and the view's named elements already exist when the
            // binder gets the window.
            MainWindowBinder.InitializeWindow(this, startupArgument);
        }

        // Window chrome.
        private void MinimizeWindow_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

        private void MaxRestoreWindow_Click(object sender, RoutedEventArgs e)
            => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

        private void CloseWindow_Click(object sender, RoutedEventArgs e) => Close();

        private void HeaderDragZone_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A double-click on the header toggles maximize instead of starting a drag.
            if (e.ClickCount == 2)
            {
                MaxRestoreWindow_Click(sender, e);
                return;
            }
            // DragMove needs the left button held; this handler runs on that press.
            DragMove();
        }

        /// <summary>
        /// Studio is null until the binder creates it, and the call is skipped until then.
        /// </summary>
        private void MainWindow_SizeChanged(object sender, SizeChangedEventArgs e) => Studio?.Controller.RefreshThemeVisuals();

        // Navigation: the pages follow the checked radio.
        private void Nav_Checked(object sender, RoutedEventArgs e) => UpdateContextualVisibility();

        private void AppearanceSubTab_Checked(object sender, RoutedEventArgs e) => UpdateContextualVisibility();

        // Game identification (manual search and the auto-detect prompt): CatalogPresenter.
        private void ActiveGameHeader_Click(object sender, RoutedEventArgs e) => CatalogPresenter?.RefreshIdentityPanel();

        private void ApplyManualGame_Click(object sender, RoutedEventArgs e) => CatalogPresenter?.SelectGame(ManualGameInputBox.Text);

        private void ClearManualGame_Click(object sender, RoutedEventArgs e) => CatalogPresenter?.ResetGameSelection();

        private void ConfirmPromptGame_Click(object sender, RoutedEventArgs e) => CatalogPresenter?.SelectGame(PromptGameInputBox.Text);

        /// <summary>
        /// Rejecting the detected game re-runs the catalog update; no game is selected here.
        /// </summary>
        private void RejectAutoGame_Click(object sender, RoutedEventArgs e) => CatalogPresenter?.RunCatalogUpdate(true);

        private void DismissGamePrompt_Click(object sender, RoutedEventArgs e) => CatalogPresenter?.ReevaluatePrompt();

        /// <summary>
        /// The sender is passed on so the presenter can read the checkbox itself.
        /// </summary>
        private void AutoStyleByGameCheck_Changed(object sender, RoutedEventArgs e) => CatalogPresenter?.OnPresenceToggleChanged(sender);

        /// <summary>
        /// The manual box pairs with the toolbar popup and list, the prompt box with the filter
        /// popup and list. Swapping them shows suggestions under the wrong box.
        /// </summary>
        private void ManualGameInputBox_TextChanged(object sender, TextChangedEventArgs e)
            => CatalogPresenter?.RefreshAutocomplete((TextBox)sender, ThemesToolbarPopup, ThemesToolbarPopupList);

        private void ManualGameInputBox_PreviewKeyDown(object sender, KeyEventArgs e)
            => CatalogPresenter?.OnSearchKeyDown(e, (TextBox)sender, ThemesToolbarPopup, ThemesToolbarPopupList);

        private void ManualGameInputBox_GotFocus(object sender, RoutedEventArgs e) => CatalogPresenter?.RefreshSearchFocus();

        private void ManualGameInputBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) => CatalogPresenter?.RefreshSearchFocus();

        private void ManualGameInputBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) => CatalogPresenter?.CloseSearchPopupsIfUnfocused();

        private void ManualGameAcList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) => CatalogPresenter?.OnSuggestionMouseDown(e);

        private void PromptGameInputBox_TextChanged(object sender, TextChangedEventArgs e)
            => CatalogPresenter?.RefreshAutocomplete((TextBox)sender, FilterPopup, FilterList);

        private void PromptGameInputBox_PreviewKeyDown(object sender, KeyEventArgs e)
            => CatalogPresenter?.OnSearchKeyDown(e, (TextBox)sender, FilterPopup, FilterList);

        private void PromptGameInputBox_GotFocus(object sender, RoutedEventArgs e) => CatalogPresenter?.RefreshPromptFocus();

        private void PromptGameInputBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) => CatalogPresenter?.RefreshPromptFocus();

        private void PromptGameInputBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) => CatalogPresenter?.CloseSuggestionPopupsIfUnfocused();

        private void PromptGameAcList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) => CatalogPresenter?.OnSuggestionMouseDown(e);

        // Dictionaries (local and remote packs): CatalogPresenter.
        private async void CheckRemoteDictionaries_Click(object sender, RoutedEventArgs e)
        {
            // An exception from the awaited call surfaces on the UI dispatcher; nothing here
            // catches it.
            if (CatalogPresenter != null) await CatalogPresenter.LoadRemoteCatalogAsync(false);
        }

        private async void OpenRemoteDictStoreFromPill_Click(object sender, RoutedEventArgs e)
        {
            // Checking the radio switches to the connection page before the catalog starts
            // loading.
            SidebarConnectionRadio.IsChecked = true;
            if (CatalogPresenter != null) await CatalogPresenter.LoadRemoteCatalogAsync(true);
        }

        private void JumpToDictionaryPsn_Click(object sender, RoutedEventArgs e) => SidebarConnectionRadio.IsChecked = true;

        private async void DeleteActiveDictionary_Click(object sender, RoutedEventArgs e)
        {
            if (CatalogPresenter != null) await CatalogPresenter.DeleteSelectedDictionaryAsync();
        }

        private async void UnloadActiveDictionary_Click(object sender, RoutedEventArgs e)
        {
            if (CatalogPresenter != null) await CatalogPresenter.ClearSelectionAsync();
        }

        private void OpenUserDictionariesFolder_Click(object sender, RoutedEventArgs e) => CatalogPresenter?.OpenDictionaryFolder();

        private async void SyncDeltaPacks_Click(object sender, RoutedEventArgs e)
        {
            if (CatalogPresenter != null) await CatalogPresenter.RunDeltaSyncAsync();
        }

        private void ShareCommunitySource_Changed(object sender, RoutedEventArgs e) => CatalogPresenter?.OnCommunitySourcesToggled();

        // PSN presence: CatalogPresenter.
        private void PsnPresenceAutoSwitch_Changed(object sender, RoutedEventArgs e) => CatalogPresenter?.OnRemotePlayToggled();

        private void PsnPresenceLogin_Click(object sender, RoutedEventArgs e) => CatalogPresenter?.ShowPsnSignInModal();

        private async void PsnPresenceCheckNow_Click(object sender, RoutedEventArgs e)
        {
            if (CatalogPresenter != null) await CatalogPresenter.ConnectPresenceAsync();
        }

        private async void PsnPresenceLogout_Click(object sender, RoutedEventArgs e)
        {
            if (CatalogPresenter != null) await CatalogPresenter.ReconnectPresenceAsync();
        }

        private async void PsnResetBoth_Click(object sender, RoutedEventArgs e)
        {
            if (CatalogPresenter != null) await CatalogPresenter.SyncPsnAccountAsync();
        }

        // Self-update: UpdateManager.
        private async void CheckUpdate_Click(object sender, RoutedEventArgs e)
        {
            if (Updates != null) await Updates.CheckForUpdatesAsync(false, false, true);
        }

        // Opens the update dialog for the release being downloaded or staged.
        private void OpenUpdateDialog_Click(object sender, RoutedEventArgs e) => Updates?.ReportStatus();

        // Shows the release notes of the running version (or of the latest release seen).
        private async void ViewCurrentChangelog_Click(object sender, RoutedEventArgs e)
        {
            if (Updates != null) await Updates.CheckForUpdateAndNotifyAsync();
        }
    }
}
