/*
 * Bundles the main view's live-session controls into one object so they can be handed over as a
 * single argument, as OverlayController does when building the region-and-menu and pipeline
 * controllers. The constructor only copies each argument into the matching readonly field. It does
 * no null checks and hooks no events. Because the fields are readonly, the set of controls is
 * fixed once the object is built. The controls themselves are still live WPF elements that any
 * holder can change. The last eleven parameters are optional and default to null.
 */
using System.Windows.Controls;
using System.Windows.Shapes;

namespace App.LiveSession
{
	public sealed class OverlayControls
	{
		/// <summary>
		/// Each field stores a reference to the view's control, not a copy, so anything set through
		/// it shows in the view at once.
		/// </summary>
		public readonly Ellipse StatusDot;

		public readonly TextBlock StatusText;

		public readonly Button StartStopButton;

		public readonly Path StartStopIcon;

		public readonly TextBlock StartStopText;

		public readonly Button SelectRoiButton;

		public readonly Button TranslateMenuButton;

		public readonly Path TranslateMenuIcon;

		public readonly TextBlock MenuStatusText;

		public readonly TextBlock SubtitleLabel;

		public readonly TextBlock ModeLabel;

		public readonly Ellipse ModeDot;

		public readonly TextBlock ModeHintLabel;

		public readonly Border ModeBorder;

		public readonly TextBlock SourceLabel;

		public readonly TextBlock SourceHintLabel;

		public readonly Button SidebarTipActionButton;

		public readonly TextBlock SidebarTipActionLabel;

		public readonly RadioButton SidebarConnectionRadio;

		public readonly RadioButton ModeRadioTwo;

		/// <summary>
		/// Declared as a RadioButton, so WPF unchecks the other RadioButtons in its group when it
		/// is checked.
		/// </summary>
		public readonly RadioButton JumpTtsButton;

		public readonly RadioButton ModeRadioFour;

		public readonly RadioButton ModeRadioFive;

		public readonly RadioButton ModeRadioSix;

		/// <summary>
		/// The three panel borders are plain fields; their Visibility and content can be changed by
		/// holders even though the references cannot.
		/// </summary>
		public readonly Border PanelOneBorder;

		public readonly Border PanelTwoBorder;

		public readonly Border PanelThreeBorder;

		public readonly ComboBox PlayModeCombo;

		public readonly ComboBox WindowListCombo;

		public readonly Button ToggleBorderlessButton;

		public readonly CheckBox AutoBorderlessCheck;

		public readonly ComboBox EngineCombo;

		public readonly CheckBox LiveAudioSpeakCheck;

		public readonly ComboBox ModelBox;

		public readonly CheckBox HideDesktopOverlayCheck;

		public readonly CheckBox RollingSubCheck;

		public readonly Button ChiakiActionButton;

		public readonly Path ResetStyleIcon;

		public readonly TextBlock ShortcutLabel;

		public readonly TextBlock ShortcutHintLabel;

		public readonly Button ChiakiUpdateButton;

		public readonly TextBlock ApiKeyLabel;

		/// <summary>
		/// The two id TextBoxes are stored as they are; this class neither parses nor validates
		/// their text.
		/// </summary>
		public readonly TextBox PsnNumericIdTextBox;

		public readonly TextBox PsnAccountIdTextBox;

		public readonly CheckBox OcrBruteForceCheck;

		public readonly Border ApiBorder;

		public readonly RadioButton SpeakOnRadio;

		public readonly RadioButton SpeakOffRadio;

		public readonly RadioButton SpeakAutoRadio;

		public readonly Ellipse SpeakDot;

		public readonly TextBlock VoiceLabel;

		public readonly ComboBox OcrLayoutModeCombo;

		/// <summary>
		/// Each slider and its value TextBlock are independent fields; nothing here keeps the text
		/// in step with the slider's value.
		/// </summary>
		public readonly Slider OcrMinContrastSlider;

		public readonly TextBlock OcrMinContrastValueText;

		public readonly Slider OcrDedupSlider;

		public readonly TextBlock OcrDedupValueText;

		public readonly CheckBox OcrSmartCooldownCheck;

		public readonly CheckBox OcrIgnoreSfxCheck;

		public readonly CheckBox OcrIgnoreOutliersCheck;

		public readonly CheckBox OcrIgnoreSkewCheck;

		public readonly CheckBox OcrIgnoreMenuCheck;

		public readonly TextBlock HistoryLabel;

		public readonly ListBox HistoryList;

		public readonly StackPanel HistoryPanel;

		public readonly ComboBox HistoryFilterCombo;

		public readonly TextBlock HistoryHintLabel;

		public readonly TextBox ManualGameInputBox;

		/// <summary>
		/// Nothing in this class keeps exactly one of the two sort radios checked; that is left to
		/// WPF grouping and to the consumers.
		/// </summary>
		public readonly RadioButton SortAscRadio;

