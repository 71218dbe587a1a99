using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;

namespace App.LiveSession;

/// <summary>
/// Holds the controls of the console connection page.
/// </summary>
public sealed class ConnectionPageControls
{
    /// <summary>
    /// The fields are readonly, so each reference is fixed once the constructor runs. The controls
    /// behind them stay mutable and are shared with every part that receives this object.
    /// </summary>
    public readonly StackPanel RootPanel;
    public readonly Grid ConsoleGrid;
    public readonly Ellipse ConsoleStatusDot;
    public readonly TextBlock ConsoleStatusText;
    public readonly Grid ContentGrid;
    public readonly RadioButton ModeRadioPrimary;
    public readonly ComboBox ConsoleComboBox;
    public readonly ComboBox AccountComboBox;
    public readonly Button ConnectButton;
    public readonly TextBlock ConnectStatusText;
    public readonly Path ConnectIconPath;
    public readonly Ellipse ConnectStatusDot;
    public readonly TextBlock ConnectHintText;
    public readonly StackPanel ConnectPanel;
    public readonly StackPanel ManualPanel;
    public readonly Ellipse ManualStatusDot;
    public readonly TextBlock ManualStatusText;
    public readonly Button ManualConnectButton;
    /// <summary>
    /// The three other mode radios sit here, after the manual section, rather than beside
    /// ModeRadioPrimary. The constructor parameters follow the same order.
    /// </summary>
    public readonly RadioButton ModeRadioSecondary;
    public readonly RadioButton ModeRadioTertiary;
    public readonly RadioButton ModeRadioQuaternary;
    public readonly ComboBox RegionComboBox;
    public readonly StackPanel RegionPanel;
    public readonly StackPanel HostPanel;
    public readonly TextBox HostAddressBox;
    public readonly TextBlock HostAddressLabel;
    public readonly TextBox HostPortBox;
    public readonly TextBlock HostPortLabel;
    public readonly Button HostSaveButton;
    public readonly Border HostErrorBorder;
    public readonly TextBlock HostErrorText;
    public readonly StackPanel PairingPanel;
    public readonly StackPanel Step3Progress;
    public readonly StackPanel OptionsPanel;
    public readonly ComboBox QualityComboBox;
    public readonly ComboBox ResolutionComboBox;
    public readonly ComboBox FrameRateComboBox;
    public readonly ComboBox CodecComboBox;
    public readonly CheckBox HdrCheckBox;
    public readonly Slider BitrateSlider;
    public readonly TextBlock BitrateValueText;
    public readonly CheckBox AudioCheckBox;
    public readonly CheckBox MicCheckBox;
    public readonly ComboBox AudioDeviceComboBox;
    public readonly TextBlock AudioDeviceLabel;
    public readonly Button AudioRefreshButton;
    public readonly TextBox AudioNameBox;
    public readonly TextBlock AudioNameLabel;
    public readonly Ellipse PairingStatusDot;
    public readonly TextBlock PairingStatusText;
    public readonly Button PairingStartButton;
    public readonly TextBlock PairingHintText;
    public readonly Button PairingCancelButton;
    public readonly TextBlock PairingTitleText;
    public readonly Ellipse PairingDot;
    public readonly TextBlock PairingDetailText;
    public readonly StackPanel CredentialsPanel;
    public readonly TextBox PinBox;
    public readonly TextBlock PinLabel;
    public readonly Button PinSubmitButton;
    public readonly StackPanel ExportPanel;
    public readonly TextBox ExportPathBox;
    public readonly TextBlock ExportPathLabel;
    public readonly TextBox ImportPathBox;
    public readonly TextBlock ImportPathLabel;
    public readonly TextBox ImportFileBox;
    public readonly TextBlock ImportFileLabel;
    public readonly Button ImportButton;

