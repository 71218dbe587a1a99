using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Shapes;

namespace App.LiveSession
{
    /// <summary>Bundle of the live session panel's controls handed to its controllers.</summary>
    public sealed class ControlPanelView
    {
        /// <summary>
        /// readonly only fixes which control each field points to once the constructor has run. The
        /// controls' own state (text, fill, items, visibility, checked state, popup open state)
        /// stays writable by anything holding this object. WPF controls belong to the dispatcher
        /// thread that created them, so reads and writes through these fields from any other thread
        /// must go through that control's Dispatcher. Holding these references also keeps the
        /// controls reachable for as long as this object is.
        /// </summary>
        public readonly RadioButton FirstRadioButton;
        public readonly RadioButton SecondRadioButton;
        public readonly StackPanel FirstStackPanel;
        public readonly TextBlock FirstTextBlock;
        public readonly ListBox FirstListBox;
        public readonly Button FirstButton;
        public readonly Ellipse FirstEllipse;
        public readonly TextBlock SecondTextBlock;
        public readonly Button SecondButton;
        public readonly TextBlock ThirdTextBlock;
        public readonly ComboBox FirstComboBox;
        public readonly Button ThirdButton;
        public readonly Button FourthButton;
        public readonly TextBlock FourthTextBlock;
        public readonly Ellipse SecondEllipse;
        public readonly TextBlock FifthTextBlock;
        public readonly TextBlock SixthTextBlock;
        public readonly Button FifthButton;
        public readonly Ellipse ThirdEllipse;
        public readonly TextBlock SeventhTextBlock;
        public readonly Button SixthButton;
        public readonly Button SeventhButton;
        public readonly Button EighthButton;
        public readonly TextBlock EighthTextBlock;
        public readonly Ellipse FourthEllipse;
        public readonly TextBlock NinthTextBlock;
        public readonly CheckBox FirstCheckBox;
        public readonly StackPanel SecondStackPanel;
        public readonly StackPanel ThirdStackPanel;
        public readonly TextBox FirstTextBox;
        public readonly TextBlock TenthTextBlock;
        public readonly Popup FirstPopup;
        public readonly ListBox SecondListBox;
        public readonly CheckBox SecondCheckBox;
        public readonly TextBlock EleventhTextBlock;
        public readonly StackPanel FourthStackPanel;
        public readonly Ellipse FifthEllipse;
        public readonly TextBlock TwelfthTextBlock;
        public readonly Button NinthButton;
        public readonly Border FirstBorder;
        public readonly Button TenthButton;
        public readonly Button EleventhButton;
        public readonly Ellipse SixthEllipse;
        public readonly TextBlock ThirteenthTextBlock;
        public readonly TextBlock FourteenthTextBlock;
        public readonly Border SecondBorder;
        public readonly WrapPanel FirstWrapPanel;
        public readonly WrapPanel SecondWrapPanel;
        public readonly TextBox SecondTextBox;
        public readonly TextBlock FifteenthTextBlock;
        public readonly Popup SecondPopup;
        public readonly ListBox ThirdListBox;
        public readonly Button TwelfthButton;
        public readonly CheckBox ThirdCheckBox;
        public readonly Button ThirteenthButton;
        public readonly Ellipse SeventhEllipse;
        public readonly TextBlock SixteenthTextBlock;
        public readonly CheckBox FourthCheckBox;
        public readonly Ellipse EighthEllipse;
        public readonly TextBlock SeventeenthTextBlock;
        public readonly Button FourteenthButton;
        public readonly Button FifteenthButton;
        public readonly Button SixteenthButton;
        public readonly Button SeventeenthButton;
        public readonly CheckBox FifthCheckBox;
        public readonly Ellipse NinthEllipse;
        public readonly TextBlock EighteenthTextBlock;
        public readonly Button EighteenthButton;
        public readonly Button NineteenthButton;
        public readonly Button TwentiethButton;

