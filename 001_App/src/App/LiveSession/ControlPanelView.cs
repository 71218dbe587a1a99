/*
 * Holds fixed references to seventy WPF controls of the live session panel, so they can be passed
 * around as one object instead of seventy arguments. There is no behaviour here. The constructor
 * copies each argument into the matching public readonly field, in the order the fields are
 * declared, and no member reads or changes them afterwards. Because the fields are readonly, the
 * set of controls is fixed once an instance exists, but each control can still be changed through
 * its own properties.
 */
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Shapes;

namespace App.LiveSession
{
    /// <summary>Bundle of the live session panel's controls handed to its controllers.</summary>
    public sealed class ControlPanelView
    {
        /// <summary>
        /// Each field whose name carries an ordinal sits at that position among the fields of its
        /// type, counting the descriptively named ones. Among the Button fields,
        /// CheckRemoteDictionariesButton is first, SecondButton second,
        /// UnloadActiveDictionaryButton and DeleteActiveDictionaryButton third and fourth, and
        /// FifthButton fifth. Inserting or removing a field of some type puts every later ordinal
        /// name of that type out of step with its position.
        /// </summary>
        public readonly RadioButton SidebarConnectionRadio;
        public readonly RadioButton SecondRadioButton;
        public readonly StackPanel FirstStackPanel;
        public readonly TextBlock FirstTextBlock;
        public readonly ListBox FirstListBox;
        public readonly Button CheckRemoteDictionariesButton;
        /// <summary>
        /// Each Ellipse field is declared directly before a TextBlock field, here before
        /// SecondTextBlock. The same pairing recurs for all nine ellipses, ending with NinthEllipse
        /// and EighteenthTextBlock.
        /// </summary>
        public readonly Ellipse FirstEllipse;
        public readonly TextBlock SecondTextBlock;
        public readonly Button SecondButton;
        public readonly TextBlock ThirdTextBlock;
        public readonly ComboBox FirstComboBox;
        public readonly Button UnloadActiveDictionaryButton;
        public readonly Button DeleteActiveDictionaryButton;
        public readonly TextBlock FourthTextBlock;
        public readonly Ellipse SecondEllipse;
        public readonly TextBlock FifthTextBlock;
        public readonly TextBlock SixthTextBlock;
        public readonly Button FifthButton;
        public readonly Ellipse ThirdEllipse;
        public readonly TextBlock SeventhTextBlock;
        public readonly Button ViewCurrentChangelogButton;
        public readonly Button SeventhButton;
        public readonly Button CheckUpdateButton;
        public readonly TextBlock EighthTextBlock;
        public readonly Ellipse FourthEllipse;
        public readonly TextBlock NinthTextBlock;
        public readonly CheckBox AutoCheckUpdatesCheck;
        public readonly StackPanel SecondStackPanel;
        public readonly StackPanel ThirdStackPanel;
        /// <summary>
        /// The manual game group is a TextBox, its placeholder TextBlock, a Popup and a ListBox, in
        /// that order. The prompt game group starting at PromptGameInputBox repeats the same four
        /// types in the same order, so a change to one group's shape has a matching place in the
        /// other.
        /// </summary>
        public readonly TextBox ManualGameInputBox;
        /// <summary>
        /// ManualGamePlaceholderText holds the tenth TextBlock position, which is why the ordinal
        /// TextBlock names jump from NinthTextBlock to EleventhTextBlock.
        /// </summary>
        public readonly TextBlock ManualGamePlaceholderText;
        public readonly Popup ManualGameAutocompletePopup;
        /// <summary>
        /// This is the second ListBox after FirstListBox, and PromptGameAutocompleteList is the
        /// third.
        /// </summary>
        public readonly ListBox ManualGameAutocompleteList;
        public readonly CheckBox SecondCheckBox;
        public readonly TextBlock EleventhTextBlock;
        public readonly StackPanel FourthStackPanel;
        public readonly Ellipse FifthEllipse;
        public readonly TextBlock TwelfthTextBlock;
        public readonly Button ClearManualGameButton;
        public readonly Border FirstBorder;
        public readonly Button RejectAutoGameButton;
        public readonly Button DismissGamePromptButton;
        public readonly Ellipse SixthEllipse;
        public readonly TextBlock ThirteenthTextBlock;
        public readonly TextBlock FourteenthTextBlock;
        public readonly Border SecondBorder;
        public readonly WrapPanel FirstWrapPanel;
        public readonly WrapPanel SecondWrapPanel;
        public readonly TextBox PromptGameInputBox;
        /// <summary>
        /// PromptGamePlaceholderText holds the fifteenth TextBlock position, between
        /// FourteenthTextBlock and SixteenthTextBlock.
        /// </summary>
        public readonly TextBlock PromptGamePlaceholderText;
        public readonly Popup PromptGameAutocompletePopup;
        public readonly ListBox PromptGameAutocompleteList;
        public readonly Button ConfirmPromptGameButton;
        public readonly CheckBox ThirdCheckBox;
        public readonly Button SyncDeltaPacksButton;
        public readonly Ellipse SeventhEllipse;
        public readonly TextBlock SixteenthTextBlock;
        /// <summary>
        /// ShareCommunitySourceLinesCheck is the fourth CheckBox, after AutoCheckUpdatesCheck,
        /// SecondCheckBox and ThirdCheckBox. PsnPresenceAutoSwitchCheck is the fifth.
        /// </summary>
        public readonly CheckBox ShareCommunitySourceLinesCheck;
        public readonly Ellipse EighthEllipse;
        public readonly TextBlock SeventeenthTextBlock;
        /// <summary>
        /// Buttons fourteen to twenty run FourteenthButton, FifteenthButton,
        /// PsnPresenceLogoutButton, PsnResetBothButton, EighteenthButton, NineteenthButton and
        /// JumpToDictionaryPsnButton, making twenty Button fields in all.
        /// </summary>
        public readonly Button FourteenthButton;
        public readonly Button FifteenthButton;
        public readonly Button PsnPresenceLogoutButton;
        public readonly Button PsnResetBothButton;
        public readonly CheckBox PsnPresenceAutoSwitchCheck;
        public readonly Ellipse NinthEllipse;
        public readonly TextBlock EighteenthTextBlock;
        public readonly Button EighteenthButton;
        public readonly Button NineteenthButton;
        public readonly Button JumpToDictionaryPsnButton;