    /// <summary>
    /// Every parameter is positional and many share a type. Arguments swapped between two
    /// TextBoxes, Ellipses or Buttons still compile and bind the wrong control, so call sites must
    /// keep exactly this order.
    /// </summary>
    public ConnectionPageControls(StackPanel rootPanel, Grid consoleGrid, Ellipse consoleStatusDot, TextBlock consoleStatusText, Grid contentGrid, RadioButton modeRadioPrimary, ComboBox consoleComboBox, ComboBox accountComboBox, Button connectButton, TextBlock connectStatusText, Path connectIconPath, Ellipse connectStatusDot, TextBlock connectHintText, StackPanel connectPanel, StackPanel manualPanel, Ellipse manualStatusDot, TextBlock manualStatusText, Button manualConnectButton, RadioButton modeRadioSecondary, RadioButton modeRadioTertiary, RadioButton modeRadioQuaternary, ComboBox regionComboBox, StackPanel regionPanel, StackPanel hostPanel, TextBox hostAddressBox, TextBlock hostAddressLabel, TextBox hostPortBox, TextBlock hostPortLabel, Button hostSaveButton, Border hostErrorBorder, TextBlock hostErrorText, StackPanel pairingPanel, StackPanel step3Progress, StackPanel optionsPanel, ComboBox qualityComboBox, ComboBox resolutionComboBox, ComboBox frameRateComboBox, ComboBox codecComboBox, CheckBox hdrCheckBox, Slider bitrateSlider, TextBlock bitrateValueText, CheckBox audioCheckBox, CheckBox micCheckBox, ComboBox audioDeviceComboBox, TextBlock audioDeviceLabel, Button audioRefreshButton, TextBox audioNameBox, TextBlock audioNameLabel, Ellipse pairingStatusDot, TextBlock pairingStatusText, Button pairingStartButton, TextBlock pairingHintText, Button pairingCancelButton, TextBlock pairingTitleText, Ellipse pairingDot, TextBlock pairingDetailText, StackPanel credentialsPanel, TextBox pinBox, TextBlock pinLabel, Button pinSubmitButton, StackPanel exportPanel, TextBox exportPathBox, TextBlock exportPathLabel, TextBox importPathBox, TextBlock importPathLabel, TextBox importFileBox, TextBlock importFileLabel, Button importButton)
    {
        // No argument is checked for null. A missing control is stored as it is and fails only
        // when a caller first touches it.
        RootPanel = rootPanel;
        ConsoleGrid = consoleGrid;
        ConsoleStatusDot = consoleStatusDot;
        ConsoleStatusText = consoleStatusText;
        ContentGrid = contentGrid;
        ModeRadioPrimary = modeRadioPrimary;
        ConsoleComboBox = consoleComboBox;
        AccountComboBox = accountComboBox;
        ConnectButton = connectButton;
        ConnectStatusText = connectStatusText;
        ConnectIconPath = connectIconPath;
        ConnectStatusDot = connectStatusDot;
        ConnectHintText = connectHintText;
        ConnectPanel = connectPanel;
        ManualPanel = manualPanel;
        ManualStatusDot = manualStatusDot;
        ManualStatusText = manualStatusText;
        ManualConnectButton = manualConnectButton;
        ModeRadioSecondary = modeRadioSecondary;
        ModeRadioTertiary = modeRadioTertiary;
        ModeRadioQuaternary = modeRadioQuaternary;
        RegionComboBox = regionComboBox;
        RegionPanel = regionPanel;
        HostPanel = hostPanel;
        // HostAddressBox and HostPortBox are both TextBox, so the compiler does not catch an
        // exchange between them.
        HostAddressBox = hostAddressBox;
        HostAddressLabel = hostAddressLabel;
        HostPortBox = hostPortBox;
        HostPortLabel = hostPortLabel;
        HostSaveButton = hostSaveButton;
        HostErrorBorder = hostErrorBorder;
        HostErrorText = hostErrorText;
        PairingPanel = pairingPanel;
        Step3Progress = step3Progress;
        OptionsPanel = optionsPanel;
        // The four option ComboBoxes are adjacent parameters of one type, so the call site must
        // pass quality, resolution, frame rate and codec in that order.
        QualityComboBox = qualityComboBox;
        ResolutionComboBox = resolutionComboBox;
        FrameRateComboBox = frameRateComboBox;
        CodecComboBox = codecComboBox;
        HdrCheckBox = hdrCheckBox;
        BitrateSlider = bitrateSlider;
        BitrateValueText = bitrateValueText;
        AudioCheckBox = audioCheckBox;
        MicCheckBox = micCheckBox;
        AudioDeviceComboBox = audioDeviceComboBox;
        AudioDeviceLabel = audioDeviceLabel;
        AudioRefreshButton = audioRefreshButton;
        AudioNameBox = audioNameBox;
        AudioNameLabel = audioNameLabel;
        // PairingStatusDot and PairingDot are distinct Ellipse parameters that the type system
        // cannot tell apart at the call site.
        PairingStatusDot = pairingStatusDot;
        PairingStatusText = pairingStatusText;
        PairingStartButton = pairingStartButton;
        PairingHintText = pairingHintText;
        PairingCancelButton = pairingCancelButton;
        PairingTitleText = pairingTitleText;
        PairingDot = pairingDot;
        PairingDetailText = pairingDetailText;
        CredentialsPanel = credentialsPanel;
        PinBox = pinBox;
        PinLabel = pinLabel;
        PinSubmitButton = pinSubmitButton;
        ExportPanel = exportPanel;
        // ExportPathBox, ImportPathBox and ImportFileBox are three consecutive TextBox parameters,
        // so their order at the call site decides which box each field names.
        ExportPathBox = exportPathBox;
        ExportPathLabel = exportPathLabel;
        ImportPathBox = importPathBox;
        ImportPathLabel = importPathLabel;
        ImportFileBox = importFileBox;
        ImportFileLabel = importFileLabel;
        ImportButton = importButton;
    }
}