        /// <summary>
        /// Arguments are matched by position only, and many neighbours share a type (runs of
        /// TextBlock, Button, Ellipse, CheckBox). Swapping two of them still compiles but binds the
        /// wrong control to the field. Named arguments at the call site avoid this. When adding a
        /// control, put the parameter, the field and the assignment at the same relative place so
        /// the three lists stay aligned.
        /// </summary>
        public ControlPanelView(
            RadioButton firstRadioButton,
            RadioButton secondRadioButton,
            StackPanel firstStackPanel,
            TextBlock firstTextBlock,
            ListBox firstListBox,
            Button firstButton,
            Ellipse firstEllipse,
            TextBlock secondTextBlock,
            Button secondButton,
            TextBlock thirdTextBlock,
            ComboBox firstComboBox,
            Button thirdButton,
            Button fourthButton,
            TextBlock fourthTextBlock,
            Ellipse secondEllipse,
            TextBlock fifthTextBlock,
            TextBlock sixthTextBlock,
            Button fifthButton,
            Ellipse thirdEllipse,
            TextBlock seventhTextBlock,
            Button sixthButton,
            Button seventhButton,
            Button eighthButton,
            TextBlock eighthTextBlock,
            Ellipse fourthEllipse,
            TextBlock ninthTextBlock,
            CheckBox firstCheckBox,
            StackPanel secondStackPanel,
            StackPanel thirdStackPanel,
            TextBox firstTextBox,
            TextBlock tenthTextBlock,
            Popup firstPopup,
            ListBox secondListBox,
            CheckBox secondCheckBox,
            TextBlock eleventhTextBlock,
            StackPanel fourthStackPanel,
            Ellipse fifthEllipse,
            TextBlock twelfthTextBlock,
            Button ninthButton,
            Border firstBorder,
            Button tenthButton,
            Button eleventhButton,
            Ellipse sixthEllipse,
            TextBlock thirteenthTextBlock,
            TextBlock fourteenthTextBlock,
            Border secondBorder,
            WrapPanel firstWrapPanel,
            WrapPanel secondWrapPanel,
            TextBox secondTextBox,
            TextBlock fifteenthTextBlock,
            Popup secondPopup,
            ListBox thirdListBox,
            Button twelfthButton,
            CheckBox thirdCheckBox,
            Button thirteenthButton,
            Ellipse seventhEllipse,
            TextBlock sixteenthTextBlock,
            CheckBox fourthCheckBox,
            Ellipse eighthEllipse,
            TextBlock seventeenthTextBlock,
            Button fourteenthButton,
            Button fifteenthButton,
            Button sixteenthButton,
            Button seventeenthButton,
            CheckBox fifthCheckBox,
            Ellipse ninthEllipse,
            TextBlock eighteenthTextBlock,
            Button eighteenthButton,
            Button nineteenthButton,
            Button twentiethButton)
        {
            // No argument is checked, so a null passed in is stored as is and only fails when a
            // reader dereferences that field. Each assignment copies a reference to the control,
            // not the control itself. The bundle and the panel therefore share the same instances,
            // and a change made through either is seen by both.
            FirstRadioButton = firstRadioButton;
            SecondRadioButton = secondRadioButton;
            FirstStackPanel = firstStackPanel;
            FirstTextBlock = firstTextBlock;
            FirstListBox = firstListBox;
            FirstButton = firstButton;
            FirstEllipse = firstEllipse;
            SecondTextBlock = secondTextBlock;
            SecondButton = secondButton;
            ThirdTextBlock = thirdTextBlock;
            FirstComboBox = firstComboBox;
            ThirdButton = thirdButton;
            FourthButton = fourthButton;
            FourthTextBlock = fourthTextBlock;
            SecondEllipse = secondEllipse;
            FifthTextBlock = fifthTextBlock;
            SixthTextBlock = sixthTextBlock;
            FifthButton = fifthButton;
            ThirdEllipse = thirdEllipse;
            SeventhTextBlock = seventhTextBlock;
            SixthButton = sixthButton;
            SeventhButton = seventhButton;
            EighthButton = eighthButton;
            EighthTextBlock = eighthTextBlock;
            FourthEllipse = fourthEllipse;
            NinthTextBlock = ninthTextBlock;
            FirstCheckBox = firstCheckBox;
            SecondStackPanel = secondStackPanel;
            ThirdStackPanel = thirdStackPanel;
            FirstTextBox = firstTextBox;
            TenthTextBlock = tenthTextBlock;
            FirstPopup = firstPopup;
            SecondListBox = secondListBox;
            SecondCheckBox = secondCheckBox;
            EleventhTextBlock = eleventhTextBlock;
            FourthStackPanel = fourthStackPanel;
            FifthEllipse = fifthEllipse;
            TwelfthTextBlock = twelfthTextBlock;
            NinthButton = ninthButton;
            FirstBorder = firstBorder;
            TenthButton = tenthButton;
            EleventhButton = eleventhButton;
            SixthEllipse = sixthEllipse;
            ThirteenthTextBlock = thirteenthTextBlock;
            FourteenthTextBlock = fourteenthTextBlock;
            SecondBorder = secondBorder;
            FirstWrapPanel = firstWrapPanel;
            SecondWrapPanel = secondWrapPanel;
            SecondTextBox = secondTextBox;
            FifteenthTextBlock = fifteenthTextBlock;
            SecondPopup = secondPopup;
            ThirdListBox = thirdListBox;
            TwelfthButton = twelfthButton;
            ThirdCheckBox = thirdCheckBox;
            ThirteenthButton = thirteenthButton;
            SeventhEllipse = seventhEllipse;
            SixteenthTextBlock = sixteenthTextBlock;
            FourthCheckBox = fourthCheckBox;
            EighthEllipse = eighthEllipse;
            SeventeenthTextBlock = seventeenthTextBlock;
            FourteenthButton = fourteenthButton;
            FifteenthButton = fifteenthButton;
            SixteenthButton = sixteenthButton;
            SeventeenthButton = seventeenthButton;
            FifthCheckBox = fifthCheckBox;
            NinthEllipse = ninthEllipse;
            EighteenthTextBlock = eighteenthTextBlock;
            EighteenthButton = eighteenthButton;
            NineteenthButton = nineteenthButton;
            TwentiethButton = twentiethButton;
        }
    }
}
