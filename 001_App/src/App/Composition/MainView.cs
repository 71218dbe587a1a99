/*
 * Nullable annotations are on for the whole file. Passing null for any non-nullable parameter
 * below gives a compiler warning, and members whose types carry a question mark may hold or return
 * null. Nothing here checks for null at run time.
 */
#nullable enable
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Controls;
using System.Windows.Shapes;
using PronounGuides;

namespace App.Composition
{
    /// <summary>
    /// Bundles references to WPF elements that already exist into one object. It creates, changes
    /// or subscribes to none of them, so any behavior tied to these controls lives in the code that
    /// receives a MainView.
    /// </summary>
    public sealed class MainView
    {
        /// <summary>
        /// The parameters are positional, and many share a type (Image, TextBlock, ComboBox,
        /// TextBox, StackPanel). Swapping two arguments of the same type compiles without warning
        /// and wires the wrong control, so named arguments are the safer way to call it. Each
        /// parameter name is the camelCase form of its field, so the names line up one to one.
        /// </summary>
        public MainView(
            FrameworkElement storyboardHost,
            Grid contentGrid,
            Image coverImage,
            Canvas overlayCanvas,
            Image iconImage,
            Grid previewGrid,
            Image bannerImage,
            Button toggleThemeButton,
            System.Windows.Shapes.Path arrowPath,
            TextBlock titleText,
            Button presetMoreMenuButton,
            MenuItem deletePresetMenuItem,
            ComboBox languageComboBox,
            StackPanel languagePanel,
            TextBox searchTextBox,
            RadioButton modeRadioButton,
            Image statusIconImage,
            Image copyIconImage,
            Image thumbnailImage,
            Image previewImage,
            Image placeholderImage,
            Image shadowImage,
            RadioButton firstRadioButton,
            RadioButton secondRadioButton,
            RadioButton thirdRadioButton,
            RadioButton fourthRadioButton,
            RadioButton fifthRadioButton,
            StackPanel actionPanel,
            StackPanel optionsPanel,
            TextBlock optionLabel,
            ComboBox voiceComboBox,
            Button clearStylePromptButton,
            TextBox rulesStylePromptBox,
            TextBlock pathLabel,
            TextBlock hintText,
            StackPanel dictionaryPanel,
            Ellipse statusEllipse,
            TextBlock statusText,
            ComboBox targetComboBox,
            StackPanel targetPanel,
            TextBlock targetLabel,
            Border detailBorder,
            TextBlock detailTitle,
            TextBlock detailSubtitle,
            StackPanel detailPanel,
            TextBox pronounPairFilterBox,
            TextBlock detailHint,
            ListBox resultsListBox,
            StackPanel resultsPanel,
            TextBlock countText,
            TextBox speakerNameInputBox,
            TextBlock filterLabel,
            ComboBox sourceComboBox,
            ComboBox formatComboBox,
            ComboBox encodingComboBox,
            TextBox speakerAliasesInputBox,
            TextBlock outputLabel,
            TextBox speakerFilterBox,
            TextBlock noteLabel,
            ItemsControl itemsHost,
            StackPanel footerPanel,
            TextBox glossaryFilterBox,
            TextBlock footerText,
            ListBox logListBox,
            TextBlock logLabel,
            ComboBox logLevelComboBox,
            TextBlock progressText,
            TextBlock versionText,
            Run versionRun,
            CheckBox autoCheckUpdatesCheck,
            TextBox apiKeyTextBox,
            TextBox proxyTextBox)
        {
            // Only assignments happen here: no validation, no event hookup and no property
            // changes. The order of these lines therefore does not matter, and building a MainView
            // has no visible effect on the UI.
            StoryboardHost = storyboardHost;
            ContentGrid = contentGrid;
            CoverImage = coverImage;
            OverlayCanvas = overlayCanvas;
            IconImage = iconImage;
            PreviewGrid = previewGrid;
            BannerImage = bannerImage;
            ToggleThemeButton = toggleThemeButton;
            ArrowPath = arrowPath;
            TitleText = titleText;
            PresetMoreMenuButton = presetMoreMenuButton;
            DeletePresetMenuItem = deletePresetMenuItem;
            LanguageComboBox = languageComboBox;
            LanguagePanel = languagePanel;
            SearchTextBox = searchTextBox;
            ModeRadioButton = modeRadioButton;
            StatusIconImage = statusIconImage;
            CopyIconImage = copyIconImage;
            ThumbnailImage = thumbnailImage;
            PreviewImage = previewImage;
            PlaceholderImage = placeholderImage;
            ShadowImage = shadowImage;
            FirstRadioButton = firstRadioButton;
            SecondRadioButton = secondRadioButton;
            ThirdRadioButton = thirdRadioButton;
            FourthRadioButton = fourthRadioButton;
            FifthRadioButton = fifthRadioButton;
            ActionPanel = actionPanel;
            OptionsPanel = optionsPanel;
            OptionLabel = optionLabel;
            VoiceComboBox = voiceComboBox;
            ClearStylePromptButton = clearStylePromptButton;
            RulesStylePromptBox = rulesStylePromptBox;
            PathLabel = pathLabel;
            HintText = hintText;
            DictionaryPanel = dictionaryPanel;
            StatusEllipse = statusEllipse;
            StatusText = statusText;
            TargetComboBox = targetComboBox;
            TargetPanel = targetPanel;
            TargetLabel = targetLabel;
            DetailBorder = detailBorder;
            DetailTitle = detailTitle;
            DetailSubtitle = detailSubtitle;
            DetailPanel = detailPanel;
            PronounPairFilterBox = pronounPairFilterBox;
            DetailHint = detailHint;
            ResultsListBox = resultsListBox;
            ResultsPanel = resultsPanel;
            CountText = countText;
            SpeakerNameInputBox = speakerNameInputBox;
            FilterLabel = filterLabel;
            SourceComboBox = sourceComboBox;
            FormatComboBox = formatComboBox;
            EncodingComboBox = encodingComboBox;
            SpeakerAliasesInputBox = speakerAliasesInputBox;
            OutputLabel = outputLabel;
            SpeakerFilterBox = speakerFilterBox;
            NoteLabel = noteLabel;
            ItemsHost = itemsHost;
            FooterPanel = footerPanel;
            GlossaryFilterBox = glossaryFilterBox;
            FooterText = footerText;
            LogListBox = logListBox;
            LogLabel = logLabel;
            LogLevelComboBox = logLevelComboBox;
            ProgressText = progressText;
            VersionText = versionText;
            VersionRun = versionRun;
            AutoCheckUpdatesCheck = autoCheckUpdatesCheck;
            ApiKeyTextBox = apiKeyTextBox;
            ProxyTextBox = proxyTextBox;
        }