		public readonly RadioButton SortDescRadio;

		public readonly CheckBox ShareCommunitySourceLinesCheck;

		public readonly TextBlock PinLabel;

		public readonly Path PinIcon;

		public readonly StackPanel LogPanel;

		public readonly TextBox LogFilterBox;

		public readonly TextBox LogSearchBox;

		public readonly ComboBox LogLevelCombo;

		/// <summary>
		/// LogBorder, LogLabel and LogHintLabel default to null, unlike the log panel, filter,
		/// search and level controls before them. Code reading these three must allow for null.
		/// </summary>
		public readonly Border LogBorder;

		public readonly TextBlock LogLabel;

		public readonly TextBlock LogHintLabel;

		/// <summary>
		/// The six capture-card combos, their profile label and the apply button are the trailing
		/// optional constructor arguments, so any of them may be null.
		/// </summary>
		public readonly ComboBox CaptureCardResolutionCombo;

		public readonly ComboBox CaptureCardFpsCombo;

		public readonly ComboBox CaptureCardPixelFormatCombo;

		public readonly ComboBox CaptureCardSharpnessCombo;

		public readonly ComboBox CaptureCardAudioInputCombo;

		public readonly ComboBox CaptureCardAudioBufferCombo;

		public readonly TextBlock CaptureCardProfileText;

		public readonly Button CaptureCardApplyReconnectButton;

