using App.Composition;
using PS5Translator.Windows.Views;

namespace App.LiveSession;

/// <summary>
/// The control groups that the Bind* steps hand to their modules. Each view takes the controls
/// that carry its module's handlers in MainWindow.Generated.cs (Connect); a control with no
/// handler is the one that sits beside them there (by connection id).
/// </summary>
internal static partial class MainWindowBinder
{
    /// <summary>
    /// Arguments are positional, so the view's parameter list alone decides what each control
    /// becomes. Inserting or dropping one control shifts every later control into the wrong slot,
    /// and the compiler only notices where the types differ. Several controls here also go to other
    /// views: ThemeRadioDark and ClearStylePromptButton to ScrollPanelView, and
    /// ThemesToolbarPopupRadioA and AutoCheckUpdatesCheck to ControlPanelView. Each view then holds
    /// the same instance, so a change made through one shows in all of them.
    /// </summary>
    private static MainView CreateMainView(MainWindow window)
    {
        // The window's fields are read at the moment of the call. They must already have been
        // filled in by Connect, or the view receives a null for each one that has not.
        return new MainView(
            window.RootBorder, window.MainGrid, window.CoverImage, window.OverlayCanvas, window.PreviewImage,
            window.PreviewGrid, window.ThumbnailImage, window.ToggleThemeButton, window.CloseIcon, window.TitleText,
            window.PresetMoreMenuButton, window.DeletePresetMenuItem, window.LanguageCombo, window.LanguagePanel, window.SearchBox,
            window.ThemeRadioDark, window.ThemesPreviewImage, window.ThemesIconImage, window.ThemesBackgroundImage,
            window.ThemesEffectImage, window.ThemesToolbarImage, window.ThemesToolbarHeaderImage, window.ThemesToolbarPopupRadioA,
            window.ThemesToolbarPopupRadioB, window.ThemesToolbarPopupRadioC, window.ThemesToolbarPopupRadioD,
            window.ThemesToolbarPopupRadioE, window.ThemesToolbarPopupListPanel, window.ThemesToolbarPopupFooterStack,
            window.ThemesToolbarPopupFooterCaption, window.ThemesToolbarPopupFooterCombo, window.ClearStylePromptButton,
            window.RulesStylePromptBox, window.ThemesToolbarPopupFooterHint, window.ThemesToolbarPopupFooterNote,
            window.ThemesToolbarPopupFooterStackC, window.ThemesToolbarPopupFooterDotB, window.ThemesToolbarPopupFooterMessage,
            window.ThemesToolbarPopupFooterComboC, window.ThemesToolbarPopupFooterStackD, window.ThemesToolbarPopupFooterLabelB,
            window.ThemesToolbarPopupFooterBorder, window.ThemesToolbarPopupFooterTextB, window.ThemesToolbarPopupFooterLabelC,
            window.ThemesToolbarPopupFooterStackE, window.PronounPairFilterBox, window.ThemesToolbarPopupFooterTextC,
            window.ThemesToolbarPopupFooterListB, window.ThemesToolbarPopupFooterStackF, window.ThemesToolbarPopupFooterLabelD,
            window.SpeakerNameInputBox, window.ThemesToolbarPopupFooterTextD, window.ThemesToolbarPopupFooterComboD,
            window.ThemesToolbarPopupFooterComboE, window.ThemesToolbarPopupFooterComboF, window.SpeakerAliasesInputBox,
            window.ThemesToolbarPopupFooterLabelE, window.SpeakerFilterBox, window.ThemesToolbarPopupFooterTextE,
            window.ThemesToolbarPopupFooterItems, window.ThemesToolbarPopupFooterStackG, window.GlossaryFilterBox,
            window.ThemesToolbarPopupFooterLabelF, window.ThemesToolbarPopupFooterListC, window.ThemesToolbarPopupFooterTextF,
            window.ThemesToolbarPopupFooterComboE, window.ThemesTailTextAd,
            window.ThemesTailTextAi, window.StatusRun, window.AutoCheckUpdatesCheck,
            window.ThemesTailBoxB, window.ThemesTailBoxC);
    }

