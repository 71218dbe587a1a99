using System.Windows.Controls;
using System.Windows.Shapes;

namespace App.LiveSession
{
	/// <summary>
	/// Holds references to the overlay's WPF controls so they can be handed to the live-session
	/// controllers as one object instead of dozens of parameters. Every field is readonly and is
	/// set once in the constructor.
	/// </summary>
	public sealed class OverlayControls
	{
		/// <summary>
		/// Each field holds exactly what the caller passed. Nothing here creates, checks or
		/// replaces a control.
		/// </summary>
		public readonly Ellipse StatusDot;

		public readonly TextBlock TitleLabel;

		public readonly Button TitleButton;

		public readonly Path TitleIcon;

		public readonly TextBlock HeaderLabel;

		public readonly Button HeaderButton;

		public readonly Button CloseButton;

		public readonly Path CloseIcon;

		public readonly TextBlock FooterLabel;

		public readonly TextBlock SubtitleLabel;

		public readonly TextBlock ModeLabel;

		public readonly Ellipse ModeDot;

		public readonly TextBlock ModeHintLabel;

		public readonly Border ModeBorder;

		public readonly TextBlock SourceLabel;

		public readonly TextBlock SourceHintLabel;

		public readonly Button SourceButton;

		public readonly TextBlock LanguageLabel;

		/// <summary>
		/// The six mode radios are separate fields. Nothing here groups them or makes them
		/// exclusive. That comes from how the controls themselves are set up.
		/// </summary>
		public readonly RadioButton ModeRadioOne;

		public readonly RadioButton ModeRadioTwo;

		public readonly RadioButton ModeRadioThree;

		public readonly RadioButton ModeRadioFour;

		public readonly RadioButton ModeRadioFive;

		public readonly RadioButton ModeRadioSix;

		public readonly Border PanelOneBorder;

		public readonly Border PanelTwoBorder;

		public readonly Border PanelThreeBorder;

		public readonly ComboBox PrimaryLanguageCombo;

		public readonly ComboBox SecondaryLanguageCombo;

		public readonly Button SwapLanguagesButton;

		public readonly CheckBox AutoDetectCheck;

		public readonly ComboBox EngineCombo;

		public readonly CheckBox FallbackCheck;

		public readonly ComboBox ModelBox;

		public readonly CheckBox ShadowCheck;

		public readonly CheckBox OutlineCheck;

		public readonly Button ResetStyleButton;

		public readonly Path ResetStyleIcon;

		public readonly TextBlock ShortcutLabel;

		public readonly TextBlock ShortcutHintLabel;

		public readonly Button ShortcutButton;

		public readonly TextBlock ApiKeyLabel;

		public readonly TextBox ApiKeyBox;

		public readonly TextBox ApiEndpointBox;

		public readonly CheckBox ApiEnabledCheck;

		public readonly Border ApiBorder;

		/// <summary>
		/// Three separate radios for the speak setting. As with the mode radios, this class does
		/// not track which one is checked.
		/// </summary>
		public readonly RadioButton SpeakOnRadio;

		public readonly RadioButton SpeakOffRadio;

		public readonly RadioButton SpeakAutoRadio;

		public readonly Ellipse SpeakDot;

		public readonly TextBlock VoiceLabel;

		public readonly ComboBox VoiceCombo;

		public readonly Slider VolumeSlider;

		public readonly TextBlock VolumeLabel;

		public readonly Slider SpeedSlider;

		public readonly TextBlock SpeedLabel;

		public readonly CheckBox NotifyCheck;

		public readonly CheckBox LogCheck;

		public readonly CheckBox DictionaryCheck;

		public readonly CheckBox DebugCheck;

		public readonly CheckBox ExperimentalCheck;

		public readonly TextBlock HistoryLabel;

		public readonly ListBox HistoryList;

		public readonly StackPanel HistoryPanel;

		public readonly ComboBox HistoryFilterCombo;

		public readonly TextBlock HistoryHintLabel;

		public readonly TextBox HistorySearchBox;