        /// <summary>
        /// Takes one argument per field, in declaration order, and stores each as given with no
        /// null check or other validation, so a null argument is only noticed when something later
        /// reads that field. Many neighbouring parameters share a type, such as fifthTextBlock and
        /// sixthTextBlock, or the four Buttons from fourteenthButton to psnResetBothButton.
        /// Swapping two of them at a call site compiles without error and only shows up as the
        /// wrong control being wired, so named arguments at the call site keep such a swap visible.
        /// </summary>
        public ControlPanelView(
            RadioButton sidebarConnectionRadio,
            RadioButton secondRadioButton,
            StackPanel firstStackPanel,
            TextBlock firstTextBlock,
            ListBox firstListBox,
            Button checkRemoteDictionariesButton,
            Ellipse firstEllipse,
            TextBlock secondTextBlock,
            Button secondButton,
            TextBlock thirdTextBlock,
            ComboBox firstComboBox,
            Button unloadActiveDictionaryButton,
            Button deleteActiveDictionaryButton,
            TextBlock fourthTextBlock,
            Ellipse secondEllipse,
            TextBlock fifthTextBlock,
            TextBlock sixthTextBlock,
            Button fifthButton,
            Ellipse thirdEllipse,
            TextBlock seventhTextBlock,
            Button viewCurrentChangelogButton,
            Button seventhButton,
            Button checkUpdateButton,
            TextBlock eighthTextBlock,
            Ellipse fourthEllipse,
            TextBlock ninthTextBlock,
            CheckBox autoCheckUpdatesCheck,
            StackPanel secondStackPanel,
            StackPanel thirdStackPanel,
            TextBox manualGameInputBox,
            TextBlock manualGamePlaceholderText,
            Popup manualGameAutocompletePopup,
            ListBox manualGameAutocompleteList,
            CheckBox secondCheckBox,
            TextBlock eleventhTextBlock,
            StackPanel fourthStackPanel,
            Ellipse fifthEllipse,
            TextBlock twelfthTextBlock,
            Button clearManualGameButton,
            Border firstBorder,
            Button rejectAutoGameButton,
            Button dismissGamePromptButton,
            Ellipse sixthEllipse,
            TextBlock thirteenthTextBlock,
            TextBlock fourteenthTextBlock,
            Border secondBorder,
            WrapPanel firstWrapPanel,
            WrapPanel secondWrapPanel,
            TextBox promptGameInputBox,
            TextBlock promptGamePlaceholderText,
            Popup promptGameAutocompletePopup,
            ListBox promptGameAutocompleteList,
            Button confirmPromptGameButton,
            CheckBox thirdCheckBox,
            Button syncDeltaPacksButton,
            Ellipse seventhEllipse,
            TextBlock sixteenthTextBlock,
            CheckBox shareCommunitySourceLinesCheck,
            Ellipse eighthEllipse,
            TextBlock seventeenthTextBlock,
            Button fourteenthButton,
            Button fifteenthButton,
            Button psnPresenceLogoutButton,
            Button psnResetBothButton,
            CheckBox psnPresenceAutoSwitchCheck,
            Ellipse ninthEllipse,
            TextBlock eighteenthTextBlock,
            Button eighteenthButton,
            Button nineteenthButton,
            Button jumpToDictionaryPsnButton)
        {
            // Assignments match the parameter list one to one, seventy in all. A field missing
            // here would stay null for the life of the instance, because a readonly field can be
            // set only in a constructor or initializer.
            SidebarConnectionRadio = sidebarConnectionRadio;
            SecondRadioButton = secondRadioButton;
            FirstStackPanel = firstStackPanel;
            FirstTextBlock = firstTextBlock;
            FirstListBox = firstListBox;
            CheckRemoteDictionariesButton = checkRemoteDictionariesButton;
            FirstEllipse = firstEllipse;
            SecondTextBlock = secondTextBlock;
            SecondButton = secondButton;
            ThirdTextBlock = thirdTextBlock;
            FirstComboBox = firstComboBox;
            UnloadActiveDictionaryButton = unloadActiveDictionaryButton;
            DeleteActiveDictionaryButton = deleteActiveDictionaryButton;
            FourthTextBlock = fourthTextBlock;
            SecondEllipse = secondEllipse;
            FifthTextBlock = fifthTextBlock;
            SixthTextBlock = sixthTextBlock;
            FifthButton = fifthButton;
            ThirdEllipse = thirdEllipse;
            SeventhTextBlock = seventhTextBlock;
            ViewCurrentChangelogButton = viewCurrentChangelogButton;
            SeventhButton = seventhButton;
            CheckUpdateButton = checkUpdateButton;
            EighthTextBlock = eighthTextBlock;
            FourthEllipse = fourthEllipse;
            NinthTextBlock = ninthTextBlock;
            AutoCheckUpdatesCheck = autoCheckUpdatesCheck;
            SecondStackPanel = secondStackPanel;
            ThirdStackPanel = thirdStackPanel;
            // These four assignments fill the manual game group in its declared order. The prompt
            // game group is filled the same way further down.
            ManualGameInputBox = manualGameInputBox;
            ManualGamePlaceholderText = manualGamePlaceholderText;
            ManualGameAutocompletePopup = manualGameAutocompletePopup;
            ManualGameAutocompleteList = manualGameAutocompleteList;
            SecondCheckBox = secondCheckBox;
            EleventhTextBlock = eleventhTextBlock;
            FourthStackPanel = fourthStackPanel;
            FifthEllipse = fifthEllipse;
            TwelfthTextBlock = twelfthTextBlock;
            ClearManualGameButton = clearManualGameButton;
            FirstBorder = firstBorder;
            RejectAutoGameButton = rejectAutoGameButton;
            DismissGamePromptButton = dismissGamePromptButton;
            SixthEllipse = sixthEllipse;
            ThirteenthTextBlock = thirteenthTextBlock;
            FourteenthTextBlock = fourteenthTextBlock;
            SecondBorder = secondBorder;
            FirstWrapPanel = firstWrapPanel;
            SecondWrapPanel = secondWrapPanel;
            // These four assignments fill the prompt game group in the same order as the manual
            // game group, which keeps the two groups parallel.
            PromptGameInputBox = promptGameInputBox;
            PromptGamePlaceholderText = promptGamePlaceholderText;
            PromptGameAutocompletePopup = promptGameAutocompletePopup;
            PromptGameAutocompleteList = promptGameAutocompleteList;
            ConfirmPromptGameButton = confirmPromptGameButton;
            ThirdCheckBox = thirdCheckBox;
            SyncDeltaPacksButton = syncDeltaPacksButton;
            SeventhEllipse = seventhEllipse;
            SixteenthTextBlock = sixteenthTextBlock;
            ShareCommunitySourceLinesCheck = shareCommunitySourceLinesCheck;
            EighthEllipse = eighthEllipse;
            SeventeenthTextBlock = seventeenthTextBlock;
            FourteenthButton = fourteenthButton;
            FifteenthButton = fifteenthButton;
            // PsnPresenceLogoutButton and PsnResetBothButton are the sixteenth and seventeenth
            // Buttons, so they lie between FifteenthButton and EighteenthButton in the Button
            // ordering.
            PsnPresenceLogoutButton = psnPresenceLogoutButton;
            PsnResetBothButton = psnResetBothButton;
            PsnPresenceAutoSwitchCheck = psnPresenceAutoSwitchCheck;
            NinthEllipse = ninthEllipse;
            EighteenthTextBlock = eighteenthTextBlock;
            EighteenthButton = eighteenthButton;
            NineteenthButton = nineteenthButton;
            // JumpToDictionaryPsnButton is the last field, parameter and assignment. A new control
            // appended after it leaves every earlier argument position and every ordinal name
            // unchanged.
            JumpToDictionaryPsnButton = jumpToDictionaryPsnButton;
        }
    }
}