    /// <summary>
    /// PlayModeCombo is passed here and also to MainWindowControls and ScrollPanelView. Handlers
    /// attached through any of these views land on that one combo box, so a selection change
    /// reaches every module that subscribed.
    /// </summary>
    private static VoiceSettingsView CreateVoiceSettingsView(MainWindow window)
    {
        return new VoiceSettingsView(
            window.PlayModeCombo, window.TtsEnabledCheck, window.VoiceOnlyHideSubtitlesCheck, window.LiveAudioSpeakCheck,
            window.TtsEngineCombo, window.ThemesTailPanelH, window.ThemesTailPanelJ, window.ThemesTailTextP,
            window.ThemesTailTextQ, window.TtsSpeechRateSlider, window.ThemesTailTextR, window.TtsVolumeSlider,
            window.TtsRouteCombo, window.TtsVoiceCombo, window.TtsMultiVoiceCheck, window.TtsSpeakSpeakerCheck,
            window.TtsAutoSpeedLongLinesCheck, window.TtsOverlapModeCombo, window.ThemesTailTextT, window.TtsQueueCatchUpSlider,
            window.ThemesTailTextU, window.ThemesTailPanelK, window.VieNeuStandardTierRadio, window.VieNeuHighTierRadio,
            window.InstallVieNeuButton, window.ThemesTailIconC, window.ThemesTailTextV, window.UninstallVieNeuNanoButton,
            window.ThemesTailDotA, window.ThemesTailTextAb, window.InstallVieNeuTurboButton, window.ThemesTailIconD,
            window.ThemesTailTextX, window.UninstallVieNeuTurboButton, window.ThemesTailDotB, window.ThemesTailTextY,
            window.ResultBorder, window.ResultText, window.InstallPiperButton, window.ThemesTailIconE,
            window.ThemesTailTextZ, window.UninstallPiperButton, window.ThemesTailDotC, window.ThemesTailTextAa,
            window.ThemesTailTextW, window.ThemesTailWrap, window.ThemesTailItems);
    }

    /// <summary>
    /// This is the longest positional list in this file. Only the constructor's parameter order
    /// says which slot each control fills.
    /// </summary>
    private static MainWindowControls CreateMainWindowControls(MainWindow window)
    {
        return new MainWindowControls(
            window.ErrorGrid, window.ErrorDot, window.ErrorText, window.PlayModeCombo,
            window.Ps5IpBox, window.ThemesEffectAddButton, window.LaunchTvAppButton,
            window.ThemesEffectNameText, window.OpenLanTvPickerButton, window.ThemesEffectInfoText,
            window.OpenTvInstallerButton, window.ThemesEffectStateBorder, window.ThemesEffectFrameBorder, window.ThemesEffectGrid,
            window.ThemesEffectListPanel, window.ThemesEffectDetailPanel, window.ThemesEffectDetailCombo,
            window.ThemesEffectFooterPanel, window.ThemesEffectFooterText, window.TvAutoLaunchOnStartCheck,
            window.ToggleTvOnboardingGuideButton, window.ThemesEffectFooterLabel, window.ThemesFooterGrid,
            window.ThemesEffectDot, window.ThemesEffectTagText, window.FixWindowsFirewallButton,
            window.ThemesEffectStateText, window.ThemesEffectContentBorder, window.ThemesEffectContentPanel,
            window.ThemesFooterRadioB, window.ThemesToolbarButton, window.ThemesToolbarDot,
            window.ThemesToolbarLabel, window.ThemesToolbarSubLabel, window.ThemesToolbarItemBorder,
            window.ThemesToolbarFooterPanel, window.ThemesToolbarAddButton, window.ThemesToolbarEditButton,
            window.ThemesToolbarIcon, window.ThemesToolbarTitle, window.LanPortBox,
            window.LanPinBox, window.ThemesToolbarValueLabel, window.CopyObsUrlButton,
            window.ThemesToolbarSearchBox, window.CopyLanUrlButton, window.ThemesToolbarUrlBox,
            window.ThemesToolbarFilterBorder, window.ThemesToolbarFilterImage, window.ThemesToolbarFilterText,
            window.OverlayVisualStyleCombo, window.OverlayFontSizeSlider, window.OverlayMaxWidthSlider,
            window.OverlaySettingsSlider, window.SpeakerLayoutCombo, window.SpeakerColorCombo,
            window.AutoBorderlessCheck, window.ShowEnglishCheck, window.OverlayDisplayModeCombo, window.SourceCoverStyleCombo,
            window.SubtitleScrollModeCombo, window.HistoryScaleStepSlider, window.HistoryFadeStepSlider,
            window.ThemesTailBorderA, window.ThemesTailBorderB, window.ThemesTailOutlineA,
            window.ThemesTailOutlineB, window.ThemesTailOutlineC, window.ThemesTailOutlineD, window.ThemesTailOutlineE,
            window.TvVisualStyleCombo, window.ThemesTailSliderC, window.ThemesTailTextH,
            window.ThemesTailPanelF, window.TvBgOpacitySlider, window.ThemesTailTextI,
            window.TvSpeakerLayoutCombo, window.TvSpeakerColorCombo, window.TvSubWidthCombo,
            window.TvShowSourceCheck, window.TvSubModeCombo, window.ThemesTailTextJ,
            window.ThemesTailTextK, window.ThemesTailSliderE, window.ThemesTailTextL,
            window.ThemesTailTextM, window.TvScrollModeCombo, window.ThemesTailPanelG,
            window.TvHistoryScaleStepSlider, window.ThemesTailTextN, window.TvHistoryFadeStepSlider,
            window.ThemesTailTextO, window.TvKeepLastCombo, window.ThemesTailTextS,
            window.TvVoiceVolumeSlider);
    }