		/// <summary>
		/// Ascending and descending sort are two independent radio references. This class does not
		/// keep them in step.
		/// </summary>
		public readonly RadioButton SortAscRadio;

		public readonly RadioButton SortDescRadio;

		public readonly CheckBox HistoryPinCheck;

		public readonly TextBlock PinLabel;

		public readonly Path PinIcon;

		public readonly StackPanel LogPanel;

		public readonly TextBox LogFilterBox;

		public readonly TextBox LogSearchBox;

		public readonly ComboBox LogLevelCombo;

		public readonly Border LogBorder;

		public readonly TextBlock LogLabel;

		public readonly TextBlock LogHintLabel;

		/// <summary>
		/// The six hotkey combos, their label and their button are the trailing optional
		/// constructor arguments, so any of them may be null.
		/// </summary>
		public readonly ComboBox HotkeyOneCombo;

		public readonly ComboBox HotkeyTwoCombo;

		public readonly ComboBox HotkeyThreeCombo;

		public readonly ComboBox HotkeyFourCombo;

		public readonly ComboBox HotkeyFiveCombo;

		public readonly ComboBox HotkeySixCombo;

		public readonly TextBlock HotkeyLabel;

		public readonly Button HotkeyButton;

		/// <summary>
		/// Parameters up to logLevelCombo are required by position but are not null-checked.
		/// Parameters from logBorder onward default to null, so callers may leave them out, and
		/// readers of those fields must allow for null.
		/// </summary>
		public OverlayControls(Ellipse statusDot, TextBlock titleLabel, Button titleButton, Path titleIcon, TextBlock headerLabel, Button headerButton, Button closeButton, Path closeIcon, TextBlock footerLabel, TextBlock subtitleLabel, TextBlock modeLabel, Ellipse modeDot, TextBlock modeHintLabel, Border modeBorder, TextBlock sourceLabel, TextBlock sourceHintLabel, Button sourceButton, TextBlock languageLabel, RadioButton modeRadioOne, RadioButton modeRadioTwo, RadioButton modeRadioThree, RadioButton modeRadioFour, RadioButton modeRadioFive, RadioButton modeRadioSix, Border panelOneBorder, Border panelTwoBorder, Border panelThreeBorder, ComboBox primaryLanguageCombo, ComboBox secondaryLanguageCombo, Button swapLanguagesButton, CheckBox autoDetectCheck, ComboBox engineCombo, CheckBox fallbackCheck, ComboBox modelBox, CheckBox shadowCheck, CheckBox outlineCheck, Button resetStyleButton, Path resetStyleIcon, TextBlock shortcutLabel, TextBlock shortcutHintLabel, Button shortcutButton, TextBlock apiKeyLabel, TextBox apiKeyBox, TextBox apiEndpointBox, CheckBox apiEnabledCheck, Border apiBorder, RadioButton speakOnRadio, RadioButton speakOffRadio, RadioButton speakAutoRadio, Ellipse speakDot, TextBlock voiceLabel, ComboBox voiceCombo, Slider volumeSlider, TextBlock volumeLabel, Slider speedSlider, TextBlock speedLabel, CheckBox notifyCheck, CheckBox logCheck, CheckBox dictionaryCheck, CheckBox debugCheck, CheckBox experimentalCheck, TextBlock historyLabel, ListBox historyList, StackPanel historyPanel, ComboBox historyFilterCombo, TextBlock historyHintLabel, TextBox historySearchBox, RadioButton sortAscRadio, RadioButton sortDescRadio, CheckBox historyPinCheck, TextBlock pinLabel, Path pinIcon, StackPanel logPanel, TextBox logFilterBox, TextBox logSearchBox, ComboBox logLevelCombo, Border logBorder = null, TextBlock logLabel = null, TextBlock logHintLabel = null, ComboBox hotkeyOneCombo = null, ComboBox hotkeyTwoCombo = null, ComboBox hotkeyThreeCombo = null, ComboBox hotkeyFourCombo = null, ComboBox hotkeyFiveCombo = null, ComboBox hotkeySixCombo = null, TextBlock hotkeyLabel = null, Button hotkeyButton = null)
		{
			StatusDot = statusDot;
			TitleLabel = titleLabel;
			TitleButton = titleButton;
			TitleIcon = titleIcon;
			HeaderLabel = headerLabel;
			HeaderButton = headerButton;
			CloseButton = closeButton;
			CloseIcon = closeIcon;
			FooterLabel = footerLabel;
			SubtitleLabel = subtitleLabel;
			ModeLabel = modeLabel;
			ModeDot = modeDot;
			ModeHintLabel = modeHintLabel;
			ModeBorder = modeBorder;
			SourceLabel = sourceLabel;
			SourceHintLabel = sourceHintLabel;
			SourceButton = sourceButton;
			LanguageLabel = languageLabel;
			ModeRadioOne = modeRadioOne;
			ModeRadioTwo = modeRadioTwo;
			ModeRadioThree = modeRadioThree;
			ModeRadioFour = modeRadioFour;
			ModeRadioFive = modeRadioFive;
			ModeRadioSix = modeRadioSix;
			PanelOneBorder = panelOneBorder;
			PanelTwoBorder = panelTwoBorder;
			PanelThreeBorder = panelThreeBorder;
			PrimaryLanguageCombo = primaryLanguageCombo;
			SecondaryLanguageCombo = secondaryLanguageCombo;
			SwapLanguagesButton = swapLanguagesButton;
			AutoDetectCheck = autoDetectCheck;
			EngineCombo = engineCombo;
			FallbackCheck = fallbackCheck;
			ModelBox = modelBox;
			ShadowCheck = shadowCheck;
			OutlineCheck = outlineCheck;
			ResetStyleButton = resetStyleButton;
			ResetStyleIcon = resetStyleIcon;
			ShortcutLabel = shortcutLabel;
			ShortcutHintLabel = shortcutHintLabel;
			ShortcutButton = shortcutButton;
			ApiKeyLabel = apiKeyLabel;
			ApiKeyBox = apiKeyBox;
			ApiEndpointBox = apiEndpointBox;
			ApiEnabledCheck = apiEnabledCheck;
			ApiBorder = apiBorder;
			SpeakOnRadio = speakOnRadio;
			SpeakOffRadio = speakOffRadio;
			SpeakAutoRadio = speakAutoRadio;
			SpeakDot = speakDot;
			VoiceLabel = voiceLabel;
			VoiceCombo = voiceCombo;
			VolumeSlider = volumeSlider;
			VolumeLabel = volumeLabel;
			SpeedSlider = speedSlider;
			SpeedLabel = speedLabel;
			NotifyCheck = notifyCheck;
			LogCheck = logCheck;
			DictionaryCheck = dictionaryCheck;
			DebugCheck = debugCheck;
			ExperimentalCheck = experimentalCheck;
			HistoryLabel = historyLabel;
			HistoryList = historyList;
			HistoryPanel = historyPanel;
			HistoryFilterCombo = historyFilterCombo;
			HistoryHintLabel = historyHintLabel;
			HistorySearchBox = historySearchBox;
			SortAscRadio = sortAscRadio;
			SortDescRadio = sortDescRadio;
			HistoryPinCheck = historyPinCheck;
			PinLabel = pinLabel;
			PinIcon = pinIcon;
			LogPanel = logPanel;
			LogFilterBox = logFilterBox;
			LogSearchBox = logSearchBox;
			LogLevelCombo = logLevelCombo;
			// This and every assignment below it may store null when the caller relied on the
			// default argument.
			LogBorder = logBorder;
			LogLabel = logLabel;
			LogHintLabel = logHintLabel;
			HotkeyOneCombo = hotkeyOneCombo;
			HotkeyTwoCombo = hotkeyTwoCombo;
			HotkeyThreeCombo = hotkeyThreeCombo;
			HotkeyFourCombo = hotkeyFourCombo;
			HotkeyFiveCombo = hotkeyFiveCombo;
			HotkeySixCombo = hotkeySixCombo;
			HotkeyLabel = hotkeyLabel;
			HotkeyButton = hotkeyButton;
		}
	}
}