		/// <summary>
		/// Parameters map one-to-one, in the same order, to the fields. Adjacent parameters often
		/// share a type, such as sourceLabel and sourceHintLabel both being TextBlocks, so a
		/// positional swap compiles without error and wires the wrong control.
		/// </summary>
		public OverlayControls(Ellipse statusDot, TextBlock statusText, Button startStopButton, Path startStopIcon, TextBlock startStopText, Button selectRoiButton, Button translateMenuButton, Path translateMenuIcon, TextBlock menuStatusText, TextBlock subtitleLabel, TextBlock modeLabel, Ellipse modeDot, TextBlock modeHintLabel, Border modeBorder, TextBlock sourceLabel, TextBlock sourceHintLabel, Button sidebarTipActionButton, TextBlock sidebarTipActionLabel, RadioButton sidebarConnectionRadio, RadioButton modeRadioTwo, RadioButton jumpTtsButton, RadioButton modeRadioFour, RadioButton modeRadioFive, RadioButton modeRadioSix, Border panelOneBorder, Border panelTwoBorder, Border panelThreeBorder, ComboBox playModeCombo, ComboBox windowListCombo, Button toggleBorderlessButton, CheckBox autoBorderlessCheck, ComboBox engineCombo, CheckBox liveAudioSpeakCheck, ComboBox modelBox, CheckBox hideDesktopOverlayCheck, CheckBox rollingSubCheck, Button chiakiActionButton, Path resetStyleIcon, TextBlock shortcutLabel, TextBlock shortcutHintLabel, Button chiakiUpdateButton, TextBlock apiKeyLabel, TextBox psnNumericIdTextBox, TextBox psnAccountIdTextBox, CheckBox ocrBruteForceCheck, Border apiBorder, RadioButton speakOnRadio, RadioButton speakOffRadio, RadioButton speakAutoRadio, Ellipse speakDot, TextBlock voiceLabel, ComboBox ocrLayoutModeCombo, Slider ocrMinContrastSlider, TextBlock ocrMinContrastValueText, Slider ocrDedupSlider, TextBlock ocrDedupValueText, CheckBox ocrSmartCooldownCheck, CheckBox ocrIgnoreSfxCheck, CheckBox ocrIgnoreOutliersCheck, CheckBox ocrIgnoreSkewCheck, CheckBox ocrIgnoreMenuCheck, TextBlock historyLabel, ListBox historyList, StackPanel historyPanel, ComboBox historyFilterCombo, TextBlock historyHintLabel, TextBox manualGameInputBox, RadioButton sortAscRadio, RadioButton sortDescRadio, CheckBox shareCommunitySourceLinesCheck, TextBlock pinLabel, Path pinIcon, StackPanel logPanel, TextBox logFilterBox, TextBox logSearchBox, ComboBox logLevelCombo, Border logBorder = null, TextBlock logLabel = null, TextBlock logHintLabel = null, ComboBox captureCardResolutionCombo = null, ComboBox captureCardFpsCombo = null, ComboBox captureCardPixelFormatCombo = null, ComboBox captureCardSharpnessCombo = null, ComboBox captureCardAudioInputCombo = null, ComboBox captureCardAudioBufferCombo = null, TextBlock captureCardProfileText = null, Button captureCardApplyReconnectButton = null)
		{
			// A null passed for a non-optional control is stored as it is and only fails when some
			// consumer dereferences that field.
			StatusDot = statusDot;
			StatusText = statusText;
			StartStopButton = startStopButton;
			StartStopIcon = startStopIcon;
			StartStopText = startStopText;
			SelectRoiButton = selectRoiButton;
			TranslateMenuButton = translateMenuButton;
			TranslateMenuIcon = translateMenuIcon;
			MenuStatusText = menuStatusText;
			SubtitleLabel = subtitleLabel;
			ModeLabel = modeLabel;
			ModeDot = modeDot;
			ModeHintLabel = modeHintLabel;
			ModeBorder = modeBorder;
			SourceLabel = sourceLabel;
			SourceHintLabel = sourceHintLabel;
			SidebarTipActionButton = sidebarTipActionButton;
			SidebarTipActionLabel = sidebarTipActionLabel;
			SidebarConnectionRadio = sidebarConnectionRadio;
			ModeRadioTwo = modeRadioTwo;
			JumpTtsButton = jumpTtsButton;
			ModeRadioFour = modeRadioFour;
			ModeRadioFive = modeRadioFive;
			ModeRadioSix = modeRadioSix;
			PanelOneBorder = panelOneBorder;
			PanelTwoBorder = panelTwoBorder;
			PanelThreeBorder = panelThreeBorder;
			PlayModeCombo = playModeCombo;
			WindowListCombo = windowListCombo;
			ToggleBorderlessButton = toggleBorderlessButton;
			AutoBorderlessCheck = autoBorderlessCheck;
			EngineCombo = engineCombo;
			LiveAudioSpeakCheck = liveAudioSpeakCheck;
			ModelBox = modelBox;
			HideDesktopOverlayCheck = hideDesktopOverlayCheck;
			RollingSubCheck = rollingSubCheck;
			ChiakiActionButton = chiakiActionButton;
			ResetStyleIcon = resetStyleIcon;
			ShortcutLabel = shortcutLabel;
			ShortcutHintLabel = shortcutHintLabel;
			ChiakiUpdateButton = chiakiUpdateButton;
			ApiKeyLabel = apiKeyLabel;
			PsnNumericIdTextBox = psnNumericIdTextBox;
			PsnAccountIdTextBox = psnAccountIdTextBox;
			OcrBruteForceCheck = ocrBruteForceCheck;
			ApiBorder = apiBorder;
			SpeakOnRadio = speakOnRadio;
			SpeakOffRadio = speakOffRadio;
			SpeakAutoRadio = speakAutoRadio;
			SpeakDot = speakDot;
			VoiceLabel = voiceLabel;
			OcrLayoutModeCombo = ocrLayoutModeCombo;
			OcrMinContrastSlider = ocrMinContrastSlider;
			OcrMinContrastValueText = ocrMinContrastValueText;
			OcrDedupSlider = ocrDedupSlider;
			OcrDedupValueText = ocrDedupValueText;
			OcrSmartCooldownCheck = ocrSmartCooldownCheck;
			OcrIgnoreSfxCheck = ocrIgnoreSfxCheck;
			OcrIgnoreOutliersCheck = ocrIgnoreOutliersCheck;
			OcrIgnoreSkewCheck = ocrIgnoreSkewCheck;
			OcrIgnoreMenuCheck = ocrIgnoreMenuCheck;
			HistoryLabel = historyLabel;
			HistoryList = historyList;
			HistoryPanel = historyPanel;
			HistoryFilterCombo = historyFilterCombo;
			HistoryHintLabel = historyHintLabel;
			ManualGameInputBox = manualGameInputBox;
			SortAscRadio = sortAscRadio;
			SortDescRadio = sortDescRadio;
			ShareCommunitySourceLinesCheck = shareCommunitySourceLinesCheck;
			PinLabel = pinLabel;
			PinIcon = pinIcon;
			LogPanel = logPanel;
			LogFilterBox = logFilterBox;
			LogSearchBox = logSearchBox;
			LogLevelCombo = logLevelCombo;
			// From here the optional arguments are stored; any the caller omitted leave their
			// field null.
			LogBorder = logBorder;
			LogLabel = logLabel;
			LogHintLabel = logHintLabel;
			CaptureCardResolutionCombo = captureCardResolutionCombo;
			CaptureCardFpsCombo = captureCardFpsCombo;
			CaptureCardPixelFormatCombo = captureCardPixelFormatCombo;
			CaptureCardSharpnessCombo = captureCardSharpnessCombo;
			CaptureCardAudioInputCombo = captureCardAudioInputCombo;
			CaptureCardAudioBufferCombo = captureCardAudioBufferCombo;
			CaptureCardProfileText = captureCardProfileText;
			CaptureCardApplyReconnectButton = captureCardApplyReconnectButton;
		}
	}
}