    /// <summary>
    /// SidebarConnectionRadio and SyncDeltaPacksButton are also given to ScrollPanelView, and
    /// AutoCheckUpdatesCheck to MainView, so these views share those instances.
    /// </summary>
    private static ControlPanelView CreateControlPanelView(MainWindow window)
    {
        return new ControlPanelView(
            window.SidebarConnectionRadio, window.ThemesToolbarPopupRadioA,
            window.ThemesToolbarPopupFooterPanel, window.ThemesToolbarPopupFooterText,
            window.ThemesToolbarPopupFooterList, window.CheckRemoteDictionariesButton, window.ThemesToolbarPopupAccentDot,
            window.ThemesToolbarPopupAccentText, window.HistoryOpenButton, window.HistoryDate,
            window.ThemesToolbarSortCombo, window.UnloadActiveDictionaryButton, window.DeleteActiveDictionaryButton,
            window.ThemesToolbarSortText, window.ThemesToolbarSortDot,
            window.ThemesToolbarStatusText, window.FavoriteText,
            window.HistoryDeleteButton, window.HistoryDot, window.HistoryTitle,
            window.ViewCurrentChangelogButton, window.ThemesTailButtonO, window.CheckUpdateButton,
            window.ThemesTailTextAh, window.ThemesTailDotD, window.ThemesTailTextAj,
            window.AutoCheckUpdatesCheck, window.ThemesToolbarStatusPanel, window.ThemesToolbarTagPanel,
            window.ManualGameInputBox, window.ThemesToolbarTagText, window.ThemesToolbarPopup,
            window.ThemesToolbarPopupList, window.ThemesToolbarPopupCheck, window.ThemesToolbarPopupText,
            window.ThemesToolbarPopupPanel, window.ThemesToolbarPopupDot, window.ThemesToolbarPopupLabel,
            window.ClearManualGameButton, window.FavoriteBorder, window.RejectAutoGameButton,
            window.DismissGamePromptButton, window.NotifyDot, window.NotifyText,
            window.NotifyTitle, window.NotifyBorder, window.TagWrapPanel, window.FilterWrapPanel,
            window.PromptGameInputBox, window.FilterLabel, window.FilterPopup,
            window.FilterList, window.ConfirmPromptGameButton, window.FilterEnabledCheck,
            window.SyncDeltaPacksButton, window.ThemesToolbarPopupFooterDot, window.ThemesToolbarPopupFooterLabel,
            window.ShareCommunitySourceLinesCheck, window.ThemesToolbarPopupStatusDot, window.ThemesToolbarPopupStatusText,
            window.ThemesToolbarPopupOkButton, window.ThemesToolbarPopupCancelButton, window.PsnPresenceLogoutButton,
            window.PsnResetBothButton, window.PsnPresenceAutoSwitchCheck, window.ThemesFooterDot,
            window.ThemesFooterText, window.ThemesFooterButtonA, window.ThemesFooterButtonB,
            window.JumpToDictionaryPsnButton);
    }