        /// <summary>
        /// Every field is readonly, so each reference is fixed once the constructor returns. The
        /// controls they point to stay fully mutable, and code holding a MainView can change their
        /// text, items or visibility. This one is typed as the general FrameworkElement, so any
        /// element may be passed for it.
        /// </summary>
        public readonly FrameworkElement StoryboardHost;

        public readonly Grid ContentGrid;

        public readonly Image CoverImage;

        public readonly Canvas OverlayCanvas;

        public readonly Image IconImage;

        public readonly Grid PreviewGrid;

        public readonly Image BannerImage;

        public readonly Button ToggleThemeButton;

        /// <summary>
        /// The fully qualified name pins this field to the WPF shape type, so it does not depend on
        /// which Path the imported namespaces might otherwise supply.
        /// </summary>
        public readonly System.Windows.Shapes.Path ArrowPath;

        public readonly TextBlock TitleText;

        public readonly Button PresetMoreMenuButton;

        public readonly MenuItem DeletePresetMenuItem;

        public readonly ComboBox LanguageComboBox;

        public readonly StackPanel LanguagePanel;

        public readonly TextBox SearchTextBox;

        public readonly RadioButton ModeRadioButton;

        public readonly Image StatusIconImage;

        public readonly Image CopyIconImage;

        public readonly Image ThumbnailImage;

        public readonly Image PreviewImage;

        public readonly Image PlaceholderImage;

        public readonly Image ShadowImage;

        public readonly RadioButton FirstRadioButton;

        public readonly RadioButton SecondRadioButton;

        public readonly RadioButton ThirdRadioButton;

        public readonly RadioButton FourthRadioButton;

        public readonly RadioButton FifthRadioButton;

        public readonly StackPanel ActionPanel;

        public readonly StackPanel OptionsPanel;

        public readonly TextBlock OptionLabel;

        public readonly ComboBox VoiceComboBox;

        public readonly Button ClearStylePromptButton;

        public readonly TextBox RulesStylePromptBox;

        public readonly TextBlock PathLabel;

        public readonly TextBlock HintText;

        public readonly StackPanel DictionaryPanel;

        public readonly Ellipse StatusEllipse;

        public readonly TextBlock StatusText;

        public readonly ComboBox TargetComboBox;

        public readonly StackPanel TargetPanel;

        public readonly TextBlock TargetLabel;

        public readonly Border DetailBorder;

        public readonly TextBlock DetailTitle;

        public readonly TextBlock DetailSubtitle;

        public readonly StackPanel DetailPanel;

        public readonly TextBox PronounPairFilterBox;

        public readonly TextBlock DetailHint;

        public readonly ListBox ResultsListBox;

        public readonly StackPanel ResultsPanel;

