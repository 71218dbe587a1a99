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

        public MainWindow(string startupArgument)
        {
            Localization = new EventBus();
            ImageCache = new JsonFileStore();
            ApiClient = new HttpClient();
            DownloadClient = new HttpClient();
            ConfigPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), EmbeddedResourceStore.Lookup(124, 3521, 13, -1200436743));
            Resolver = new NativeOcrEngine(null, deferInit: true);
            Patcher = new CompositeDictionary();
            Fetcher = new PronounResolver(Path.Combine(ConfigPath, "pronoun_guides"));
            Scheduler = new TranslationMemoryStore(Path.Combine(ConfigPath, "translation_memory.db"));
            Converter = new ConversionService();
            gameRegistry = new GameRegistry();
            Database = new LocalDatabase();
            Notifier = new DependencyInstaller();
            Locator = new VoiceRuntimeInstaller(Path.Combine(ConfigPath, EmbeddedResourceStore.Lookup(2743, 87174, 19, -46890615)), null, Localization);
            Validator = new SubtitleSpeaker();
            InitializeComponent();
            Loaded += MainWindow_Loaded;
            Closing += OnClosing;
            Deactivated += OnWindowDeactivated;
            StateChanged += OnWindowStateChanged;
            SourceInitialized += OnDarkTitleBarRequested;
            DataObject.AddPastingHandler(this, OnPreviewPaste);
            MainWindowBinder.InitializeWindow(this, startupArgument);
        }

        // Window chrome.
        private void MinimizeWindow_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

        private void MaxRestoreWindow_Click(object sender, RoutedEventArgs e)
            => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

        private void CloseWindow_Click(object sender, RoutedEventArgs e) => Close();

        private void HeaderDragZone_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount == 2)
            {
                MaxRestoreWindow_Click(sender, e);
                return;
            }
            DragMove();
        }

        private void MainWindow_SizeChanged(object sender, SizeChangedEventArgs e) => PrimaryView?.Layout.Refresh();

        // Navigation: the pages follow the checked radio.
        private void Nav_Checked(object sender, RoutedEventArgs e) => UpdateContextualVisibility();

        private void AppearanceSubTab_Checked(object sender, RoutedEventArgs e) => UpdateContextualVisibility();

        // Game identification (manual search and the auto-detect prompt): CatalogPresenter.
        private void ActiveGameHeader_Click(object sender, RoutedEventArgs e) => Profile?.Catalog.RefreshIdentityPanel();

        private void ApplyManualGame_Click(object sender, RoutedEventArgs e) => Profile?.Catalog.RunCatalogUpdate(false);

        private void ClearManualGame_Click(object sender, RoutedEventArgs e) => Profile?.Catalog.ResetGameSelection();

        private void ConfirmPromptGame_Click(object sender, RoutedEventArgs e) => Profile?.Catalog.RunCatalogUpdate(true);

        private void RejectAutoGame_Click(object sender, RoutedEventArgs e) => Profile?.Catalog.SetPromptDismissed(Profile.Catalog.PsnAutoSwitchEnabled, false);

        private void DismissGamePrompt_Click(object sender, RoutedEventArgs e) => Profile?.Catalog.SetPromptDismissed(Profile.Catalog.PsnAutoSwitchEnabled, true);

        private void AutoStyleByGameCheck_Changed(object sender, RoutedEventArgs e) => PrimaryView?.Coordinator.ApplyActiveGame();

        private void ManualGameInputBox_TextChanged(object sender, TextChangedEventArgs e)
            => Profile?.Catalog.RefreshAutocomplete((TextBox)sender, ThemesToolbarPopup, ThemesToolbarPopupList);

        private void ManualGameInputBox_PreviewKeyDown(object sender, KeyEventArgs e)
            => Profile?.Catalog.OnSearchKeyDown(e, (TextBox)sender, ThemesToolbarPopup, ThemesToolbarPopupList);

        private void ManualGameInputBox_GotFocus(object sender, RoutedEventArgs e) => Profile?.Catalog.RefreshSearchFocus();

        private void ManualGameInputBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) => Profile?.Catalog.RefreshSearchFocus();

        private void ManualGameInputBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) => Profile?.Catalog.CloseSearchPopupsIfUnfocused();

        private void ManualGameAcList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) => Profile?.Catalog.OnSuggestionMouseDown(e);

        private void PromptGameInputBox_TextChanged(object sender, TextChangedEventArgs e)
            => Profile?.Catalog.RefreshAutocomplete((TextBox)sender, FilterPopup, FilterList);

        private void PromptGameInputBox_PreviewKeyDown(object sender, KeyEventArgs e)
            => Profile?.Catalog.OnSearchKeyDown(e, (TextBox)sender, FilterPopup, FilterList);

        private void PromptGameInputBox_GotFocus(object sender, RoutedEventArgs e) => Profile?.Catalog.RefreshPromptFocus();

        private void PromptGameInputBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) => Profile?.Catalog.RefreshPromptFocus();

        private void PromptGameInputBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) => Profile?.Catalog.CloseSuggestionPopupsIfUnfocused();

        private void PromptGameAcList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) => Profile?.Catalog.OnSuggestionMouseDown(e);

        // Dictionaries (local and remote packs): CatalogPresenter.
        private async void CheckRemoteDictionaries_Click(object sender, RoutedEventArgs e)
        {
            if (Profile != null) await Profile.Catalog.LoadRemoteCatalogAsync(false);
        }

        private async void OpenRemoteDictStoreFromPill_Click(object sender, RoutedEventArgs e)
        {
            SidebarConnectionRadio.IsChecked = true;
            if (Profile != null) await Profile.Catalog.LoadRemoteCatalogAsync(true);
        }

        private void JumpToDictionaryPsn_Click(object sender, RoutedEventArgs e) => SidebarConnectionRadio.IsChecked = true;

        private async void DeleteActiveDictionary_Click(object sender, RoutedEventArgs e)
        {
            if (Profile != null) await Profile.Catalog.DeleteSelectedDictionaryAsync();
        }

        private async void UnloadActiveDictionary_Click(object sender, RoutedEventArgs e)
        {
            if (Profile != null) await Profile.Catalog.ClearSelectionAsync();
        }

        private void OpenUserDictionariesFolder_Click(object sender, RoutedEventArgs e) => Profile?.Catalog.OpenDictionaryFolder();

        private async void SyncDeltaPacks_Click(object sender, RoutedEventArgs e)
        {
            if (Profile != null) await Profile.Catalog.RunDeltaSyncAsync();
        }

        private void ShareCommunitySource_Changed(object sender, RoutedEventArgs e) => Profile?.Catalog.OnCommunitySourcesToggled();

        // PSN presence: CatalogPresenter.
        private void PsnPresenceAutoSwitch_Changed(object sender, RoutedEventArgs e) => Profile?.Catalog.OnPresenceToggleChanged(sender);

        private void PsnPresenceLogin_Click(object sender, RoutedEventArgs e) => Profile?.Catalog.ShowPsnSignInModal();

        private async void PsnPresenceCheckNow_Click(object sender, RoutedEventArgs e)
        {
            if (Profile != null) await Profile.Catalog.ReconnectPresenceAsync();
        }

        private void PsnPresenceLogout_Click(object sender, RoutedEventArgs e) => Profile?.Catalog.StopPsnPolling();

        private async void PsnResetBoth_Click(object sender, RoutedEventArgs e)
        {
            if (Profile != null) await Profile.Catalog.ResetRemotePlayAsync();
        }

        // Self-update: UpdateManager.
        private async void CheckUpdate_Click(object sender, RoutedEventArgs e)
        {
            if (Profile != null) await Profile.Updates.CheckForUpdatesAsync(false, false, true);
        }

        private async void OpenUpdateDialog_Click(object sender, RoutedEventArgs e)
        {
            if (Profile != null) await Profile.Updates.CheckForUpdateAndNotifyAsync();
        }

        private void ViewCurrentChangelog_Click(object sender, RoutedEventArgs e) => Profile?.Updates.ReportStatus();
    }
}