    /// <summary>
    /// ChoicePanelView takes 29 arguments and stores them slot by slot. DownloadBorder and
    /// DownloadText become the select-ROI badge, QueueBorder and QueueText the menu-translate
    /// badge, and HistoryBorder and HistoryText the quick-translate badge.
    /// ThemesToolbarPopupFooterButtonG, ButtonH and LabelL become the select-ROI hotkey button, its
    /// reset button and its state text. ThemesTailTextAe to Ag fill the three hotkey texts.
    /// </summary>
    private static ChoicePanelView CreateChoicePanelView(MainWindow window)
    {
        return new ChoicePanelView(
            window.DownloadBorder, window.DownloadText, window.QueueBorder,
            window.QueueText, window.HistoryBorder, window.HistoryText,
            window.ThemesToolbarPopupFooterRadioA, window.ThemesToolbarPopupFooterRadioB, window.ThemesToolbarPopupFooterRadioC,
            window.ThemesToolbarPopupFooterRadioD, window.ThemesToolbarPopupFooterRadioE, window.ThemesToolbarPopupFooterStackH,
            window.ThemesToolbarPopupFooterBorderC, window.ThemesToolbarPopupFooterBorderE,
            window.ThemesToolbarPopupFooterBorderG, window.ThemesToolbarPopupFooterBorderI,
            window.ThemesToolbarPopupFooterStackI, window.ThemesToolbarPopupFooterButtonG,
            window.ThemesToolbarPopupFooterButtonH, window.ThemesToolbarPopupFooterLabelL, window.ThemesToolbarPopupFooterButtonI,
            window.ThemesToolbarPopupFooterButtonJ, window.ThemesToolbarPopupFooterTextL, window.ThemesToolbarPopupFooterButtonK,
            window.ThemesToolbarPopupFooterButtonL, window.ThemesToolbarPopupFooterLabelM, window.ThemesTailTextAe,
            window.ThemesTailTextAf, window.ThemesTailTextAg);
    }

    /// <summary>
    /// There are 29 arguments for ScrollPanelView's 29 fields, and the view's names do not follow
    /// the window's. ThemeRadioDark is stored as ModeRadioTwo and RegionRadioJp as ThemeRadioOne.
    /// ThemesTailBorderC and D become FirstBorder and SecondBorder, and ThemesTailIconG and IconH
    /// become SecondIconPath and ThirdIconPath. To find where a control is used through this view,
    /// search by the window name.
    /// </summary>
    private static ScrollPanelView CreateScrollPanelView(MainWindow window)
    {
        return new ScrollPanelView(
            window.SidebarConnectionRadio, window.ThemeRadioDark, window.JumpAppearanceButton, window.JumpTtsButton,
            window.JumpModelsButton, window.SyncDeltaPacksButton, window.ClearStylePromptButton,
            window.ToggleDictToolsButton, window.ThemesScroller, window.ThemesToolbarScroller,
            window.ThemesToolbarPopupFooterScroller, window.ThemesToolbarPopupFooterScrollerB,
            window.ThemesTailScroller, window.PlayModeCombo, window.RegionRadioJp, window.SmartTvRadio,
            window.ThemesTailGrid, window.TourScrimPath, window.ThemesTailBorderC,
            window.ThemesTailBorderD, window.ThemesTailTextAk, window.ThemesTailPanelL,
            window.ThemesTailIconG, window.ThemesTailTextAl, window.ThemesTailTextAm, window.ThemesTailTextAn,
            window.TourPrevButton, window.ThemesTailTextAo, window.ThemesTailIconH);
    }

