namespace App.LiveSession {
    /// <summary>
    /// Holds fixed references to the controls of one choice dialog so other code can reach each
    /// control without walking the visual tree. It only stores references and does not create,
    /// attach or style any control.
    /// </summary>
    public sealed class ChoicePanelView {
        /// <summary>
        /// The fields are readonly, so each reference is set once in the constructor and can never
        /// be pointed at another control. The controls themselves stay mutable, and any holder of
        /// the view can change their text, visibility or checked state.
        /// </summary>
        public readonly System.Windows.Controls.Border HeaderBorder, FooterBorder, BodyBorder, ActionBorder, ButtonBorder;
        public readonly System.Windows.Controls.TextBlock HeaderText, FooterText, BodyText, CaptionText, NoteText;
        public readonly System.Windows.Controls.RadioButton FirstRadio, SecondRadio, ThirdRadio, FourthRadio, FifthRadio;
        public readonly System.Windows.Controls.StackPanel OptionStack, ButtonStack;
        public readonly System.Windows.Controls.Border OptionBorderOne, OptionBorderTwo;
        public readonly System.Windows.Controls.Button FirstButton, SecondButton, ThirdButton, FourthButton, FifthButton, SixthButton;
        public readonly System.Windows.Controls.TextBlock FirstButtonLabel, ThirdButtonLabel, FifthButtonLabel, SixthButtonLabel;
        /// <summary>
        /// Arguments are taken by position. Their order groups controls by screen area (header,
        /// footer, body, radios, buttons and their labels), not by the type grouping of the field
        /// declarations. Callers must follow this parameter list. Adjacent parameters share a type,
        /// such as firstButton and secondButton or fifthButtonLabel and sixthButtonLabel, so
        /// swapping two of them compiles without error and silently wires the wrong control.
        /// </summary>
        public ChoicePanelView(System.Windows.Controls.Border headerBorder, System.Windows.Controls.TextBlock headerText, System.Windows.Controls.Border footerBorder, System.Windows.Controls.TextBlock footerText, System.Windows.Controls.Border bodyBorder, System.Windows.Controls.TextBlock bodyText, System.Windows.Controls.RadioButton firstRadio, System.Windows.Controls.RadioButton secondRadio, System.Windows.Controls.RadioButton thirdRadio, System.Windows.Controls.RadioButton fourthRadio, System.Windows.Controls.RadioButton fifthRadio, System.Windows.Controls.StackPanel optionStack, System.Windows.Controls.Border optionBorderOne, System.Windows.Controls.Border optionBorderTwo, System.Windows.Controls.Border actionBorder, System.Windows.Controls.Border buttonBorder, System.Windows.Controls.StackPanel buttonStack, System.Windows.Controls.Button firstButton, System.Windows.Controls.Button secondButton, System.Windows.Controls.TextBlock firstButtonLabel, System.Windows.Controls.Button thirdButton, System.Windows.Controls.Button fourthButton, System.Windows.Controls.TextBlock thirdButtonLabel, System.Windows.Controls.Button fifthButton, System.Windows.Controls.Button sixthButton, System.Windows.Controls.TextBlock fifthButtonLabel, System.Windows.Controls.TextBlock sixthButtonLabel, System.Windows.Controls.TextBlock captionText, System.Windows.Controls.TextBlock noteText) {
            // Every argument is stored unchecked. A null passed here reaches readers as a null
            // field rather than failing at construction.
            this.HeaderBorder = headerBorder;
            HeaderText = headerText;
            FooterBorder = footerBorder;
            FooterText = footerText;
            BodyBorder = bodyBorder;
            BodyText = bodyText;
            FirstRadio = firstRadio;
            SecondRadio = secondRadio;
            ThirdRadio = thirdRadio;
            FourthRadio = fourthRadio;
            FifthRadio = fifthRadio;
            OptionStack = optionStack;
            OptionBorderOne = optionBorderOne;
            OptionBorderTwo = optionBorderTwo;
            ActionBorder = actionBorder;
            ButtonBorder = buttonBorder;
            ButtonStack = buttonStack;
            // Only the first, third, fifth and sixth buttons take a label parameter, and each
            // label follows the buttons it is grouped with. SecondButton and FourthButton have no
            // label field.
            FirstButton = firstButton;
            SecondButton = secondButton;
            FirstButtonLabel = firstButtonLabel;
            ThirdButton = thirdButton;
            FourthButton = fourthButton;
            ThirdButtonLabel = thirdButtonLabel;
            FifthButton = fifthButton;
            SixthButton = sixthButton;
            FifthButtonLabel = fifthButtonLabel;
            SixthButtonLabel = sixthButtonLabel;
            CaptionText = captionText;
            NoteText = noteText;
        }
    }
    /// <summary>
    /// Holds fixed references to the controls of a scrollable options screen. Like ChoicePanelView,
    /// it stores what it is given and adds no behaviour.
    /// </summary>
    public sealed class ScrollPanelView {
        public readonly System.Windows.Controls.RadioButton ModeRadioOne, ModeRadioTwo, ModeRadioThree, ModeRadioFour, ModeRadioFive, ThemeRadioOne, ThemeRadioTwo;
        public readonly System.Windows.Controls.Button ApplyButton, ResetButton, CancelButton, ClearButton;
        public readonly System.Windows.Controls.ScrollViewer FirstScrollViewer, SecondScrollViewer, ThirdScrollViewer, FourthScrollViewer, FifthScrollViewer;
        public readonly System.Windows.Controls.ComboBox LanguageCombo;
        public readonly System.Windows.Controls.Grid ContentGrid;
        public readonly System.Windows.Shapes.Path FirstIconPath, SecondIconPath, ThirdIconPath;
        public readonly System.Windows.Controls.Border FirstBorder, SecondBorder;
        public readonly System.Windows.Controls.TextBlock HeadingText, FirstDetailText, SecondDetailText, ThirdDetailText, StatusText;
        public readonly System.Windows.Controls.StackPanel DetailStack;
        /// <summary>
        /// Parameter order differs from field declaration order. The theme radios come after
        /// languageCombo, clearButton comes after the detail texts, and the three icon paths are
        /// spread across the list. Callers must follow this list. Runs of same-typed parameters,
        /// such as the five radios, the three buttons and the five scroll viewers, can be swapped
        /// without a compile error.
        /// </summary>
        public ScrollPanelView(System.Windows.Controls.RadioButton modeRadioOne, System.Windows.Controls.RadioButton modeRadioTwo, System.Windows.Controls.RadioButton modeRadioThree, System.Windows.Controls.RadioButton modeRadioFour, System.Windows.Controls.RadioButton modeRadioFive, System.Windows.Controls.Button applyButton, System.Windows.Controls.Button resetButton, System.Windows.Controls.Button cancelButton, System.Windows.Controls.ScrollViewer firstScrollViewer, System.Windows.Controls.ScrollViewer secondScrollViewer, System.Windows.Controls.ScrollViewer thirdScrollViewer, System.Windows.Controls.ScrollViewer fourthScrollViewer, System.Windows.Controls.ScrollViewer fifthScrollViewer, System.Windows.Controls.ComboBox languageCombo, System.Windows.Controls.RadioButton themeRadioOne, System.Windows.Controls.RadioButton themeRadioTwo, System.Windows.Controls.Grid contentGrid, System.Windows.Shapes.Path firstIconPath, System.Windows.Controls.Border firstBorder, System.Windows.Controls.Border secondBorder, System.Windows.Controls.TextBlock headingText, System.Windows.Controls.StackPanel detailStack, System.Windows.Shapes.Path secondIconPath, System.Windows.Controls.TextBlock firstDetailText, System.Windows.Controls.TextBlock secondDetailText, System.Windows.Controls.TextBlock thirdDetailText, System.Windows.Controls.Button clearButton, System.Windows.Controls.TextBlock statusText, System.Windows.Shapes.Path thirdIconPath) {
            // Every argument is stored unchecked, so a null control stays null in its field.
            ModeRadioOne = modeRadioOne;
            ModeRadioTwo = modeRadioTwo;
            ModeRadioThree = modeRadioThree;
            ModeRadioFour = modeRadioFour;
            ModeRadioFive = modeRadioFive;
            ApplyButton = applyButton;
            ResetButton = resetButton;
            CancelButton = cancelButton;
            FirstScrollViewer = firstScrollViewer;
            SecondScrollViewer = secondScrollViewer;
            ThirdScrollViewer = thirdScrollViewer;
            FourthScrollViewer = fourthScrollViewer;
            FifthScrollViewer = fifthScrollViewer;
            LanguageCombo = languageCombo;
            ThemeRadioOne = themeRadioOne;
            ThemeRadioTwo = themeRadioTwo;
            ContentGrid = contentGrid;
            FirstIconPath = firstIconPath;
            FirstBorder = firstBorder;
            SecondBorder = secondBorder;
            HeadingText = headingText;
            DetailStack = detailStack;
            SecondIconPath = secondIconPath;
            FirstDetailText = firstDetailText;
            SecondDetailText = secondDetailText;
            ThirdDetailText = thirdDetailText;
            ClearButton = clearButton;
            StatusText = statusText;
            ThirdIconPath = thirdIconPath;
        }
    }
    /// <summary>
    /// Holds fixed references to the controls of the overlay appearance options page. The
    /// constructor takes over a hundred positional arguments, and every one is stored as given with
    /// no null check.
    /// </summary>
    public sealed class OptionsPageView {
        public readonly System.Windows.Controls.RadioButton PrimaryRadioOne, PrimaryRadioTwo, SecondaryRadioOne, SecondaryRadioTwo, SecondaryRadioThree, SecondaryRadioFour;
        public readonly System.Windows.Controls.ComboBox PrimaryCombo, SecondaryCombo, ActionCombo, FontCombo, AlignmentCombo, WrapCombo, DirectionCombo, WeightCombo, ExtraCombo, SecondaryDirectionCombo, TertiaryCombo, QuaternaryCombo, QuinaryCombo, SenaryCombo, SeptenaryCombo, OctonaryCombo, NonaryCombo, DecimalCombo, DuodecimalCombo;
        public readonly System.Windows.Controls.CheckBox PrimaryCheck, SecondaryCheck, TertiaryCheck;
        public readonly System.Windows.Controls.StackPanel PrimaryStack, SecondaryStack, TertiaryStack, QuaternaryStack, ActionStack, SliderStack, DirectionStack, WeightStack, OpenStack, ExtraStack;
        public readonly System.Windows.Controls.Border PrimaryBorder, TertiaryBorder, QuaternaryBorder, ActionBorderTwo, ResetBorder, OutlinedBorder;
        public readonly System.Windows.Controls.Button TertiaryButton, FirstActionButton, SecondActionButton, ThirdActionButton, FourthActionButton, ResetActionButton, BrowseButton, OpenButton, ExtraButton;
        public readonly System.Windows.Controls.TextBlock TertiaryLabel, SecondaryLabel, QuaternaryLabel, ActionLabel, OutlinedCaption, FirstSliderValue, SecondSliderValue, ThirdSliderValue, ScaleLabel, SpacingLabel, PathLabel, BrowseLabel, OpenLabel, ExtraLabel, ExtraButtonLabel, FourthSliderValue, FifthSliderLabel, SixthSliderValue, SeventhSliderLabel, EighthSliderValue, NinthSliderLabel, TenthSliderValue, EleventhSliderLabel, TwelfthSliderValue, ThirteenthSliderLabel, FourteenthSliderValue;
        /// <summary>
        /// These five fields use a custom OutlinedTextBlock type, not a System.Windows.Controls
        /// type. Callers must pass instances of that exact type.
        /// </summary>
        public readonly PS5Translator.Windows.Controls.OutlinedTextBlock FirstOutlinedText, SecondOutlinedText, ThirdOutlinedText, FourthOutlinedText, FifthOutlinedText;
        public readonly System.Windows.Controls.TextBox PathTextBox, FirstTextBox, SecondTextBox;
        public readonly System.Windows.Controls.Slider FirstSlider, SecondSlider, ThirdSlider, FourthSlider, FifthSlider, SixthSlider, SeventhSlider, EighthSlider, NinthSlider, TenthSlider, EleventhSlider, TwelfthSlider, ThirteenthSlider, FourteenthSlider;
        public readonly System.Windows.Shapes.Path BrowseIcon, OpenIcon;
        /// <summary>
        /// The flag check boxes are numbered by their position in the parameter list, not by where
        /// they sit on the page. They are interleaved with sliders and combo boxes. The
        /// twenty-second comes last, after the two text boxes.
        /// </summary>
        public readonly System.Windows.Controls.CheckBox FirstFlagCheck, SecondFlagCheck, ThirdFlagCheck, FourthFlagCheck, FifthFlagCheck, SixthFlagCheck, SeventhFlagCheck, EighthFlagCheck, NinthFlagCheck, TenthFlagCheck, EleventhFlagCheck, TwelfthFlagCheck, ThirteenthFlagCheck, FourteenthFlagCheck, FifteenthFlagCheck, SixteenthFlagCheck, SeventeenthFlagCheck, EighteenthFlagCheck, NineteenthFlagCheck, TwentiethFlagCheck, TwentyFirstFlagCheck, TwentySecondFlagCheck;
        public readonly System.Windows.Controls.Grid PrimaryGrid, SecondaryGrid;
        /// <summary>
        /// Parameters follow the page's layout rather than the type-grouped field declarations.
        /// Each slider is immediately followed by the text block that belongs to it. For some
        /// sliders that text block is named Value and for others Label (fifth, seventh, ninth,
        /// eleventh, thirteenth). Callers must keep each slider and its text block adjacent and in
        /// this order. Most neighbouring parameters share a type, so a misplaced argument compiles
        /// and binds the wrong control.
        /// </summary>
        public OptionsPageView(System.Windows.Controls.ComboBox primaryCombo, System.Windows.Controls.RadioButton primaryRadioOne, System.Windows.Controls.RadioButton primaryRadioTwo, System.Windows.Controls.Border primaryBorder, System.Windows.Controls.RadioButton secondaryRadioOne, System.Windows.Controls.RadioButton secondaryRadioTwo, System.Windows.Controls.RadioButton secondaryRadioThree, System.Windows.Controls.RadioButton secondaryRadioFour, System.Windows.Controls.StackPanel primaryStack, System.Windows.Controls.ComboBox secondaryCombo, System.Windows.Controls.CheckBox primaryCheck, System.Windows.Controls.StackPanel secondaryStack, System.Windows.Controls.StackPanel tertiaryStack, System.Windows.Controls.Border tertiaryBorder, System.Windows.Controls.Button tertiaryButton, System.Windows.Controls.TextBlock tertiaryLabel, System.Windows.Controls.Border quaternaryBorder, System.Windows.Controls.StackPanel quaternaryStack, System.Windows.Controls.CheckBox secondaryCheck, System.Windows.Controls.TextBlock secondaryLabel, System.Windows.Controls.Grid primaryGrid, System.Windows.Controls.Grid secondaryGrid, System.Windows.Controls.CheckBox tertiaryCheck, System.Windows.Controls.TextBlock quaternaryLabel, System.Windows.Controls.Button firstActionButton, System.Windows.Controls.Button secondActionButton, System.Windows.Controls.Button thirdActionButton, System.Windows.Controls.Button fourthActionButton, System.Windows.Controls.TextBlock actionLabel, System.Windows.Controls.StackPanel actionStack, System.Windows.Controls.ComboBox actionCombo, System.Windows.Controls.Border actionBorderTwo, System.Windows.Controls.Button resetActionButton, System.Windows.Controls.Border resetBorder, PS5Translator.Windows.Controls.OutlinedTextBlock firstOutlinedText, PS5Translator.Windows.Controls.OutlinedTextBlock secondOutlinedText, System.Windows.Controls.TextBlock outlinedCaption, System.Windows.Controls.Border outlinedBorder, PS5Translator.Windows.Controls.OutlinedTextBlock thirdOutlinedText, PS5Translator.Windows.Controls.OutlinedTextBlock fourthOutlinedText, PS5Translator.Windows.Controls.OutlinedTextBlock fifthOutlinedText, System.Windows.Controls.ComboBox fontCombo, System.Windows.Controls.Slider firstSlider, System.Windows.Controls.TextBlock firstSliderValue, System.Windows.Controls.Slider secondSlider, System.Windows.Controls.TextBlock secondSliderValue, System.Windows.Controls.StackPanel sliderStack, System.Windows.Controls.Slider thirdSlider, System.Windows.Controls.TextBlock thirdSliderValue, System.Windows.Controls.TextBlock scaleLabel, System.Windows.Controls.TextBlock spacingLabel, System.Windows.Controls.ComboBox alignmentCombo, System.Windows.Controls.ComboBox wrapCombo, System.Windows.Controls.CheckBox firstFlagCheck, System.Windows.Controls.CheckBox secondFlagCheck, System.Windows.Controls.ComboBox directionCombo, System.Windows.Controls.StackPanel directionStack, System.Windows.Controls.ComboBox weightCombo, System.Windows.Controls.StackPanel weightStack, System.Windows.Controls.TextBlock pathLabel, System.Windows.Controls.TextBox pathTextBox, System.Windows.Controls.Button browseButton, System.Windows.Shapes.Path browseIcon, System.Windows.Controls.TextBlock browseLabel, System.Windows.Controls.Button openButton, System.Windows.Shapes.Path openIcon, System.Windows.Controls.TextBlock openLabel, System.Windows.Controls.StackPanel openStack, System.Windows.Controls.TextBlock extraLabel, System.Windows.Controls.Button extraButton, System.Windows.Controls.TextBlock extraButtonLabel, System.Windows.Controls.ComboBox extraCombo, System.Windows.Controls.StackPanel extraStack, System.Windows.Controls.Slider fourthSlider, System.Windows.Controls.TextBlock fourthSliderValue, System.Windows.Controls.Slider fifthSlider, System.Windows.Controls.TextBlock fifthSliderLabel, System.Windows.Controls.CheckBox thirdFlagCheck, System.Windows.Controls.CheckBox fourthFlagCheck, System.Windows.Controls.CheckBox fifthFlagCheck, System.Windows.Controls.ComboBox secondaryDirectionCombo, System.Windows.Controls.Slider sixthSlider, System.Windows.Controls.TextBlock sixthSliderValue, System.Windows.Controls.Slider seventhSlider, System.Windows.Controls.TextBlock seventhSliderLabel, System.Windows.Controls.CheckBox sixthFlagCheck, System.Windows.Controls.ComboBox tertiaryCombo, System.Windows.Controls.Slider eighthSlider, System.Windows.Controls.TextBlock eighthSliderValue, System.Windows.Controls.CheckBox seventhFlagCheck, System.Windows.Controls.CheckBox eighthFlagCheck, System.Windows.Controls.ComboBox quaternaryCombo, System.Windows.Controls.CheckBox ninthFlagCheck, System.Windows.Controls.Slider ninthSlider, System.Windows.Controls.TextBlock ninthSliderLabel, System.Windows.Controls.Slider tenthSlider, System.Windows.Controls.TextBlock tenthSliderValue, System.Windows.Controls.CheckBox tenthFlagCheck, System.Windows.Controls.CheckBox eleventhFlagCheck, System.Windows.Controls.CheckBox twelfthFlagCheck, System.Windows.Controls.CheckBox thirteenthFlagCheck, System.Windows.Controls.CheckBox fourteenthFlagCheck, System.Windows.Controls.ComboBox quinaryCombo, System.Windows.Controls.ComboBox senaryCombo, System.Windows.Controls.Slider eleventhSlider, System.Windows.Controls.TextBlock eleventhSliderLabel, System.Windows.Controls.ComboBox septenaryCombo, System.Windows.Controls.ComboBox octonaryCombo, System.Windows.Controls.ComboBox nonaryCombo, System.Windows.Controls.Slider twelfthSlider, System.Windows.Controls.TextBlock twelfthSliderValue, System.Windows.Controls.Slider thirteenthSlider, System.Windows.Controls.TextBlock thirteenthSliderLabel, System.Windows.Controls.CheckBox fifteenthFlagCheck, System.Windows.Controls.ComboBox decimalCombo, System.Windows.Controls.ComboBox duodecimalCombo, System.Windows.Controls.Slider fourteenthSlider, System.Windows.Controls.TextBlock fourteenthSliderValue, System.Windows.Controls.CheckBox sixteenthFlagCheck, System.Windows.Controls.CheckBox seventeenthFlagCheck, System.Windows.Controls.CheckBox eighteenthFlagCheck, System.Windows.Controls.CheckBox nineteenthFlagCheck, System.Windows.Controls.CheckBox twentiethFlagCheck, System.Windows.Controls.CheckBox twentyFirstFlagCheck, System.Windows.Controls.TextBox firstTextBox, System.Windows.Controls.TextBox secondTextBox, System.Windows.Controls.CheckBox twentySecondFlagCheck) {
            // Assignments run in parameter order. Since nothing reads the fields during
            // construction, the order of these lines has no effect.
            PrimaryCombo = primaryCombo;
            PrimaryRadioOne = primaryRadioOne;
            PrimaryRadioTwo = primaryRadioTwo;
            PrimaryBorder = primaryBorder;
            SecondaryRadioOne = secondaryRadioOne;
            SecondaryRadioTwo = secondaryRadioTwo;
            SecondaryRadioThree = secondaryRadioThree;
            SecondaryRadioFour = secondaryRadioFour;
            PrimaryStack = primaryStack;
            SecondaryCombo = secondaryCombo;
            PrimaryCheck = primaryCheck;
            SecondaryStack = secondaryStack;
            TertiaryStack = tertiaryStack;
            TertiaryBorder = tertiaryBorder;
            TertiaryButton = tertiaryButton;
            TertiaryLabel = tertiaryLabel;
            QuaternaryBorder = quaternaryBorder;
            QuaternaryStack = quaternaryStack;
            SecondaryCheck = secondaryCheck;
            SecondaryLabel = secondaryLabel;
            PrimaryGrid = primaryGrid;
            SecondaryGrid = secondaryGrid;
            TertiaryCheck = tertiaryCheck;
            QuaternaryLabel = quaternaryLabel;
            FirstActionButton = firstActionButton;
            SecondActionButton = secondActionButton;
            ThirdActionButton = thirdActionButton;
            FourthActionButton = fourthActionButton;
            ActionLabel = actionLabel;
            ActionStack = actionStack;
            ActionCombo = actionCombo;
            ActionBorderTwo = actionBorderTwo;
            ResetActionButton = resetActionButton;
            ResetBorder = resetBorder;
            FirstOutlinedText = firstOutlinedText;
            SecondOutlinedText = secondOutlinedText;
            OutlinedCaption = outlinedCaption;
            OutlinedBorder = outlinedBorder;
            ThirdOutlinedText = thirdOutlinedText;
            FourthOutlinedText = fourthOutlinedText;
            FifthOutlinedText = fifthOutlinedText;
            FontCombo = fontCombo;
            // Slider and text block pairs are assigned side by side here, matching their pairing
            // in the parameter list.
            FirstSlider = firstSlider;
            FirstSliderValue = firstSliderValue;
            SecondSlider = secondSlider;
            SecondSliderValue = secondSliderValue;
            SliderStack = sliderStack;
            ThirdSlider = thirdSlider;
            ThirdSliderValue = thirdSliderValue;
            ScaleLabel = scaleLabel;
            SpacingLabel = spacingLabel;
            AlignmentCombo = alignmentCombo;
            WrapCombo = wrapCombo;
            FirstFlagCheck = firstFlagCheck;
            SecondFlagCheck = secondFlagCheck;
            DirectionCombo = directionCombo;
            DirectionStack = directionStack;
            WeightCombo = weightCombo;
            WeightStack = weightStack;
            PathLabel = pathLabel;
            PathTextBox = pathTextBox;
            BrowseButton = browseButton;
            BrowseIcon = browseIcon;
            BrowseLabel = browseLabel;
            OpenButton = openButton;
            OpenIcon = openIcon;
            OpenLabel = openLabel;
            OpenStack = openStack;
            ExtraLabel = extraLabel;
            ExtraButton = extraButton;
            ExtraButtonLabel = extraButtonLabel;
            ExtraCombo = extraCombo;
            ExtraStack = extraStack;
            FourthSlider = fourthSlider;
            FourthSliderValue = fourthSliderValue;
            FifthSlider = fifthSlider;
            FifthSliderLabel = fifthSliderLabel;
            ThirdFlagCheck = thirdFlagCheck;
            FourthFlagCheck = fourthFlagCheck;
            FifthFlagCheck = fifthFlagCheck;
            SecondaryDirectionCombo = secondaryDirectionCombo;
            SixthSlider = sixthSlider;
            SixthSliderValue = sixthSliderValue;
            SeventhSlider = seventhSlider;
            SeventhSliderLabel = seventhSliderLabel;
            SixthFlagCheck = sixthFlagCheck;
            TertiaryCombo = tertiaryCombo;
            EighthSlider = eighthSlider;
            EighthSliderValue = eighthSliderValue;
            SeventhFlagCheck = seventhFlagCheck;
            EighthFlagCheck = eighthFlagCheck;
            QuaternaryCombo = quaternaryCombo;
            NinthFlagCheck = ninthFlagCheck;
            NinthSlider = ninthSlider;
            NinthSliderLabel = ninthSliderLabel;
            TenthSlider = tenthSlider;
            TenthSliderValue = tenthSliderValue;
            TenthFlagCheck = tenthFlagCheck;
            EleventhFlagCheck = eleventhFlagCheck;
            TwelfthFlagCheck = twelfthFlagCheck;
            ThirteenthFlagCheck = thirteenthFlagCheck;
            FourteenthFlagCheck = fourteenthFlagCheck;
            QuinaryCombo = quinaryCombo;
            SenaryCombo = senaryCombo;
            EleventhSlider = eleventhSlider;
            EleventhSliderLabel = eleventhSliderLabel;
            SeptenaryCombo = septenaryCombo;
            OctonaryCombo = octonaryCombo;
            NonaryCombo = nonaryCombo;
            TwelfthSlider = twelfthSlider;
            TwelfthSliderValue = twelfthSliderValue;
            ThirteenthSlider = thirteenthSlider;
            ThirteenthSliderLabel = thirteenthSliderLabel;
            FifteenthFlagCheck = fifteenthFlagCheck;
            DecimalCombo = decimalCombo;
            DuodecimalCombo = duodecimalCombo;
            FourteenthSlider = fourteenthSlider;
            FourteenthSliderValue = fourteenthSliderValue;
            SixteenthFlagCheck = sixteenthFlagCheck;
            SeventeenthFlagCheck = seventeenthFlagCheck;
            EighteenthFlagCheck = eighteenthFlagCheck;
            NineteenthFlagCheck = nineteenthFlagCheck;
            TwentiethFlagCheck = twentiethFlagCheck;
            TwentyFirstFlagCheck = twentyFirstFlagCheck;
            // FirstTextBox and SecondTextBox are passed near the end, apart from PathTextBox,
            // which is passed with the browse and open controls.
            FirstTextBox = firstTextBox;
            SecondTextBox = secondTextBox;
            TwentySecondFlagCheck = twentySecondFlagCheck;
        }
    }
}
