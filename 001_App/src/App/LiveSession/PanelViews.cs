/*
 * Three sealed classes each take every control of one screen through a single positional
 * constructor and store each control in a public readonly field of matching name. They have no
 * checks and no other logic. A caller builds a view once, passing the controls in the
 * constructor's parameter order, and afterwards reads the fields. The references cannot be
 * reassigned, but the controls' own state stays changeable through them. The three classes share
 * no state: names such as SmartTvRadio and PlayModeCombo appear in more than one view, but each
 * view holds its own field. Constructor order differs from field order, and runs of parameters
 * share a type, so the parameter list is the contract a caller must match.
 */
namespace App.LiveSession {
    /// <summary>
    /// Holds 29 controls in 29 fields, each assigned exactly once in the constructor. The class has
    /// no event handlers or methods beyond the constructor, so any reaction to clicks, checks or
    /// text happens in code that reads these fields.
    /// </summary>
    public sealed class ChoicePanelView {
        /// <summary>
        /// ActionBorder and ButtonBorder share this declaration with the three badge borders, but
        /// the constructor takes them 15th and 16th, after the option borders, rather than next to
        /// the badges.
        /// </summary>
        public readonly System.Windows.Controls.Border SelectRoiHotkeyBadgeBorder, MenuTranslateHotkeyBadgeBorder, QuickTranslateHotkeyBadgeBorder, ActionBorder, ButtonBorder;
        /// <summary>
        /// MenuTranslateHotkeyText and QuickTranslateHotkeyText are declared here with the badge
        /// texts, while SelectRoiHotkeyText is declared with the state texts. All three are the
        /// last three constructor parameters, in SelectRoi, MenuTranslate, QuickTranslate order.
        /// </summary>
        public readonly System.Windows.Controls.TextBlock SelectRoiHotkeyBadgeText, MenuTranslateHotkeyBadgeText, QuickTranslateHotkeyBadgeText, MenuTranslateHotkeyText, QuickTranslateHotkeyText;
        /// <summary>
        /// The five radios are parameters 7 to 11. Passing them in another order compiles and
        /// leaves, for example, FirstRadio holding the control meant for SecondRadio, so only
        /// position ties each radio to its field.
        /// </summary>
        public readonly System.Windows.Controls.RadioButton FirstRadio, SecondRadio, ThirdRadio, FourthRadio, FifthRadio;
        /// <summary>
        /// The two stacks are not adjacent in the parameter list: optionStack is 12th and
        /// buttonStack 17th, with the option, action and button borders between them.
        /// </summary>
        public readonly System.Windows.Controls.StackPanel OptionStack, ButtonStack;
        /// <summary>
        /// With these two the view holds seven Border fields. optionBorderOne, optionBorderTwo,
        /// actionBorder and buttonBorder are four same-typed parameters in a row (13th to 16th),
        /// which the compiler accepts in any order.
        /// </summary>
        public readonly System.Windows.Controls.Border OptionBorderOne, OptionBorderTwo;
        /// <summary>
        /// There are six Button fields, a hotkey button and a reset button for each of three slots.
        /// All six share one type, so only their parameter positions (18, 19, 21, 22, 24 and 25)
        /// bind each one to its field.
        /// </summary>
        public readonly System.Windows.Controls.Button SelectRoiHotkeyButton, SelectRoiHotkeyResetButton, MenuTranslateHotkeyButton, MenuTranslateHotkeyResetButton, QuickTranslateHotkeyButton, QuickTranslateHotkeyResetButton;
        /// <summary>
        /// The three state texts are parameters 20, 23 and 26, each one after its slot's reset
        /// button. SelectRoiHotkeyText is 27th and begins, with the state text before it, a run of
        /// four TextBlocks (26th to 29th) that can be reordered without a compile error.
        /// </summary>
        public readonly System.Windows.Controls.TextBlock SelectRoiHotkeyStateText, MenuTranslateHotkeyStateText, QuickTranslateHotkeyStateText, SelectRoiHotkeyText;
        /// <summary>
        /// Arguments are taken by position. Their order groups controls by screen area (hotkey
        /// badges, radios, hotkey buttons and their labels), not by the type grouping of the field
        /// declarations. Callers must follow this parameter list. Adjacent parameters share a type,
        /// such as selectRoiHotkeyButton and selectRoiHotkeyResetButton or
        /// quickTranslateHotkeyStateText and selectRoiHotkeyText, so swapping two of them compiles
        /// without error and silently wires the wrong control.
        /// </summary>
        public ChoicePanelView(System.Windows.Controls.Border selectRoiHotkeyBadgeBorder, System.Windows.Controls.TextBlock selectRoiHotkeyBadgeText, System.Windows.Controls.Border menuTranslateHotkeyBadgeBorder, System.Windows.Controls.TextBlock menuTranslateHotkeyBadgeText, System.Windows.Controls.Border quickTranslateHotkeyBadgeBorder, System.Windows.Controls.TextBlock quickTranslateHotkeyBadgeText, System.Windows.Controls.RadioButton firstRadio, System.Windows.Controls.RadioButton secondRadio, System.Windows.Controls.RadioButton thirdRadio, System.Windows.Controls.RadioButton fourthRadio, System.Windows.Controls.RadioButton fifthRadio, System.Windows.Controls.StackPanel optionStack, System.Windows.Controls.Border optionBorderOne, System.Windows.Controls.Border optionBorderTwo, System.Windows.Controls.Border actionBorder, System.Windows.Controls.Border buttonBorder, System.Windows.Controls.StackPanel buttonStack, System.Windows.Controls.Button selectRoiHotkeyButton, System.Windows.Controls.Button selectRoiHotkeyResetButton, System.Windows.Controls.TextBlock selectRoiHotkeyStateText, System.Windows.Controls.Button menuTranslateHotkeyButton, System.Windows.Controls.Button menuTranslateHotkeyResetButton, System.Windows.Controls.TextBlock menuTranslateHotkeyStateText, System.Windows.Controls.Button quickTranslateHotkeyButton, System.Windows.Controls.Button quickTranslateHotkeyResetButton, System.Windows.Controls.TextBlock quickTranslateHotkeyStateText, System.Windows.Controls.TextBlock selectRoiHotkeyText, System.Windows.Controls.TextBlock menuTranslateHotkeyText, System.Windows.Controls.TextBlock quickTranslateHotkeyText) {
            // The this. qualifier is optional here. Parameters are camelCase and C# names are
            // case-sensitive, so each unqualified assignment below already targets the field, not
            // the parameter.
            this.SelectRoiHotkeyBadgeBorder = selectRoiHotkeyBadgeBorder;
            // No argument is checked for null. A null control is stored as passed and fails only
            // when later code dereferences that field.
            SelectRoiHotkeyBadgeText = selectRoiHotkeyBadgeText;
            MenuTranslateHotkeyBadgeBorder = menuTranslateHotkeyBadgeBorder;
            MenuTranslateHotkeyBadgeText = menuTranslateHotkeyBadgeText;
            QuickTranslateHotkeyBadgeBorder = quickTranslateHotkeyBadgeBorder;
            QuickTranslateHotkeyBadgeText = quickTranslateHotkeyBadgeText;
            FirstRadio = firstRadio;
            SecondRadio = secondRadio;
            ThirdRadio = thirdRadio;
            FourthRadio = fourthRadio;
            FifthRadio = fifthRadio;
            // Readonly fields can be assigned only in a constructor or initializer, so these
            // assignments fix the references for the object's lifetime. The controls' text,
            // visibility and check state can still change through the fields.
            OptionStack = optionStack;
            OptionBorderOne = optionBorderOne;
            OptionBorderTwo = optionBorderTwo;
            ActionBorder = actionBorder;
            ButtonBorder = buttonBorder;
            // Nothing stops a caller from passing one control for two parameters. Both fields
            // would then refer to the same instance, and a change made through one shows through
            // the other.
            ButtonStack = buttonStack;
            // Each hotkey slot passes its hotkey button, its reset button and then its state label.
            // The reset buttons have no label field.
            SelectRoiHotkeyButton = selectRoiHotkeyButton;
            SelectRoiHotkeyResetButton = selectRoiHotkeyResetButton;
            SelectRoiHotkeyStateText = selectRoiHotkeyStateText;
            // The MenuTranslate and QuickTranslate slots repeat the SelectRoi order of hotkey
            // button, reset button and state text. Keeping that order lets these assignments be
            // checked against the parameter list slot by slot.
            MenuTranslateHotkeyButton = menuTranslateHotkeyButton;
            MenuTranslateHotkeyResetButton = menuTranslateHotkeyResetButton;
            MenuTranslateHotkeyStateText = menuTranslateHotkeyStateText;
            QuickTranslateHotkeyButton = quickTranslateHotkeyButton;
            QuickTranslateHotkeyResetButton = quickTranslateHotkeyResetButton;
            QuickTranslateHotkeyStateText = quickTranslateHotkeyStateText;
            SelectRoiHotkeyText = selectRoiHotkeyText;
            MenuTranslateHotkeyText = menuTranslateHotkeyText;
            QuickTranslateHotkeyText = quickTranslateHotkeyText;
        }
    }
    /// <summary>
    /// Holds 29 controls through 29 parameters and 29 assignments, with no other members. The
    /// constructor body assigns in parameter order, so it can be read as an index of where each
    /// argument goes.
    /// </summary>
    public sealed class ScrollPanelView {
        /// <summary>
        /// JumpAppearanceButton, JumpTtsButton and JumpModelsButton are typed RadioButton despite
        /// their names. Callers must pass RadioButton instances, and code using these fields gets
        /// RadioButton members such as IsChecked. ThemeRadioOne and SmartTvRadio are taken 15th and
        /// 16th, not with the first five radios.
        /// </summary>
        public readonly System.Windows.Controls.RadioButton SidebarConnectionRadio, ModeRadioTwo, JumpAppearanceButton, JumpTtsButton, JumpModelsButton, ThemeRadioOne, SmartTvRadio;
        /// <summary>
        /// TourPrevButton is declared with these three buttons but taken 27th, between
        /// thirdDetailText and statusText. The other three are parameters 6 to 8.
        /// </summary>
        public readonly System.Windows.Controls.Button SyncDeltaPacksButton, ClearStylePromptButton, ToggleDictToolsButton, TourPrevButton;
        /// <summary>
        /// The five scroll viewers are parameters 9 to 13, passed First to Fifth. Their names carry
        /// no other clue to which viewer is which, so position alone ties each argument to its
        /// field.
        /// </summary>
        public readonly System.Windows.Controls.ScrollViewer FirstScrollViewer, SecondScrollViewer, ThirdScrollViewer, FourthScrollViewer, FifthScrollViewer;
        /// <summary>
        /// PlayModeCombo is the 14th parameter and the only ComboBox. It is a separate field from
        /// OptionsPageView.PlayModeCombo, and nothing here makes the two refer to the same control.
        /// </summary>
        public readonly System.Windows.Controls.ComboBox PlayModeCombo;
        /// <summary>
        /// ContentGrid is the 17th parameter and the only Grid, directly before tourScrimPath.
        /// </summary>
        public readonly System.Windows.Controls.Grid ContentGrid;
        /// <summary>
        /// The three Path fields are taken 18th (tourScrimPath), 23rd (secondIconPath) and 29th
        /// (thirdIconPath). They share a type, so exchanging any two arguments compiles and binds
        /// the wrong shapes even though they are not adjacent.
        /// </summary>
        public readonly System.Windows.Shapes.Path TourScrimPath, SecondIconPath, ThirdIconPath;
        /// <summary>
        /// FirstBorder and SecondBorder are parameters 19 and 20, right after tourScrimPath.
        /// </summary>
        public readonly System.Windows.Controls.Border FirstBorder, SecondBorder;
        /// <summary>
        /// HeadingText (21st) is separated from the detail texts by detailStack and secondIconPath.
        /// FirstDetailText to ThirdDetailText are 24th to 26th, and StatusText is 28th, after
        /// tourPrevButton.
        /// </summary>
        public readonly System.Windows.Controls.TextBlock HeadingText, FirstDetailText, SecondDetailText, ThirdDetailText, StatusText;
        /// <summary>
        /// DetailStack is the 22nd parameter and the only StackPanel in this view.
        /// </summary>
        public readonly System.Windows.Controls.StackPanel DetailStack;
        /// <summary>
        /// Parameter order differs from field declaration order. The theme radios come after
        /// playModeCombo, tourPrevButton comes after the detail texts, and the three icon paths are
        /// spread across the list. Callers must follow this list. Runs of same-typed parameters,
        /// such as the five radios, the three buttons and the five scroll viewers, can be swapped
        /// without a compile error.
        /// </summary>
        public ScrollPanelView(System.Windows.Controls.RadioButton sidebarConnectionRadio, System.Windows.Controls.RadioButton modeRadioTwo, System.Windows.Controls.RadioButton jumpAppearanceButton, System.Windows.Controls.RadioButton jumpTtsButton, System.Windows.Controls.RadioButton jumpModelsButton, System.Windows.Controls.Button syncDeltaPacksButton, System.Windows.Controls.Button clearStylePromptButton, System.Windows.Controls.Button toggleDictToolsButton, System.Windows.Controls.ScrollViewer firstScrollViewer, System.Windows.Controls.ScrollViewer secondScrollViewer, System.Windows.Controls.ScrollViewer thirdScrollViewer, System.Windows.Controls.ScrollViewer fourthScrollViewer, System.Windows.Controls.ScrollViewer fifthScrollViewer, System.Windows.Controls.ComboBox playModeCombo, System.Windows.Controls.RadioButton themeRadioOne, System.Windows.Controls.RadioButton smartTvRadio, System.Windows.Controls.Grid contentGrid, System.Windows.Shapes.Path tourScrimPath, System.Windows.Controls.Border firstBorder, System.Windows.Controls.Border secondBorder, System.Windows.Controls.TextBlock headingText, System.Windows.Controls.StackPanel detailStack, System.Windows.Shapes.Path secondIconPath, System.Windows.Controls.TextBlock firstDetailText, System.Windows.Controls.TextBlock secondDetailText, System.Windows.Controls.TextBlock thirdDetailText, System.Windows.Controls.Button tourPrevButton, System.Windows.Controls.TextBlock statusText, System.Windows.Shapes.Path thirdIconPath) {
            // As in the other views, no argument is validated. Each assignment stores the
            // reference passed in, null included.
            SidebarConnectionRadio = sidebarConnectionRadio;
            ModeRadioTwo = modeRadioTwo;
            JumpAppearanceButton = jumpAppearanceButton;
            JumpTtsButton = jumpTtsButton;
            JumpModelsButton = jumpModelsButton;
            SyncDeltaPacksButton = syncDeltaPacksButton;
            ClearStylePromptButton = clearStylePromptButton;
            ToggleDictToolsButton = toggleDictToolsButton;
            FirstScrollViewer = firstScrollViewer;
            SecondScrollViewer = secondScrollViewer;
            ThirdScrollViewer = thirdScrollViewer;
            FourthScrollViewer = fourthScrollViewer;
            FifthScrollViewer = fifthScrollViewer;
            PlayModeCombo = playModeCombo;
            // ThemeRadioOne and SmartTvRadio are assigned after PlayModeCombo. This matches their
            // parameter positions, not the declaration that groups them with the first five
            // radios.
            ThemeRadioOne = themeRadioOne;
            SmartTvRadio = smartTvRadio;
            ContentGrid = contentGrid;
            TourScrimPath = tourScrimPath;
            FirstBorder = firstBorder;
            SecondBorder = secondBorder;
            HeadingText = headingText;
            DetailStack = detailStack;
            SecondIconPath = secondIconPath;
            FirstDetailText = firstDetailText;
            SecondDetailText = secondDetailText;
            ThirdDetailText = thirdDetailText;
            TourPrevButton = tourPrevButton;
            StatusText = statusText;
            ThirdIconPath = thirdIconPath;
        }
    }
    /// <summary>
    /// Gathers 127 controls through one constructor of 127 parameters, each assigned once to a
    /// readonly field of matching name. The class has no methods and only holds references for
    /// other code to use.
    /// </summary>
    public sealed class OptionsPageView {
        /// <summary>
        /// PcPlayModeRadio and SmartTvRadio are parameters 2 and 3, directly after playModeCombo.
        /// The four secondary radios follow primaryBorder as parameters 5 to 8, a same-typed run.
        /// This SmartTvRadio is independent of the field of that name in ScrollPanelView.
        /// </summary>
        public readonly System.Windows.Controls.RadioButton PcPlayModeRadio, SmartTvRadio, SecondaryRadioOne, SecondaryRadioTwo, SecondaryRadioThree, SecondaryRadioFour;
        /// <summary>
        /// Nineteen ComboBox fields are spread through the parameters by section. For example,
        /// tvSpeakerLayoutCombo, tvSubWidthCombo and tvScrollModeCombo are consecutive (107th to
        /// 109th) and can be swapped without a compile error.
        /// </summary>
        public readonly System.Windows.Controls.ComboBox PlayModeCombo, WindowListCombo, TtsRouteCombo, OverlayVisualStyleCombo, SpeakerLayoutCombo, SpeakerColorCombo, OverlayDisplayModeCombo, SourceCoverStyleCombo, SubtitleScrollModeCombo, TtsVoiceCombo, TtsOverlapModeCombo, OcrLayoutModeCombo, TvSubModeCombo, TvVisualStyleCombo, TvSpeakerLayoutCombo, TvSubWidthCombo, TvScrollModeCombo, TvSpeakerColorCombo, TvKeepLastCombo;
        /// <summary>
        /// These three CheckBoxes are declared apart from the other 22 and are taken early, as
        /// parameters 11, 19 and 23, among the stacks, borders and labels at the top of the list.
        /// </summary>
        public readonly System.Windows.Controls.CheckBox AutoBorderlessCheck, HideDesktopOverlayCheck, TertiaryCheck;
        /// <summary>
        /// Of the ten StackPanels, only secondaryStack and tertiaryStack are adjacent (12th and
        /// 13th). The rest are scattered: sliderStack, for instance, is 47th, between the max-width
        /// slider pair and overlaySettingsSlider.
        /// </summary>
        public readonly System.Windows.Controls.StackPanel PrimaryStack, SecondaryStack, TertiaryStack, QuaternaryStack, ActionStack, SliderStack, DirectionStack, WeightStack, OpenStack, ExtraStack;
        /// <summary>
        /// Six Border fields. tertiaryBorder (14th) and quaternaryBorder (17th) sit beside their
        /// stacks, while outlinedBorder (38th) lies between outlinedCaption and the third outlined
        /// text.
        /// </summary>
        public readonly System.Windows.Controls.Border PrimaryBorder, TertiaryBorder, QuaternaryBorder, ActionBorderTwo, ResetBorder, OutlinedBorder;
        /// <summary>
        /// Nine Button fields. selectRoiButton, quickTranslateButton, thirdActionButton and
        /// translateMenuButton form a run of four same-typed parameters (25th to 28th) that the
        /// compiler accepts in any order.
        /// </summary>
        public readonly System.Windows.Controls.Button OpenGamePlayerButton, SelectRoiButton, QuickTranslateButton, ThirdActionButton, TranslateMenuButton, TestOverlayButton, ToggleAutoAlignOverlayButton, ToggleMoveOverlayButton, CalibrateCaptureViewportButton;
        /// <summary>
        /// There are 26 TextBlocks. Fourteen are value texts, each paired with the slider of the
        /// same name. The rest are labels and captions placed beside the control they belong to,
        /// such as autoAlignOverlayLabel after autoAlignOverlayIcon.
        /// </summary>
        public readonly System.Windows.Controls.TextBlock TertiaryLabel, SecondaryLabel, QuaternaryLabel, MenuStatusText, OutlinedCaption, OverlayFontSizeValueText, OverlayMaxWidthValueText, OverlaySettingsValueText, ScaleLabel, SpacingLabel, PathLabel, AutoAlignOverlayLabel, MoveOverlayLabel, ExtraLabel, CalibrateCaptureViewportLabel, HistoryScaleStepValueText, HistoryFadeStepValueText, TtsSpeechRateValueText, TtsVolumeValueText, TtsQueueCatchUpValueText, OcrMinContrastValueText, OcrDedupValueText, TvBgOpacityValueText, TvHistoryScaleStepValueText, TvHistoryFadeStepValueText, TvVoiceVolumeValueText;
        /// <summary>
        /// OutlinedTextBlock is defined outside System.Windows.Controls, so this view depends on
        /// that control's assembly. The five are parameters 35, 36 and 39 to 41, with
        /// outlinedCaption and outlinedBorder between the second and third.
        /// </summary>
        public readonly PS5Translator.Windows.Controls.OutlinedTextBlock FirstOutlinedText, SecondOutlinedText, ThirdOutlinedText, FourthOutlinedText, FifthOutlinedText;
        /// <summary>
        /// These fields expose the raw TextBox controls. Nothing in this view parses or validates
        /// the margin, port or PIN text typed into them.
        /// </summary>
        public readonly System.Windows.Controls.TextBox OverlayBottomMarginBox, LanPortBox, LanPinBox;
        /// <summary>
        /// Worked example: overlayFontSizeSlider is 43rd and overlayFontSizeValueText 44th. Passing
        /// overlayMaxWidthValueText at 44 and overlayFontSizeValueText at 46 still compiles, so
        /// each slider's field pair would then point at the other slider's value text.
        /// </summary>
        public readonly System.Windows.Controls.Slider OverlayFontSizeSlider, OverlayMaxWidthSlider, OverlaySettingsSlider, HistoryScaleStepSlider, HistoryFadeStepSlider, TtsSpeechRateSlider, TtsVolumeSlider, TtsQueueCatchUpSlider, OcrMinContrastSlider, OcrDedupSlider, TvBgOpacitySlider, TvHistoryScaleStepSlider, TvHistoryFadeStepSlider, TvVoiceVolumeSlider;
        /// <summary>
        /// Each icon is the middle of a button, icon and label triple (62 to 64 for auto-align, 65
        /// to 67 for move). Swapping autoAlignOverlayIcon and moveOverlayIcon compiles because both
        /// are Path.
        /// </summary>
        public readonly System.Windows.Shapes.Path AutoAlignOverlayIcon, MoveOverlayIcon;
        /// <summary>
        /// In the parameter list these check boxes are interleaved with sliders and combo boxes.
        /// AutoCheckUpdatesCheck comes last, after the two LAN text boxes.
        /// </summary>
        public readonly System.Windows.Controls.CheckBox ShowEnglishCheck, RollingSubCheck, TtsEnabledCheck, VoiceOnlyHideSubtitlesCheck, LiveAudioSpeakCheck, TtsSpeakSpeakerCheck, TtsAutoSpeedLongLinesCheck, TtsMultiVoiceCheck, OcrBruteForceCheck, OcrSmartCooldownCheck, OcrIgnoreSfxCheck, OcrIgnoreOutliersCheck, OcrIgnoreSkewCheck, OcrIgnoreMenuCheck, TvShowSourceCheck, PronounCheck, PronounRewriteCheck, ProfanitySoftenCheck, PronounAiLearnCheck, ShareCommunitySourceLinesCheck, AutoSelectStylePresetByGameCheck, AutoCheckUpdatesCheck;
        /// <summary>
        /// primaryGrid and secondaryGrid are parameters 21 and 22, between secondaryLabel and
        /// tertiaryCheck, and can be swapped without a compile error.
        /// </summary>
        public readonly System.Windows.Controls.Grid PrimaryGrid, SecondaryGrid;
        /// <summary>
        /// Parameters follow the page's layout rather than the type-grouped field declarations.
        /// Each slider is immediately followed by the text block that shows its value (named after
        /// the slider, ending in ValueText). Callers must keep each slider and its text block
        /// adjacent and in this order. Most neighbouring parameters share a type, so a misplaced
        /// argument compiles and binds the wrong control.
        /// </summary>
        public OptionsPageView(System.Windows.Controls.ComboBox playModeCombo, System.Windows.Controls.RadioButton pcPlayModeRadio, System.Windows.Controls.RadioButton smartTvRadio, System.Windows.Controls.Border primaryBorder, System.Windows.Controls.RadioButton secondaryRadioOne, System.Windows.Controls.RadioButton secondaryRadioTwo, System.Windows.Controls.RadioButton secondaryRadioThree, System.Windows.Controls.RadioButton secondaryRadioFour, System.Windows.Controls.StackPanel primaryStack, System.Windows.Controls.ComboBox windowListCombo, System.Windows.Controls.CheckBox autoBorderlessCheck, System.Windows.Controls.StackPanel secondaryStack, System.Windows.Controls.StackPanel tertiaryStack, System.Windows.Controls.Border tertiaryBorder, System.Windows.Controls.Button openGamePlayerButton, System.Windows.Controls.TextBlock tertiaryLabel, System.Windows.Controls.Border quaternaryBorder, System.Windows.Controls.StackPanel quaternaryStack, System.Windows.Controls.CheckBox hideDesktopOverlayCheck, System.Windows.Controls.TextBlock secondaryLabel, System.Windows.Controls.Grid primaryGrid, System.Windows.Controls.Grid secondaryGrid, System.Windows.Controls.CheckBox tertiaryCheck, System.Windows.Controls.TextBlock quaternaryLabel, System.Windows.Controls.Button selectRoiButton, System.Windows.Controls.Button quickTranslateButton, System.Windows.Controls.Button thirdActionButton, System.Windows.Controls.Button translateMenuButton, System.Windows.Controls.TextBlock menuStatusText, System.Windows.Controls.StackPanel actionStack, System.Windows.Controls.ComboBox ttsRouteCombo, System.Windows.Controls.Border actionBorderTwo, System.Windows.Controls.Button testOverlayButton, System.Windows.Controls.Border resetBorder, PS5Translator.Windows.Controls.OutlinedTextBlock firstOutlinedText, PS5Translator.Windows.Controls.OutlinedTextBlock secondOutlinedText, System.Windows.Controls.TextBlock outlinedCaption, System.Windows.Controls.Border outlinedBorder, PS5Translator.Windows.Controls.OutlinedTextBlock thirdOutlinedText, PS5Translator.Windows.Controls.OutlinedTextBlock fourthOutlinedText, PS5Translator.Windows.Controls.OutlinedTextBlock fifthOutlinedText, System.Windows.Controls.ComboBox overlayVisualStyleCombo, System.Windows.Controls.Slider overlayFontSizeSlider, System.Windows.Controls.TextBlock overlayFontSizeValueText, System.Windows.Controls.Slider overlayMaxWidthSlider, System.Windows.Controls.TextBlock overlayMaxWidthValueText, System.Windows.Controls.StackPanel sliderStack, System.Windows.Controls.Slider overlaySettingsSlider, System.Windows.Controls.TextBlock overlaySettingsValueText, System.Windows.Controls.TextBlock scaleLabel, System.Windows.Controls.TextBlock spacingLabel, System.Windows.Controls.ComboBox speakerLayoutCombo, System.Windows.Controls.ComboBox speakerColorCombo, System.Windows.Controls.CheckBox showEnglishCheck, System.Windows.Controls.CheckBox rollingSubCheck, System.Windows.Controls.ComboBox overlayDisplayModeCombo, System.Windows.Controls.StackPanel directionStack, System.Windows.Controls.ComboBox sourceCoverStyleCombo, System.Windows.Controls.StackPanel weightStack, System.Windows.Controls.TextBlock pathLabel, System.Windows.Controls.TextBox overlayBottomMarginBox, System.Windows.Controls.Button toggleAutoAlignOverlayButton, System.Windows.Shapes.Path autoAlignOverlayIcon, System.Windows.Controls.TextBlock autoAlignOverlayLabel, System.Windows.Controls.Button toggleMoveOverlayButton, System.Windows.Shapes.Path moveOverlayIcon, System.Windows.Controls.TextBlock moveOverlayLabel, System.Windows.Controls.StackPanel openStack, System.Windows.Controls.TextBlock extraLabel, System.Windows.Controls.Button calibrateCaptureViewportButton, System.Windows.Controls.TextBlock calibrateCaptureViewportLabel, System.Windows.Controls.ComboBox subtitleScrollModeCombo, System.Windows.Controls.StackPanel extraStack, System.Windows.Controls.Slider historyScaleStepSlider, System.Windows.Controls.TextBlock historyScaleStepValueText, System.Windows.Controls.Slider historyFadeStepSlider, System.Windows.Controls.TextBlock historyFadeStepValueText, System.Windows.Controls.CheckBox ttsEnabledCheck, System.Windows.Controls.CheckBox voiceOnlyHideSubtitlesCheck, System.Windows.Controls.CheckBox liveAudioSpeakCheck, System.Windows.Controls.ComboBox ttsVoiceCombo, System.Windows.Controls.Slider ttsSpeechRateSlider, System.Windows.Controls.TextBlock ttsSpeechRateValueText, System.Windows.Controls.Slider ttsVolumeSlider, System.Windows.Controls.TextBlock ttsVolumeValueText, System.Windows.Controls.CheckBox ttsSpeakSpeakerCheck, System.Windows.Controls.ComboBox ttsOverlapModeCombo, System.Windows.Controls.Slider ttsQueueCatchUpSlider, System.Windows.Controls.TextBlock ttsQueueCatchUpValueText, System.Windows.Controls.CheckBox ttsAutoSpeedLongLinesCheck, System.Windows.Controls.CheckBox ttsMultiVoiceCheck, System.Windows.Controls.ComboBox ocrLayoutModeCombo, System.Windows.Controls.CheckBox ocrBruteForceCheck, System.Windows.Controls.Slider ocrMinContrastSlider, System.Windows.Controls.TextBlock ocrMinContrastValueText, System.Windows.Controls.Slider ocrDedupSlider, System.Windows.Controls.TextBlock ocrDedupValueText, System.Windows.Controls.CheckBox ocrSmartCooldownCheck, System.Windows.Controls.CheckBox ocrIgnoreSfxCheck, System.Windows.Controls.CheckBox ocrIgnoreOutliersCheck, System.Windows.Controls.CheckBox ocrIgnoreSkewCheck, System.Windows.Controls.CheckBox ocrIgnoreMenuCheck, System.Windows.Controls.ComboBox tvSubModeCombo, System.Windows.Controls.ComboBox tvVisualStyleCombo, System.Windows.Controls.Slider tvBgOpacitySlider, System.Windows.Controls.TextBlock tvBgOpacityValueText, System.Windows.Controls.ComboBox tvSpeakerLayoutCombo, System.Windows.Controls.ComboBox tvSubWidthCombo, System.Windows.Controls.ComboBox tvScrollModeCombo, System.Windows.Controls.Slider tvHistoryScaleStepSlider, System.Windows.Controls.TextBlock tvHistoryScaleStepValueText, System.Windows.Controls.Slider tvHistoryFadeStepSlider, System.Windows.Controls.TextBlock tvHistoryFadeStepValueText, System.Windows.Controls.CheckBox tvShowSourceCheck, System.Windows.Controls.ComboBox tvSpeakerColorCombo, System.Windows.Controls.ComboBox tvKeepLastCombo, System.Windows.Controls.Slider tvVoiceVolumeSlider, System.Windows.Controls.TextBlock tvVoiceVolumeValueText, System.Windows.Controls.CheckBox pronounCheck, System.Windows.Controls.CheckBox pronounRewriteCheck, System.Windows.Controls.CheckBox profanitySoftenCheck, System.Windows.Controls.CheckBox pronounAiLearnCheck, System.Windows.Controls.CheckBox shareCommunitySourceLinesCheck, System.Windows.Controls.CheckBox autoSelectStylePresetByGameCheck, System.Windows.Controls.TextBox lanPortBox, System.Windows.Controls.TextBox lanPinBox, System.Windows.Controls.CheckBox autoCheckUpdatesCheck) {
            // Assignments follow the parameter order exactly, one per line. Adding a control means
            // adding a field, a parameter at the intended position, an assignment here, and a
            // matching argument at each place that constructs this view.
            PlayModeCombo = playModeCombo;
            PcPlayModeRadio = pcPlayModeRadio;
            SmartTvRadio = smartTvRadio;
            PrimaryBorder = primaryBorder;
            SecondaryRadioOne = secondaryRadioOne;
            SecondaryRadioTwo = secondaryRadioTwo;
            SecondaryRadioThree = secondaryRadioThree;
            SecondaryRadioFour = secondaryRadioFour;
            PrimaryStack = primaryStack;
            WindowListCombo = windowListCombo;
            AutoBorderlessCheck = autoBorderlessCheck;
            SecondaryStack = secondaryStack;
            TertiaryStack = tertiaryStack;
            TertiaryBorder = tertiaryBorder;
            OpenGamePlayerButton = openGamePlayerButton;
            TertiaryLabel = tertiaryLabel;
            QuaternaryBorder = quaternaryBorder;
            QuaternaryStack = quaternaryStack;
            HideDesktopOverlayCheck = hideDesktopOverlayCheck;
            SecondaryLabel = secondaryLabel;
            PrimaryGrid = primaryGrid;
            SecondaryGrid = secondaryGrid;
            TertiaryCheck = tertiaryCheck;
            QuaternaryLabel = quaternaryLabel;
            SelectRoiButton = selectRoiButton;
            QuickTranslateButton = quickTranslateButton;
            ThirdActionButton = thirdActionButton;
            TranslateMenuButton = translateMenuButton;
            MenuStatusText = menuStatusText;
            ActionStack = actionStack;
            TtsRouteCombo = ttsRouteCombo;
            ActionBorderTwo = actionBorderTwo;
            TestOverlayButton = testOverlayButton;
            ResetBorder = resetBorder;
            FirstOutlinedText = firstOutlinedText;
            SecondOutlinedText = secondOutlinedText;
            OutlinedCaption = outlinedCaption;
            OutlinedBorder = outlinedBorder;
            ThirdOutlinedText = thirdOutlinedText;
            FourthOutlinedText = fourthOutlinedText;
            FifthOutlinedText = fifthOutlinedText;
            OverlayVisualStyleCombo = overlayVisualStyleCombo;
            // The font-size, max-width and settings sliders are each assigned together with their
            // value text. SliderStack comes between the second and third pair, matching its
            // parameter slot.
            OverlayFontSizeSlider = overlayFontSizeSlider;
            OverlayFontSizeValueText = overlayFontSizeValueText;
            OverlayMaxWidthSlider = overlayMaxWidthSlider;
            OverlayMaxWidthValueText = overlayMaxWidthValueText;
            SliderStack = sliderStack;
            OverlaySettingsSlider = overlaySettingsSlider;
            OverlaySettingsValueText = overlaySettingsValueText;
            ScaleLabel = scaleLabel;
            SpacingLabel = spacingLabel;
            SpeakerLayoutCombo = speakerLayoutCombo;
            SpeakerColorCombo = speakerColorCombo;
            ShowEnglishCheck = showEnglishCheck;
            RollingSubCheck = rollingSubCheck;
            OverlayDisplayModeCombo = overlayDisplayModeCombo;
            DirectionStack = directionStack;
            SourceCoverStyleCombo = sourceCoverStyleCombo;
            WeightStack = weightStack;
            PathLabel = pathLabel;
            OverlayBottomMarginBox = overlayBottomMarginBox;
            // The auto-align and move-overlay controls arrive as two button, icon and label
            // triples, with OverlayBottomMarginBox just before them. Both triples have the same
            // types in the same order, so passing one triple in place of the other compiles.
            ToggleAutoAlignOverlayButton = toggleAutoAlignOverlayButton;
            AutoAlignOverlayIcon = autoAlignOverlayIcon;
            AutoAlignOverlayLabel = autoAlignOverlayLabel;
            ToggleMoveOverlayButton = toggleMoveOverlayButton;
            MoveOverlayIcon = moveOverlayIcon;
            MoveOverlayLabel = moveOverlayLabel;
            OpenStack = openStack;
            ExtraLabel = extraLabel;
            CalibrateCaptureViewportButton = calibrateCaptureViewportButton;
            CalibrateCaptureViewportLabel = calibrateCaptureViewportLabel;
            SubtitleScrollModeCombo = subtitleScrollModeCombo;
            ExtraStack = extraStack;
            HistoryScaleStepSlider = historyScaleStepSlider;
            HistoryScaleStepValueText = historyScaleStepValueText;
            HistoryFadeStepSlider = historyFadeStepSlider;
            HistoryFadeStepValueText = historyFadeStepValueText;
            // The TTS controls occupy parameters 78 to 91. They mix three leading check boxes, the
            // voice combo, slider and value-text pairs for rate, volume and queue catch-up, and
            // two trailing check boxes.
            TtsEnabledCheck = ttsEnabledCheck;
            VoiceOnlyHideSubtitlesCheck = voiceOnlyHideSubtitlesCheck;
            LiveAudioSpeakCheck = liveAudioSpeakCheck;
            TtsVoiceCombo = ttsVoiceCombo;
            TtsSpeechRateSlider = ttsSpeechRateSlider;
            TtsSpeechRateValueText = ttsSpeechRateValueText;
            TtsVolumeSlider = ttsVolumeSlider;
            TtsVolumeValueText = ttsVolumeValueText;
            TtsSpeakSpeakerCheck = ttsSpeakSpeakerCheck;
            TtsOverlapModeCombo = ttsOverlapModeCombo;
            TtsQueueCatchUpSlider = ttsQueueCatchUpSlider;
            TtsQueueCatchUpValueText = ttsQueueCatchUpValueText;
            TtsAutoSpeedLongLinesCheck = ttsAutoSpeedLongLinesCheck;
            TtsMultiVoiceCheck = ttsMultiVoiceCheck;
            // The OCR controls occupy parameters 92 to 102. The five check boxes from
            // OcrSmartCooldownCheck to OcrIgnoreMenuCheck (98th to 102nd) are one same-typed run
            // that can be reordered without a compile error.
            OcrLayoutModeCombo = ocrLayoutModeCombo;
            OcrBruteForceCheck = ocrBruteForceCheck;
            OcrMinContrastSlider = ocrMinContrastSlider;
            OcrMinContrastValueText = ocrMinContrastValueText;
            OcrDedupSlider = ocrDedupSlider;
            OcrDedupValueText = ocrDedupValueText;
            OcrSmartCooldownCheck = ocrSmartCooldownCheck;
            OcrIgnoreSfxCheck = ocrIgnoreSfxCheck;
            OcrIgnoreOutliersCheck = ocrIgnoreOutliersCheck;
            OcrIgnoreSkewCheck = ocrIgnoreSkewCheck;
            OcrIgnoreMenuCheck = ocrIgnoreMenuCheck;
            // The TV controls occupy parameters 103 to 118. They interleave combos, three slider
            // and value-text pairs, and TvShowSourceCheck, and end with tvVoiceVolumeSlider and
            // its value text.
            TvSubModeCombo = tvSubModeCombo;
            TvVisualStyleCombo = tvVisualStyleCombo;
            TvBgOpacitySlider = tvBgOpacitySlider;
            TvBgOpacityValueText = tvBgOpacityValueText;
            TvSpeakerLayoutCombo = tvSpeakerLayoutCombo;
            TvSubWidthCombo = tvSubWidthCombo;
            TvScrollModeCombo = tvScrollModeCombo;
            TvHistoryScaleStepSlider = tvHistoryScaleStepSlider;
            TvHistoryScaleStepValueText = tvHistoryScaleStepValueText;
            TvHistoryFadeStepSlider = tvHistoryFadeStepSlider;
            TvHistoryFadeStepValueText = tvHistoryFadeStepValueText;
            TvShowSourceCheck = tvShowSourceCheck;
            TvSpeakerColorCombo = tvSpeakerColorCombo;
            TvKeepLastCombo = tvKeepLastCombo;
            TvVoiceVolumeSlider = tvVoiceVolumeSlider;
            TvVoiceVolumeValueText = tvVoiceVolumeValueText;
            // Six consecutive CheckBoxes (119th to 124th) form the longest same-typed run near the
            // end of the list, so their relative order depends only on the caller.
            PronounCheck = pronounCheck;
            PronounRewriteCheck = pronounRewriteCheck;
            ProfanitySoftenCheck = profanitySoftenCheck;
            PronounAiLearnCheck = pronounAiLearnCheck;
            ShareCommunitySourceLinesCheck = shareCommunitySourceLinesCheck;
            AutoSelectStylePresetByGameCheck = autoSelectStylePresetByGameCheck;
            // LanPortBox and LanPinBox are passed near the end, apart from OverlayBottomMarginBox,
            // which is passed with the auto-align and move-overlay controls.
            LanPortBox = lanPortBox;
            LanPinBox = lanPinBox;
            AutoCheckUpdatesCheck = autoCheckUpdatesCheck;
        }
    }
}
