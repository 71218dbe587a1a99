/*
 * Holds the main WPF window's state as fields: references to the app's services and helpers, three
 * fixed configuration strings, two private flags, a long list of typed references to visual
 * elements, and a native entry point into the Desktop Window Manager. No method bodies run here.
 * The class is partial, so its members may be spread over several declarations that all share
 * these fields. Fields marked readonly can be assigned only by a MainWindow constructor or field
 * initializer. The rest can be reassigned for the window's whole life and hold null, or false for
 * the flags, until something sets them.
 */
using Messaging;
using System;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using App;
using App.Composition;
using App.LiveSession;
using PronounGuides;
using PS5Translator.Core.Caching;
using PS5Translator.Windows.Controls;
using WpfWindow = System.Windows.Window;

namespace PS5Translator.Windows.Views
{
    public partial class MainWindow : WpfWindow
    {
        /// <summary>
        /// Service fields without readonly, from here through ScreenText, can be replaced after
        /// construction and are null until assigned, so any code that touches them early must allow
        /// for null.
        /// </summary>
        internal PageCoordinator ConnectionPage;
        internal ModuleComposer Studio;
        /// <summary>
        /// Being readonly fixes which bus the window holds once construction ends; it does not stop
        /// the bus's own state from changing.
        /// </summary>
        internal readonly EventBus EventBus;
        internal CatalogPresenter CatalogPresenter;
        internal UpdateManager Updates;
        internal OverlayController Overlay;
        internal ApiKeysPage ApiKeys;
        internal ServiceContainer Speech;
        internal VoiceModelService VoiceModels;
        internal CompositionRoot TvCompanion;
        /// <summary>
        /// Both App.LiveSession and App.Composition are imported and each declares a
        /// ControllerHost, so the simple name would be ambiguous; the global:: prefix makes lookup
        /// start at the root namespace, so App cannot bind to a nearer namespace or type of that
        /// name.
        /// </summary>
        internal global::App.LiveSession.ControllerHost FeatureTour;
        /// <summary>
        /// This is the App.Composition ControllerHost, a different class from FeatureTour's type
        /// despite the shared name, so the two fields are not interchangeable.
        /// </summary>
        internal global::App.Composition.ControllerHost ScreenText;
        /// <summary>
        /// From here through SubtitleSpeaker, the helpers are readonly, except gamepad, which the
        /// existing summary covers. Each reference is set once while the window is built and then
        /// stays for the window's lifetime.
        /// </summary>
        internal readonly JsonFileStore ImageCache;
        internal readonly NativeOcrEngine OcrEngine;
        internal readonly CompositeDictionary LocalDictionary;
        internal readonly PronounResolver PronounResolver;
        internal readonly TranslationMemoryStore TranslationMemory;
        /// <summary>
        /// HttpClient is built to be created once and reused for many requests, which a readonly
        /// field supports; settings such as BaseAddress, Timeout and default headers belong to each
        /// instance, so this client and DownloadClient can be configured apart.
        /// </summary>
        internal readonly HttpClient ApiClient;
        internal readonly HttpClient DownloadClient;
        internal readonly ConversionService HotkeyService;
        /// <summary>
        /// Unlike the services around it, this field is private, so other types in the assembly
        /// cannot reach the gamepad through the window.
        /// </summary>
        private readonly GameRegistry gamepad;
        internal readonly SettingsStore DictionarySettings;
        internal readonly DependencyInstaller DependencyInstaller;
        internal readonly VoiceRuntimeInstaller VoiceRuntimeInstaller;
        internal readonly SubtitleSpeaker SubtitleSpeaker;
        /// <summary>
        /// BaseUrl, CdnUrl and ConfigPath are readonly, so each value is fixed during construction;
        /// a different value at runtime cannot come from assigning these fields.
        /// </summary>
        internal readonly string BaseUrl;
        internal readonly string CdnUrl;
        internal readonly string ConfigPath;
        /// <summary>
        /// Private and starts false; no type outside MainWindow can change it, so only MainWindow's
        /// own code decides when it flips.
        /// </summary>
        private bool isAutoUpdateModalOpen;
        /// <summary>
        /// From here to the end of the field list, each field refers to one visual element by its
        /// WPF or project type. They are internal and not readonly, so any code in the assembly can
        /// read or replace them, and each is null until assigned.
        /// </summary>
        internal Border RootBorder;
        internal Grid MainGrid;
        internal Image CoverImage;
        /// <summary>
        /// A ScaleTransform multiplies size by ScaleX and ScaleY about CenterX and CenterY; for
        /// example, ScaleX 1.5 turns a 200-wide element into 300 wide on screen.
        /// </summary>
        internal ScaleTransform CoverScale;
        /// <summary>
        /// A TranslateTransform shifts rendering by X and Y device-independent units without
        /// changing the element's layout slot.
        /// </summary>
        internal TranslateTransform CoverOffset;
        /// <summary>
        /// A Canvas does no automatic layout: each child sits where its Canvas.Left and Canvas.Top
        /// attached values put it, and children may extend past the canvas bounds.
        /// </summary>
        internal Canvas OverlayCanvas;
        internal Image PreviewImage;
        internal TranslateTransform PreviewOffset;
        internal Grid PreviewGrid;
        internal Image ThumbnailImage;
        internal ScaleTransform ThumbnailScale;
        /// <summary>
        /// A Run is inline text content that lives in a TextBlock's or paragraph's Inlines, not a
        /// standalone control, so it has no layout size of its own.
        /// </summary>
        internal Run StatusRun;
        internal Button ToggleThemeButton;
        /// <summary>
        /// A Path draws whatever geometry its Data holds; with no Data it renders nothing.
        /// </summary>
        internal Path CloseIcon;
        internal TextBlock TitleText;
        /// <summary>
        /// An Ellipse fills its Width by Height box, so equal sizes give a circle; for example, 8
        /// by 8 gives a dot 8 units across.
        /// </summary>
        internal Ellipse StatusDot;
        internal TextBlock StatusText;
        internal TextBlock ProgressText;
        internal StackPanel ActionPanel;
        internal Grid ProgressGrid;
        internal Ellipse ProgressDot;
        internal TextBlock ProgressLabel;
        internal Grid ErrorGrid;
        internal Ellipse ErrorDot;
        internal TextBlock ErrorText;
        internal Button PresetMoreMenuButton;
        /// <summary>
        /// A ContextMenu opens in its own popup window, outside the window's visual tree, when
        /// shown for the element that owns it.
        /// </summary>
        internal ContextMenu LanguageMenu;
        internal MenuItem DeletePresetMenuItem;
        /// <summary>
        /// A ComboBox reports SelectedIndex -1 and SelectedItem null while nothing is selected, so
        /// readers of its selection must handle that case.
        /// </summary>
        internal ComboBox LanguageCombo;
        internal StackPanel LanguagePanel;
        internal TextBox SearchBox;
        internal Button OpenWebGuidesButton;
        internal Border SearchBorder;
        internal TextBlock SearchHint;
        internal TextBlock SearchResultText;
        internal Button SidebarTipActionButton;
        internal TextBlock EmptyStateText;
        internal StackPanel EmptyStatePanel;
        internal Button InstallButton;
        internal Button UpdateButton;
        internal Button RemoveButton;
        internal Button BackButton;
        /// <summary>
        /// RadioButton.IsChecked is a nullable bool. Buttons that share a GroupName, or share a
        /// parent when no GroupName is set, uncheck each other when one is checked.
        /// </summary>
        internal RadioButton SidebarConnectionRadio;
        internal RadioButton ThemeRadioDark;
        internal RadioButton JumpAppearanceButton;
        internal RadioButton JumpTtsButton;
        internal RadioButton JumpModelsButton;
        internal RadioButton RegionRadioJp;
        internal RadioButton RegionRadioUs;
        internal RadioButton RegionRadioOther;
        internal RadioButton RegionRadioAll;
        internal Button StartStopButton;
        internal Path ShareIcon;
        internal TextBlock ShareText;
        internal Button SelectRoiButton;
        internal Border DownloadBorder;
        internal TextBlock DownloadText;
        internal Button TranslateMenuButton;
        internal Path PauseIcon;
        internal Ellipse PauseDot;
        internal TextBlock MenuStatusText;
        internal Border QueueBorder;
        internal TextBlock QueueText;
        /// <summary>
        /// A Popup shows its Child in a separate top-level window only while IsOpen is true,
        /// positioned by Placement relative to PlacementTarget.
        /// </summary>
        internal Popup ArModePopup;
        internal Button QueueCancelButton;
        internal Button QueueRetryButton;
        internal Button QueueSkipButton;
        internal Button QueueClearButton;
        internal Button QuickTranslateButton;
        internal Border HistoryBorder;
        internal TextBlock HistoryText;
        internal Button HistoryButton;
        internal Grid HistoryGrid;
        internal Button HistoryDeleteButton;
        internal Ellipse HistoryDot;
        internal TextBlock HistoryTitle;
        internal Button HistoryOpenButton;
        internal TextBlock HistoryDate;
        internal Button ActiveGameHeaderButton;
        internal TextBlock FavoriteText;
        internal Path FavoriteIcon;
        internal TextBlock FavoriteLabel;
        internal Ellipse FavoriteDot;
        internal TextBlock FavoriteCount;
        internal Border FavoriteBorder;
        internal Button RejectAutoGameButton;
        internal Button DismissGamePromptButton;
        internal Ellipse NotifyDot;
        internal TextBlock NotifyText;
        internal TextBlock NotifyTitle;
        internal Border NotifyBorder;
        /// <summary>
        /// A WrapPanel lays children out in a row and starts a new row when the next child no
        /// longer fits; for example, a 300-wide panel holds two 120-wide children per row, and the
        /// third wraps.
        /// </summary>
        internal WrapPanel TagWrapPanel;
        internal WrapPanel FilterWrapPanel;
        internal TextBox PromptGameInputBox;
        internal TextBlock FilterLabel;
        internal Popup FilterPopup;
        /// <summary>
        /// A ListBox adds selection to an items list: SelectedIndex is -1 and SelectedItem null
        /// when nothing is chosen.
        /// </summary>
        internal ListBox FilterList;
        internal Button ConfirmPromptGameButton;
        /// <summary>
        /// CheckBox.IsChecked is a nullable bool that is null only in three-state use or when set
        /// so explicitly, so tests written as == true treat null as unchecked.
        /// </summary>
        internal CheckBox FilterEnabledCheck;
        internal Border FilterBorder;
        internal Button SwitchInstantPacingButton;
        internal Button DismissTypewriterNoticeButton;
        internal TextBlock FilterCountText;
        internal TextBlock FilterHintText;
        internal Border ResultBorder;
        internal Button AcceptTurboSwitchNanoButton;
        internal Button DismissTurboAlertButton;
        internal TextBlock ResultText;
        internal ThemesPageView ThemesPage;
        /// <summary>
        /// A ScrollViewer gives its content unbounded room in each scrollable direction and shows
        /// only the viewport; VerticalOffset and HorizontalOffset say how far it has scrolled.
        /// </summary>
        internal ScrollViewer ThemesScroller;
        internal Button ThemesApplyButton;
        internal Button ThemesResetButton;
        internal ComboBox PlayModeCombo;
        internal RadioButton ThemesRadioDefault;
        internal Image ThemesPreviewImage;
        internal RadioButton SmartTvRadio;
        internal Image ThemesIconImage;
        internal Border ThemesBorder;
        internal RadioButton ThemesRadioOne;
        internal RadioButton ThemesRadioTwo;
        internal RadioButton ThemesRadioThree;
        internal RadioButton ThemesRadioFour;
        internal StackPanel ThemesPanel;
        internal ComboBox ThemesAccentCombo;
        internal Button ToggleBorderlessButton;
        internal Button ChiakiUpdateButton;
        internal TextBlock ThemesNameText;
        internal Button ChiakiActionButton;
        internal Path ThemesIcon;
        internal TextBlock ThemesHintText;
        internal TextBlock ThemesStatusText;
        internal CheckBox AutoBorderlessCheck;
        internal StackPanel ThemesListPanel;
        internal ComboBox ThemesFontCombo;
        internal Button OpenCapturePlayerButton;
        internal ComboBox ThemesSizeCombo;
        internal ComboBox ThemesWeightCombo;
        internal ComboBox ThemesSpacingCombo;
        internal ComboBox ThemesAlignCombo;
        internal ComboBox ThemesShadowCombo;
        internal ComboBox ThemesOutlineCombo;
        internal Button CaptureCardApplyReconnectButton;
        internal TextBlock ThemesLabelText;
        internal StackPanel ThemesOptionsPanel;
        internal CheckBox LiveAudioSpeakCheck;
        internal Border ThemesPreviewBorder;
        internal ComboBox ThemesColorCombo;
        internal Button OpenGamePlayerButton;
        internal Button ProbePs5NowButton;
        internal Button TogglePs5WizardButton;
        internal TextBlock ThemesTitleText;
        internal Path ThemesTitleIcon;
        internal Image ThemesBackgroundImage;
        internal TextBlock ThemesSubtitleText;
        internal Ellipse ThemesDot;
        internal TextBlock ThemesCountText;
        internal StackPanel ThemesFooterPanel;
        internal StackPanel ThemesHeaderPanel;
        internal Ellipse ThemesStatusDot;
        internal TextBlock ThemesVersionText;
        internal Button DiscoverPs5LanButton;
        internal RadioButton ThemesModeRadioA;
        internal RadioButton ThemesModeRadioB;
        internal RadioButton ThemesModeRadioC;
        internal ComboBox ThemesModeCombo;
        internal StackPanel ThemesModePanel;
        internal StackPanel ThemesColorPanel;
        /// <summary>
        /// Holds text exactly as typed; nothing in the TextBox type limits it to an address or
        /// number, so any consumer receives raw text.
        /// </summary>
        internal TextBox Ps5IpBox;
        internal TextBlock ThemesHexLabel;
        /// <summary>
        /// Like Ps5IpBox, this is free text with no input limits from its type.
        /// </summary>
        internal TextBox Ps5ConsolePinBox;
        internal TextBlock ThemesRgbLabel;
        internal Button DiagnosePs5Button;
        internal Button ImportPs5PairingButton;
        internal Button ExportPs5PairingButton;
        internal Border ThemesSwatchBorder;
        internal TextBlock ThemesSwatchText;
        internal StackPanel ThemesSwatchPanel;
        internal StackPanel ThemesGradientPanel;
        internal TextBox Ps5PairIpMirrorBox;
        internal TextBlock ThemesGradientLabel;
        internal Ellipse ThemesGradientDot;
        internal TextBlock ThemesGradientText;
        internal Button TogglePsnStepBodyButton;
        internal TextBlock ThemesShadowText;
        internal Button ToggleManualPsnIdButton;
        internal TextBlock ThemesOutlineText;
        internal Ellipse ThemesOutlineDot;
        internal TextBlock ThemesOpacityText;
        internal StackPanel ThemesOpacityPanel;
        internal TextBox PsnRedirectTextBox;
        internal TextBlock PsnRedirectHintText;
        internal Button ExchangeSonyOAuthButton;
        internal StackPanel ThemesBlurPanel;
        internal TextBox PsnNumericIdTextBox;
        internal TextBlock PsnNumericIdHintText;
        internal TextBox PsnAccountIdTextBox;
        internal TextBlock PsnAccountIdHintText;
        internal TextBox Ps5PairPinTextBox;
        internal TextBlock Ps5PairPinHintText;
        internal Button PairPs5PinButton;
        internal StackPanel ThemesEffectsPanel;
        internal ComboBox ThemesEffectCombo;
        internal ComboBox ThemesEffectTypeCombo;
        internal ComboBox ThemesEffectSourceCombo;
        internal ComboBox ThemesEffectTargetCombo;
        internal CheckBox ThemesEffectEnabledCheck;
        /// <summary>
        /// Slider.Value is a double coerced into the range Minimum to Maximum, which default to 0
        /// and 10; for example, setting Value to 15 with Maximum 10 leaves it at 10.
        /// </summary>
        internal Slider ThemesEffectSlider;
        internal TextBlock ThemesEffectText;
        internal ComboBox ThemesEffectBlendCombo;
        internal CheckBox ThemesEffectInvertCheck;
        internal CheckBox ThemesEffectVisibleCheck;
        internal Button Ps5StreamApplyReconnectButton;
        internal TextBlock ThemesEffectLabel;
        internal Border ThemesEffectBorder;
        internal Button ThemesEffectAddButton;
        internal Button LaunchTvAppButton;
        internal TextBlock ThemesEffectNameText;
        internal Button OpenLanTvPickerButton;
        internal TextBlock ThemesEffectInfoText;
        internal Button OpenTvInstallerButton;
        internal Image ThemesEffectImage;
        internal Ellipse ThemesEffectDot;
        internal TextBlock ThemesEffectTagText;
        internal Button FixWindowsFirewallButton;
        internal TextBlock ThemesEffectStateText;
        internal Border ThemesEffectStateBorder;
        internal Border ThemesEffectContentBorder;
        internal StackPanel ThemesEffectContentPanel;
        internal Border ThemesEffectFrameBorder;
        internal Grid ThemesEffectGrid;
        internal CheckBox TvAutoLaunchOnStartCheck;
        internal StackPanel ThemesEffectListPanel;
        internal StackPanel ThemesEffectDetailPanel;
        internal ComboBox ThemesEffectDetailCombo;
        internal StackPanel ThemesEffectFooterPanel;
        internal TextBlock ThemesEffectFooterText;
        internal Button ToggleTvOnboardingGuideButton;
        internal TextBlock ThemesEffectFooterLabel;
        internal Grid ThemesFooterGrid;
        internal RadioButton ThemesFooterRadioA;
        internal RadioButton ThemesFooterRadioB;
        internal RadioButton ThemesFooterRadioC;
        internal Border ThemesFooterBorder;
        internal Button ThemesFooterButtonA;
        internal Button ThemesFooterButtonB;
        internal Button JumpToDictionaryPsnButton;
        internal Ellipse ThemesFooterDot;
        internal TextBlock ThemesFooterText;
        internal TextBlock ThemesFooterSubText;
        internal Grid ThemesBodyGrid;
        internal Grid ThemesToolbarGrid;
        internal CheckBox ThemesToolbarCheck;
        internal TextBlock ThemesToolbarText;
        internal Border ThemesToolbarBorder;
        internal Button ThemesToolbarButton;
        internal Image ThemesToolbarImage;
        internal Ellipse ThemesToolbarDot;
        internal TextBlock ThemesToolbarLabel;
        internal TextBlock ThemesToolbarSubLabel;
        internal StackPanel ThemesToolbarPanel;
        internal CheckBox HideDesktopOverlayCheck;
        internal StackPanel ThemesToolbarItemsPanel;
        internal Border ThemesToolbarItemBorder;
        internal StackPanel ThemesToolbarFooterPanel;
        internal Button ThemesToolbarAddButton;
        internal Button ThemesToolbarEditButton;
        internal Path ThemesToolbarIcon;
        internal TextBlock ThemesToolbarTitle;
        internal TextBox LanPortBox;
        internal TextBox LanPinBox;
        internal TextBlock ThemesToolbarValueLabel;
        internal Button CopyObsUrlButton;
        internal TextBox ThemesToolbarSearchBox;
        internal TextBox ThemesToolbarUrlBox;
        internal Button CopyLanUrlButton;
        internal TextBox ThemesToolbarFilterBox;
        internal Border ThemesToolbarFilterBorder;
        internal Image ThemesToolbarFilterImage;
        internal TextBlock ThemesToolbarFilterText;
        internal Border ThemesToolbarHeaderBorder;
        internal Image ThemesToolbarHeaderImage;
        internal Grid ThemesToolbarHeaderGrid;
        internal CheckBox OcrBruteForceCheck;
        internal Border ThemesToolbarHeaderFrame;
        internal RadioButton ThemesToolbarRadioA;
        internal RadioButton ThemesToolbarRadioB;
        internal RadioButton ThemesToolbarRadioC;
        internal Ellipse ThemesToolbarHeaderDot;
        internal TextBlock ThemesToolbarCaptionText;
        internal ComboBox OcrLayoutModeCombo;
        /// <summary>
        /// As with every Slider, a value written outside Minimum to Maximum is pulled back to the
        /// nearest bound rather than rejected.
        /// </summary>
        internal Slider OcrMinContrastSlider;
        internal TextBlock ThemesToolbarCaption;
        internal Slider OcrDedupSlider;
        internal TextBlock ThemesToolbarOpacityText;
        internal CheckBox OcrSmartCooldownCheck;
        internal CheckBox OcrIgnoreSfxCheck;
        internal CheckBox OcrIgnoreOutliersCheck;
        internal CheckBox OcrIgnoreSkewCheck;
        internal CheckBox OcrIgnoreMenuCheck;
        internal Grid ThemesToolbarLayoutGrid;
        internal Button ClearTmCacheButton;
        internal TextBlock ThemesToolbarLabelText;
        internal ListBox ThemesToolbarList;
        internal StackPanel ThemesToolbarListPanel;
        internal ScrollViewer ThemesToolbarScroller;
        internal ComboBox ThemesToolbarSortCombo;
        internal Button UnloadActiveDictionaryButton;
        internal TextBlock ThemesToolbarSortText;
        internal Ellipse ThemesToolbarSortDot;
        internal TextBlock ThemesToolbarStatusText;
        internal StackPanel ThemesToolbarStatusPanel;
        internal StackPanel ThemesToolbarTagPanel;
        internal TextBox ManualGameInputBox;
        internal TextBlock ThemesToolbarTagText;
        internal Popup ThemesToolbarPopup;
        internal ListBox ThemesToolbarPopupList;
        internal TextBlock ThemesToolbarPopupText;
        internal StackPanel ThemesToolbarPopupPanel;
        internal Ellipse ThemesToolbarPopupDot;
        internal TextBlock ThemesToolbarPopupLabel;
        internal Button ClearManualGameButton;
        internal CheckBox ThemesToolbarPopupCheck;
        internal Button ThemesToolbarPopupOkButton;
        internal Button ThemesToolbarPopupCancelButton;
        internal Ellipse ThemesToolbarPopupStatusDot;
        internal TextBlock ThemesToolbarPopupStatusText;
        internal Button PsnPresenceLogoutButton;
        internal Button PsnResetBothButton;
        internal CheckBox PsnPresenceAutoSwitchCheck;
        internal RadioButton ThemesToolbarPopupRadioA;
        internal RadioButton ThemesToolbarPopupRadioB;
        internal RadioButton ThemesToolbarPopupRadioC;
        internal RadioButton ThemesToolbarPopupRadioD;
        internal RadioButton ThemesToolbarPopupRadioE;
        internal StackPanel ThemesToolbarPopupListPanel;
        internal Button CheckRemoteDictionariesButton;
        internal Button DeleteActiveDictionaryButton;
        internal Ellipse ThemesToolbarPopupAccentDot;
        internal TextBlock ThemesToolbarPopupAccentText;
        internal StackPanel ThemesToolbarPopupFooterPanel;
        internal TextBlock ThemesToolbarPopupFooterText;
        internal ListBox ThemesToolbarPopupFooterList;
        internal Button SyncDeltaPacksButton;
        internal Ellipse ThemesToolbarPopupFooterDot;
        internal TextBlock ThemesToolbarPopupFooterLabel;
        internal CheckBox ShareCommunitySourceLinesCheck;
        internal StackPanel ThemesToolbarPopupFooterStack;
        internal TextBlock ThemesToolbarPopupFooterCaption;
        internal ComboBox ThemesToolbarPopupFooterCombo;
        internal Button ClearStylePromptButton;
        internal TextBox RulesStylePromptBox;
        internal TextBlock ThemesToolbarPopupFooterHint;
        internal TextBlock ThemesToolbarPopupFooterNote;
        internal CheckBox PronounCheck;
        internal StackPanel ThemesToolbarPopupFooterRow;
        internal CheckBox PronounRewriteCheck;
        internal CheckBox ProfanitySoftenCheck;
        internal ComboBox PronounSidecarProviderCombo;
        internal CheckBox PronounAiLearnCheck;
        internal Button ToggleDictToolsButton;
        internal TextBlock ThemesToolbarPopupFooterTitle;
        internal Path ThemesToolbarPopupFooterIcon;
        internal StackPanel ThemesToolbarPopupFooterStackB;
        internal TextBox ThemesToolbarPopupFooterFieldA;
        internal TextBox ThemesToolbarPopupFooterFieldB;
        internal StackPanel ThemesToolbarPopupFooterStackC;
        internal Ellipse ThemesToolbarPopupFooterDotB;
        internal TextBlock ThemesToolbarPopupFooterMessage;
        internal ComboBox ThemesToolbarPopupFooterComboC;
        internal StackPanel ThemesToolbarPopupFooterStackD;
        internal TextBlock ThemesToolbarPopupFooterLabelB;
        internal Border ThemesToolbarPopupFooterBorder;
        internal TextBlock ThemesToolbarPopupFooterTextB;
        internal Button LoadPronounPairsTableButton;
        internal TextBlock ThemesToolbarPopupFooterLabelC;
        internal StackPanel ThemesToolbarPopupFooterStackE;
        internal TextBox PronounPairFilterBox;
        internal TextBlock ThemesToolbarPopupFooterTextC;
        internal ListBox ThemesToolbarPopupFooterListB;
        internal StackPanel ThemesToolbarPopupFooterStackF;
        internal TextBlock ThemesToolbarPopupFooterLabelD;
        internal TextBox SpeakerNameInputBox;
        internal TextBlock ThemesToolbarPopupFooterTextD;
        internal ComboBox ThemesToolbarPopupFooterComboD;
        internal ComboBox ThemesToolbarPopupFooterComboE;
        internal ComboBox ThemesToolbarPopupFooterComboF;
        internal Button PreviewSelectedSpeakerVoiceButton;
        internal TextBox SpeakerAliasesInputBox;
        internal TextBlock ThemesToolbarPopupFooterLabelE;
        internal TextBox SpeakerFilterBox;
        internal TextBlock ThemesToolbarPopupFooterTextE;
        /// <summary>
        /// An ItemsControl shows a list of items but, unlike the ListBox fields, has no notion of a
        /// selected item.
        /// </summary>
        internal ItemsControl ThemesToolbarPopupFooterItems;
        internal StackPanel ThemesToolbarPopupFooterStackG;
        internal TextBox GlossaryFilterBox;
        internal TextBlock ThemesToolbarPopupFooterLabelF;
        internal ListBox ThemesToolbarPopupFooterListC;
        internal TextBlock ThemesToolbarPopupFooterTextF;
        internal ScrollViewer ThemesToolbarPopupFooterScroller;
        internal Border ThemesToolbarPopupFooterBorderB;
        internal ComboBox ProviderRoutingCombo;
        internal RadioButton ThemesToolbarPopupFooterRadioA;
        internal RadioButton ThemesToolbarPopupFooterRadioB;
        internal RadioButton ThemesToolbarPopupFooterRadioC;
        internal RadioButton ThemesToolbarPopupFooterRadioD;
        internal RadioButton ThemesToolbarPopupFooterRadioE;
        internal StackPanel ThemesToolbarPopupFooterStackH;
        internal Border ThemesToolbarPopupFooterBorderC;
        internal ComboBox ThemesToolbarPopupFooterComboH;
        internal Ellipse ThemesToolbarPopupFooterDotC;
        internal TextBlock ThemesToolbarPopupFooterLabelG;
        internal Border ThemesToolbarPopupFooterBorderD;
        internal ItemsControl ThemesToolbarPopupFooterItemsB;
        internal TextBox ThemesToolbarPopupFooterFieldH;
        /// <summary>
        /// A separate TextBlock from StatusText; writing to one does not change the other.
        /// </summary>
        internal TextBlock StatusText2;
        internal Button ThemesToolbarPopupFooterButtonD;
        internal TextBlock ThemesToolbarPopupFooterLabelH;
        internal Border ThemesToolbarPopupFooterBorderE;
        internal ComboBox ThemesToolbarPopupFooterComboI;
        internal ComboBox ThemesToolbarPopupFooterComboJ;
        internal Ellipse ThemesToolbarPopupFooterDotD;
        internal TextBlock ThemesToolbarPopupFooterTextH;
        internal Border ThemesToolbarPopupFooterBorderF;
        internal ItemsControl ThemesToolbarPopupFooterItemsC;
        internal TextBox ThemesToolbarPopupFooterFieldI;
        internal TextBlock ThemesToolbarPopupFooterLabelI;
        internal Button ThemesToolbarPopupFooterButtonE;
        internal TextBlock ThemesToolbarPopupFooterTextI;
        internal Border ThemesToolbarPopupFooterBorderG;
        internal ComboBox ThemesToolbarPopupFooterComboK;
        internal Ellipse ThemesToolbarPopupFooterDotE;
        internal TextBlock ThemesToolbarPopupFooterLabelJ;
        internal Border ThemesToolbarPopupFooterBorderH;
        internal ItemsControl ThemesToolbarPopupFooterItemsD;
        internal TextBox ThemesToolbarPopupFooterFieldJ;
        internal TextBlock ThemesToolbarPopupFooterTextJ;
        internal Button ThemesToolbarPopupFooterButtonF;
        internal TextBlock ThemesToolbarPopupFooterLabelK;
        internal Border ThemesToolbarPopupFooterBorderI;
        internal TextBox ThemesToolbarPopupFooterFieldK;
        internal TextBox ThemesToolbarPopupFooterFieldL;
        internal TextBlock ThemesToolbarPopupFooterTextK;
        internal StackPanel ThemesToolbarPopupFooterStackI;
        internal Button ThemesToolbarPopupFooterButtonG;
        internal Button ThemesToolbarPopupFooterButtonH;
        internal TextBlock ThemesToolbarPopupFooterLabelL;
        internal Button ThemesToolbarPopupFooterButtonI;
        internal Button ThemesToolbarPopupFooterButtonJ;
        internal TextBlock ThemesToolbarPopupFooterTextL;
        internal Button ThemesToolbarPopupFooterButtonK;
        internal Button ThemesToolbarPopupFooterButtonL;
        internal TextBlock ThemesToolbarPopupFooterLabelM;
        internal ScrollViewer ThemesToolbarPopupFooterScrollerB;
        internal RadioButton ThemesToolbarPopupFooterRadioF;
        internal RadioButton ThemesToolbarPopupFooterRadioG;
        internal StackPanel ThemesToolbarPopupFooterStackJ;
        internal Border ThemesToolbarPopupFooterBorderJ;
        internal Button TestOverlayButton;
        internal Border ThemesToolbarPopupFooterBorderK;
        internal OutlinedTextBlock ThemesToolbarPopupFooterOutlineA;
        internal OutlinedTextBlock ThemesToolbarPopupFooterOutlineB;
        internal Grid ThemesToolbarPopupFooterGrid;
        internal TextBlock ThemesToolbarPopupFooterTextM;
        internal Border ThemesToolbarPopupFooterBorderL;
        internal OutlinedTextBlock ThemesToolbarPopupFooterOutlineC;
        internal OutlinedTextBlock ThemesToolbarPopupFooterOutlineD;
        internal OutlinedTextBlock ThemesToolbarPopupFooterOutlineE;
        internal ComboBox OverlayVisualStyleCombo;
        internal Slider OverlayFontSizeSlider;
        internal TextBlock ThemesToolbarPopupFooterLabelN;
        internal Slider OverlayMaxWidthSlider;
        internal TextBlock ThemesToolbarPopupFooterTextN;
        internal StackPanel ThemesToolbarPopupFooterStackK;
        internal Slider OverlaySettingsSlider;
        internal TextBlock ThemesToolbarPopupFooterLabelO;
        internal TextBlock ThemesToolbarPopupFooterLabelP;
        internal TextBlock ThemesToolbarPopupFooterLabelQ;
        internal ComboBox SpeakerLayoutCombo;
        internal ComboBox SpeakerColorCombo;
        internal CheckBox ShowEnglishCheck;
        internal CheckBox RollingSubCheck;
        internal ComboBox OverlayDisplayModeCombo;
        internal StackPanel ThemesTailPanelA;
        internal ComboBox SourceCoverStyleCombo;
        internal StackPanel ThemesTailPanelB;
        internal TextBlock ThemesTailTextA;
        /// <summary>
        /// The margin arrives as text, so any number drawn from it depends on parsing what the user
        /// typed.
        /// </summary>
        internal TextBox OverlayBottomMarginBox;
        internal Button ToggleAutoAlignOverlayButton;
        internal Path ThemesTailIconA;
        internal TextBlock ThemesTailTextB;
        internal Button ToggleMoveOverlayButton;
        internal Path ThemesTailIconB;
        internal TextBlock ThemesTailTextC;
        internal StackPanel ThemesTailPanelC;
        internal TextBlock ThemesTailTextD;
        internal Button CalibrateCaptureViewportButton;
        internal TextBlock ThemesTailTextE;
        internal ComboBox SubtitleScrollModeCombo;
        internal StackPanel ThemesTailPanelD;
        /// <summary>
        /// Like the other sliders, its Value is a double, so code that needs a whole-number step
        /// must round or truncate it.
        /// </summary>
        internal Slider HistoryScaleStepSlider;
        internal TextBlock ThemesTailTextF;
        internal Slider HistoryFadeStepSlider;
        internal TextBlock ThemesTailTextG;
        internal StackPanel ThemesTailPanelE;
        internal Border ThemesTailBorderA;
        internal Border ThemesTailBorderB;
        internal OutlinedTextBlock ThemesTailOutlineA;
        internal OutlinedTextBlock ThemesTailOutlineB;
        internal OutlinedTextBlock ThemesTailOutlineC;
        internal OutlinedTextBlock ThemesTailOutlineD;
        internal OutlinedTextBlock ThemesTailOutlineE;
        internal ComboBox TvVisualStyleCombo;
        internal Slider ThemesTailSliderC;
        internal TextBlock ThemesTailTextH;
        internal StackPanel ThemesTailPanelF;
        internal Slider TvBgOpacitySlider;
        internal TextBlock ThemesTailTextI;
        internal ComboBox TvSpeakerLayoutCombo;
        internal ComboBox TvSpeakerColorCombo;
        internal ComboBox TvSubWidthCombo;
        internal CheckBox TvShowSourceCheck;
        internal ComboBox TvSubModeCombo;
        internal TextBlock ThemesTailTextJ;
        internal TextBlock ThemesTailTextK;
        internal Slider ThemesTailSliderE;
        internal TextBlock ThemesTailTextL;
        internal TextBlock ThemesTailTextM;
        internal ComboBox TvScrollModeCombo;
        internal StackPanel ThemesTailPanelG;
        internal Slider TvHistoryScaleStepSlider;
        internal TextBlock ThemesTailTextN;
        internal Slider TvHistoryFadeStepSlider;
        internal TextBlock ThemesTailTextO;
        internal ComboBox TvKeepLastCombo;
        internal ScrollViewer ThemesTailScroller;
        internal CheckBox TtsEnabledCheck;
        internal ComboBox TtsEngineCombo;
        internal TextBlock ThemesTailTextP;
        internal StackPanel ThemesTailPanelH;
        internal TextBlock ThemesTailTextQ;
        internal Slider TtsSpeechRateSlider;
        internal TextBlock ThemesTailTextR;
        internal Slider TtsVolumeSlider;
        internal ComboBox TtsRouteCombo;
        internal StackPanel ThemesTailPanelI;
        internal TextBlock ThemesTailTextS;
        internal Slider TvVoiceVolumeSlider;
        internal StackPanel ThemesTailPanelJ;
        internal ComboBox TtsVoiceCombo;
        internal CheckBox VoiceOnlyHideSubtitlesCheck;
        internal CheckBox TtsMultiVoiceCheck;
        internal CheckBox TtsSpeakSpeakerCheck;
        internal CheckBox TtsAutoSpeedLongLinesCheck;
        internal ComboBox TtsOverlapModeCombo;
        internal TextBlock ThemesTailTextT;
        internal Slider TtsQueueCatchUpSlider;
        internal TextBlock ThemesTailTextU;
        internal Button InstallVieNeuButton;
        internal Path ThemesTailIconC;
        internal TextBlock ThemesTailTextV;
        internal Button UninstallVieNeuNanoButton;
        internal RadioButton VieNeuStandardTierRadio;
        internal Ellipse ThemesTailDotA;
        internal TextBlock ThemesTailTextW;
        internal StackPanel ThemesTailPanelK;
        internal Button InstallVieNeuTurboButton;
        internal Path ThemesTailIconD;
        internal TextBlock ThemesTailTextX;
        internal Button UninstallVieNeuTurboButton;
        internal RadioButton VieNeuHighTierRadio;
        internal Ellipse ThemesTailDotB;
        internal TextBlock ThemesTailTextY;
        internal Button InstallPiperButton;
        internal Path ThemesTailIconE;
        internal TextBlock ThemesTailTextZ;
        internal Button UninstallPiperButton;
        internal Ellipse ThemesTailDotC;
        internal TextBlock ThemesTailTextAa;
        internal TextBlock ThemesTailTextAb;
        internal TextBlock ThemesTailTextAc;
        internal WrapPanel ThemesTailWrap;
        internal ItemsControl ThemesTailItems;
        internal ScrollViewer ThemesTailScrollerB;
        internal Button OpenFeatureShowcaseButton;
        internal Button OpenStartupFaqButton;
        internal Button ThemesTailButtonL;
        internal Button ThemesTailButtonM;
        internal TextBlock ThemesTailTextAd;
        internal TextBlock ThemesTailTextAe;
        internal TextBlock ThemesTailTextAf;
        internal ScrollViewer ThemesTailScrollerC;
        internal TextBlock ThemesTailTextAg;
        internal Button ViewCurrentChangelogButton;
        internal Button ThemesTailButtonO;
        internal Button CheckUpdateButton;
        internal TextBlock ThemesTailTextAh;
        internal TextBlock ThemesTailTextAi;
        internal Ellipse ThemesTailDotD;
        internal TextBlock ThemesTailTextAj;
        internal CheckBox AutoCheckUpdatesCheck;
        internal TextBox ThemesTailBoxB;
        internal TextBox ThemesTailBoxC;
        internal Grid ThemesTailGrid;
        internal Path TourScrimPath;
        internal Canvas ThemesTailCanvas;
        internal Border ThemesTailBorderC;
        internal Border ThemesTailBorderD;
        internal TextBlock ThemesTailTextAk;
        internal StackPanel ThemesTailPanelL;
        internal Path ThemesTailIconG;
        internal TextBlock ThemesTailTextAl;
        internal TextBlock ThemesTailTextAm;
        internal TextBlock ThemesTailTextAn;
        internal Button TourPrevButton;
        internal Button TourNextButton;
        internal TextBlock ThemesTailTextAo;
        internal Path ThemesTailIconH;
        /// <summary>
        /// Private and starts false. Nothing outside MainWindow can set it, so MainWindow's own
        /// code alone controls this flag.
        /// </summary>
        private bool initialized;

        /// <summary>
        /// Binds to the Win32 DwmSetWindowAttribute export in dwmapi.dll. The int result is an
        /// HRESULT: 0 means success and negative means failure, and it is returned rather than
        /// thrown, so a caller has to check it. attrValue passes by reference, so the native side
        /// gets a pointer to the int, and attrSize must be that int's size in bytes, 4. hwnd must
        /// be a live top-level window handle; for a WPF window that handle exists only once its
        /// HwndSource has been created.
        /// </summary>
        [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);
    }
}