    /// <summary>
    /// Members are set by name here, so the order of these lines has no effect, unlike the
    /// positional factories above. A member left out of the initializer keeps its default value.
    /// The primary, secondary and tertiary sets do not follow the window's suffix letters.
    /// StatusText is LabelG, SecondaryStatusText is TextH, TertiaryStatusText is LabelJ, and
    /// KeyHintText comes from StatusText2.
    /// </summary>
    private static ProviderSettingsControls CreateProviderSettingsControls(MainWindow window)
    {
        // RoutePrimaryRadio, RouteFallbackRadio and RouteDisabledRadio are the same radio buttons
        // that ChoicePanelView holds as FirstRadio to ThirdRadio, so both objects act on those
        // three controls.
        return new ProviderSettingsControls
        {
            KeyInputBox = window.ThemesToolbarPopupFooterFieldH,
            SecondaryKeyInputBox = window.ThemesToolbarPopupFooterFieldI,
            TertiaryKeyInputBox = window.ThemesToolbarPopupFooterFieldJ,
            AddKeyButton = window.ThemesToolbarPopupFooterButtonD,
            SecondaryAddKeyButton = window.ThemesToolbarPopupFooterButtonE,
            TertiaryAddKeyButton = window.ThemesToolbarPopupFooterButtonF,
            KeyListItems = window.ThemesToolbarPopupFooterItemsB,
            SecondaryKeyListItems = window.ThemesToolbarPopupFooterItemsC,
            TertiaryKeyListItems = window.ThemesToolbarPopupFooterItemsD,
            KeyListBorder = window.ThemesToolbarPopupFooterBorderD,
            SecondaryKeyListBorder = window.ThemesToolbarPopupFooterBorderF,
            TertiaryKeyListBorder = window.ThemesToolbarPopupFooterBorderH,
            StatusIndicator = window.ThemesToolbarPopupFooterDotC,
            SecondaryStatusIndicator = window.ThemesToolbarPopupFooterDotD,
            TertiaryStatusIndicator = window.ThemesToolbarPopupFooterDotE,
            StatusText = window.ThemesToolbarPopupFooterLabelG,
            SecondaryStatusText = window.ThemesToolbarPopupFooterTextH,
            TertiaryStatusText = window.ThemesToolbarPopupFooterLabelJ,
            KeyHintText = window.StatusText2,
            SecondaryKeyHintText = window.ThemesToolbarPopupFooterLabelI,
            TertiaryKeyHintText = window.ThemesToolbarPopupFooterTextJ,
            KeyCountText = window.ThemesToolbarPopupFooterLabelH,
            TertiaryLabelText = window.ThemesToolbarPopupFooterLabelK,
            FooterText = window.ThemesToolbarPopupFooterTextI,
            FooterHintText = window.ThemesToolbarPopupFooterTextK,
            RoutePrimaryRadio = window.ThemesToolbarPopupFooterRadioA,
            RouteFallbackRadio = window.ThemesToolbarPopupFooterRadioB,
            RouteDisabledRadio = window.ThemesToolbarPopupFooterRadioC,
            ProviderRoutingCombo = window.ProviderRoutingCombo,
            ModelComboBox = window.ThemesToolbarPopupFooterComboJ,
            RegionComboBox = window.ThemesToolbarPopupFooterComboI,
            RouteComboBox = window.ThemesToolbarPopupFooterComboH,
            TertiaryComboBox = window.ThemesToolbarPopupFooterComboK,
            PronounSidecarProviderCombo = window.PronounSidecarProviderCombo,
            ProxyUrlBox = window.ThemesToolbarPopupFooterFieldK,
            ProxyPortBox = window.ThemesToolbarPopupFooterFieldL,
            PronounCheck = window.PronounCheck,
            PronounRewriteCheck = window.PronounRewriteCheck,
            ProfanitySoftenCheck = window.ProfanitySoftenCheck,
            PronounAiLearnCheck = window.PronounAiLearnCheck,
            OptionsPanel = window.ThemesToolbarPopupFooterRow,
        };
    }
}