        public readonly TextBlock CountText;

        public readonly TextBox SpeakerNameInputBox;

        public readonly TextBlock FilterLabel;

        public readonly ComboBox SourceComboBox;

        public readonly ComboBox FormatComboBox;

        public readonly ComboBox EncodingComboBox;

        public readonly TextBox SpeakerAliasesInputBox;

        public readonly TextBlock OutputLabel;

        public readonly TextBox SpeakerFilterBox;

        public readonly TextBlock NoteLabel;

        public readonly ItemsControl ItemsHost;

        public readonly StackPanel FooterPanel;

        public readonly TextBox GlossaryFilterBox;

        public readonly TextBlock FooterText;

        public readonly ListBox LogListBox;

        public readonly TextBlock LogLabel;

        public readonly ComboBox LogLevelComboBox;

        public readonly TextBlock ProgressText;

        public readonly TextBlock VersionText;

        /// <summary>
        /// Run is a text inline from System.Windows.Documents rather than a control. It lives
        /// inside a TextBlock's content, has no Visibility or layout size of its own, and is
        /// normally changed through its Text property.
        /// </summary>
        public readonly Run VersionRun;

        public readonly CheckBox AutoCheckUpdatesCheck;

        public readonly TextBox ApiKeyTextBox;

        public readonly TextBox ProxyTextBox;
    }

    /// <summary>
    /// Most members are delegates, so state such as IsWindowLoaded, HasPendingChanges, IsReady and
    /// the selected dictionary path is read fresh on every call rather than captured when this
    /// object is built.
    /// </summary>
    public sealed class MainViewCallbacks
    {
        /// <summary>
        /// Several parameter names differ from the fields they fill: getActivePipeline sets
        /// ActivePipelineProvider, findHostResource sets HostResourceLookup and
        /// showDangerConfirmDialog sets ConfirmDangerousAction. Named arguments must use the
        /// parameter names, not the field names.
        /// </summary>
        public MainViewCallbacks(
            string perGameStudioFolder,
            string settingsPresetsPath,
            PronounResolver pronounResolver,
            SubtitleSpeaker subtitleSpeaker,
            DependencyInstaller services,
            VoiceRuntimeInstaller locator,
            Func<SubtitlePipeline?> getActivePipeline,
            Func<System.Collections.Generic.IReadOnlyList<PS5Translator.Core.Dictionary.DictionaryCatalogEntry>> dictionaryCatalogProvider,
            Func<string> gameIdProvider,
            Func<string> getSelectedDictionaryPath,
            Func<bool> isWindowLoaded,
            Func<bool> hasPendingChanges,
            Func<bool> isReady,
            Func<string, bool> isTtsVoiceDisabled,
            Func<string, object?> findHostResource,
            Func<PS5Translator.Windows.Services.PersistedUiSettings> loadSettings,
            Action<PS5Translator.Windows.Services.PersistedUiSettings> saveSettings,
            Action saveCurrentUiSettings,
            Action applyFullPresetRuntimeRefresh,
            Func<string, bool, Task> refreshDictionaryCatalogAndLoadAsync,
            Action refreshPipeline,
            Action triggerRemoteCatalogLazyLoad,
            Action triggerBackgroundAutoUpdate,
            Func<string> getLatestReleaseUrl,
            Action refreshLiveLogsTheme,
            Action syncThemeSelection,
            Action<string, PS5Translator.Windows.Modules.StudioAndPresets.StudioModuleStatusTone> showStudioStatus,
            Func<string, string, string, string, string, bool> showDangerConfirmDialog)
        {
            // The constructor stores each delegate without invoking it, so building this object
            // has no side effects. The lambdas may refer to state the host sets up later. A null
            // argument is stored as given and throws NullReferenceException only when that member
            // is first invoked.
            PerGameStudioFolder = perGameStudioFolder;
            SettingsPresetsPath = settingsPresetsPath;
            PronounResolver = pronounResolver;
            SubtitleSpeaker = subtitleSpeaker;
            Services = services;
            Locator = locator;
            ActivePipelineProvider = getActivePipeline;
            DictionaryCatalogProvider = dictionaryCatalogProvider;
            GameIdProvider = gameIdProvider;
            SelectedDictionaryPathProvider = getSelectedDictionaryPath;
            // IsWindowLoaded, HasPendingChanges and IsReady all have type Func<bool>, and several
            // neighbouring parameters are Func<string> or plain Action. A swapped pair of
            // arguments among them still compiles, so named arguments are safer here.
            IsWindowLoaded = isWindowLoaded;
            HasPendingChanges = hasPendingChanges;
            IsReady = isReady;
            IsTtsVoiceDisabled = isTtsVoiceDisabled;
            HostResourceLookup = findHostResource;
            LoadSettings = loadSettings;
            SaveSettings = saveSettings;
            SaveCurrentUiSettings = saveCurrentUiSettings;
            ApplyFullPresetRuntimeRefresh = applyFullPresetRuntimeRefresh;
            RefreshDictionaryCatalogAndLoadAsync = refreshDictionaryCatalogAndLoadAsync;
            RefreshPipeline = refreshPipeline;
            TriggerRemoteCatalogLazyLoad = triggerRemoteCatalogLazyLoad;
            TriggerBackgroundAutoUpdate = triggerBackgroundAutoUpdate;
            GetLatestReleaseUrl = getLatestReleaseUrl;
            RefreshLiveLogsTheme = refreshLiveLogsTheme;
            SyncThemeSelection = syncThemeSelection;
            ShowStudioStatus = showStudioStatus;
            ConfirmDangerousAction = showDangerConfirmDialog;
        }

        /// <summary>
        /// PerGameStudioFolder and SettingsPresetsPath are strings captured when the object is
        /// built. Unlike the provider delegates, they keep the value passed in even if the host
        /// later changes its own copy.
        /// </summary>
        public readonly string PerGameStudioFolder;

        public readonly string SettingsPresetsPath;

        /// <summary>
        /// These hold the exact instances the caller passed in, not copies. Any state changed
        /// through them is seen by every other holder of the same objects.
        /// </summary>
        public readonly PronounResolver PronounResolver;

        public readonly SubtitleSpeaker SubtitleSpeaker;

        /// <summary>
        /// These field names do not follow their types: Services holds a DependencyInstaller and
        /// Locator holds a VoiceRuntimeInstaller. When tracing where they are used, search by type
        /// rather than by name.
        /// </summary>
        public readonly DependencyInstaller Services;

        public readonly VoiceRuntimeInstaller Locator;

        /// <summary>
        /// The return type is nullable, so each call may yield null, and every caller must check
        /// the result before using it.
        /// </summary>
        public readonly Func<SubtitlePipeline?> ActivePipelineProvider;

        /// <summary>
        /// Invoked on demand, so each call returns whatever list the host exposes at that moment.
        /// IReadOnlyList only stops changes made through this reference; it does not freeze the
        /// list the host owns.
        /// </summary>
        public readonly Func<System.Collections.Generic.IReadOnlyList<PS5Translator.Core.Dictionary.DictionaryCatalogEntry>> DictionaryCatalogProvider;

        public readonly Func<string> GameIdProvider;

        public readonly Func<string> SelectedDictionaryPathProvider;

        public readonly Func<bool> IsWindowLoaded;

        public readonly Func<bool> HasPendingChanges;

        public readonly Func<bool> IsReady;

        public readonly Func<string, bool> IsTtsVoiceDisabled;

        /// <summary>
        /// Returns object?, so a lookup can yield null. A value that is found still has to be cast
        /// by the caller to the type it expects.
        /// </summary>
        public readonly Func<string, object?> HostResourceLookup;

        /// <summary>
        /// LoadSettings and SaveSettings pass a PersistedUiSettings object explicitly.
        /// SaveCurrentUiSettings takes no argument, which leaves the host to gather the current
        /// state itself.
        /// </summary>
        public readonly Func<PS5Translator.Windows.Services.PersistedUiSettings> LoadSettings;

        public readonly Action<PS5Translator.Windows.Services.PersistedUiSettings> SaveSettings;

        public readonly Action SaveCurrentUiSettings;

        public readonly Action ApplyFullPresetRuntimeRefresh;

        /// <summary>
        /// Returns a Task that callers should await or otherwise observe. If it is dropped,
        /// exceptions thrown inside it go unobserved, and UI work that follows may run before it
        /// finishes. The string and bool arguments are passed to the host delegate as they are.
        /// </summary>
        public readonly Func<string, bool, Task> RefreshDictionaryCatalogAndLoadAsync;

        public readonly Action RefreshPipeline;

        public readonly Action TriggerRemoteCatalogLazyLoad;

        public readonly Action TriggerBackgroundAutoUpdate;

        public readonly Func<string> GetLatestReleaseUrl;

        public readonly Action RefreshLiveLogsTheme;

        public readonly Action SyncThemeSelection;

        public readonly Action<string, PS5Translator.Windows.Modules.StudioAndPresets.StudioModuleStatusTone> ShowStudioStatus;

        /// <summary>
        /// All five inputs are strings, so their order rests on an agreement between the host and
        /// its callers, and the compiler cannot catch two swapped arguments. The bool result is
        /// whatever the host's delegate returns; nothing here interprets it.
        /// </summary>
        public readonly Func<string, string, string, string, string, bool> ConfirmDangerousAction;
    }
}
