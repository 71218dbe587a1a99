/*
 * Groups references to the WPF controls of the connection page into one object so they can be
 * passed around as a single argument. The constructor takes every control as a parameter and
 * stores it in a public readonly field of the same name. Once the object is built, the set of
 * references is fixed, but the controls themselves can still be changed. PageCoordinator passes
 * one instance to both PairingPanel and RemotePlayController, so both read and change the same
 * controls. No argument is checked, so a null that is passed in is stored and only shows up when
 * that field is first used.
 */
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
    /// Every field is public and readonly. It can be assigned only in the constructor below, but
    /// any holder of this object can still change the state of the control it points to.
    /// </summary>
    public readonly StackPanel RootPanel;
    public readonly Grid ConsoleGrid;
    public readonly Ellipse ConsoleStatusDot;
    public readonly TextBlock ConsoleStatusText;
    public readonly Grid ContentGrid;
    public readonly RadioButton SidebarConnectionRadio;
    public readonly ComboBox PlayModeCombo;
    public readonly ComboBox AccountComboBox;
    public readonly Button ProbePs5NowButton;
    public readonly TextBlock ConnectStatusText;
    /// <summary>
    /// Path here is the WPF shape type, brought in by the System.Windows.Shapes import. Adding a
    /// System.IO import to this file would make the name ambiguous and stop it compiling.
    /// </summary>
    public readonly Path ConnectIconPath;
    public readonly Ellipse ConnectStatusDot;
    public readonly TextBlock ConnectHintText;
    public readonly StackPanel ConnectPanel;
    public readonly StackPanel ManualPanel;
    public readonly Ellipse ManualStatusDot;
    public readonly TextBlock ManualStatusText;
    public readonly Button DiscoverPs5LanButton;
    /// <summary>
    /// The three other mode radios sit here, after the manual section, rather than beside
    /// SidebarConnectionRadio. The constructor parameters follow the same order.
    /// </summary>
    public readonly RadioButton ModeRadioSecondary;
    public readonly RadioButton ModeRadioTertiary;
    public readonly RadioButton ModeRadioQuaternary;
    public readonly ComboBox RegionComboBox;
    public readonly StackPanel RegionPanel;
    public readonly StackPanel HostPanel;
    public readonly TextBox Ps5IpBox;
    public readonly TextBlock HostAddressLabel;
    public readonly TextBox Ps5ConsolePinBox;
    public readonly TextBlock HostPortLabel;
    public readonly Button DiagnosePs5Button;
    public readonly Border HostErrorBorder;
    public readonly TextBlock HostErrorText;
    public readonly StackPanel PairingPanel;
    public readonly StackPanel Step3Progress;
    public readonly StackPanel OptionsPanel;
    /// <summary>
    /// QualityComboBox, ResolutionComboBox, FrameRateComboBox and CodecComboBox are four ComboBox
    /// fields in a row. Their constructor parameters share that type and order, so only position
    /// tells them apart at the call site.
    /// </summary>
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
    public readonly Button Ps5StreamApplyReconnectButton;
    /// <summary>
    /// Ps5PairIpMirrorBox is a second TextBox kept apart from Ps5IpBox. This class copies nothing
    /// between the two, so any mirroring of their text happens outside it.
    /// </summary>
    public readonly TextBox Ps5PairIpMirrorBox;
    public readonly TextBlock AudioNameLabel;
    public readonly Ellipse PairingStatusDot;
    public readonly TextBlock PairingStatusText;
    public readonly Button TogglePsnStepBodyButton;
    public readonly TextBlock PairingHintText;
    public readonly Button ToggleManualPsnIdButton;
    public readonly TextBlock PairingTitleText;
    public readonly Ellipse PairingDot;
    public readonly TextBlock PairingDetailText;
    public readonly StackPanel CredentialsPanel;
    public readonly TextBox PsnRedirectTextBox;
    public readonly TextBlock PsnRedirectHintText;
    public readonly Button ExchangeSonyOAuthButton;
    public readonly StackPanel ExportPanel;
    public readonly TextBox PsnNumericIdTextBox;
    public readonly TextBlock PsnNumericIdHintText;
    public readonly TextBox PsnAccountIdTextBox;
    public readonly TextBlock PsnAccountIdHintText;
    public readonly TextBox Ps5PairPinTextBox;
    public readonly TextBlock Ps5PairPinHintText;
    public readonly Button PairPs5PinButton;

    /// <summary>
    /// Takes all 68 controls as positional parameters with no defaults, so every call site must
    /// supply the full list. Neighbouring parameters often share a type: there are five Ellipse
    /// dots, runs of ComboBox and TextBlock values, and several StackPanel sections. A call that
    /// compiles can therefore still bind a control to the wrong field.
    /// </summary>
    public ConnectionPageControls(StackPanel rootPanel, Grid consoleGrid, Ellipse consoleStatusDot, TextBlock consoleStatusText, Grid contentGrid, RadioButton sidebarConnectionRadio, ComboBox playModeCombo, ComboBox accountComboBox, Button probePs5NowButton, TextBlock connectStatusText, Path connectIconPath, Ellipse connectStatusDot, TextBlock connectHintText, StackPanel connectPanel, StackPanel manualPanel, Ellipse manualStatusDot, TextBlock manualStatusText, Button discoverPs5LanButton, RadioButton modeRadioSecondary, RadioButton modeRadioTertiary, RadioButton modeRadioQuaternary, ComboBox regionComboBox, StackPanel regionPanel, StackPanel hostPanel, TextBox ps5IpBox, TextBlock hostAddressLabel, TextBox ps5ConsolePinBox, TextBlock hostPortLabel, Button diagnosePs5Button, Border hostErrorBorder, TextBlock hostErrorText, StackPanel pairingPanel, StackPanel step3Progress, StackPanel optionsPanel, ComboBox qualityComboBox, ComboBox resolutionComboBox, ComboBox frameRateComboBox, ComboBox codecComboBox, CheckBox hdrCheckBox, Slider bitrateSlider, TextBlock bitrateValueText, CheckBox audioCheckBox, CheckBox micCheckBox, ComboBox audioDeviceComboBox, TextBlock audioDeviceLabel, Button ps5StreamApplyReconnectButton, TextBox ps5PairIpMirrorBox, TextBlock audioNameLabel, Ellipse pairingStatusDot, TextBlock pairingStatusText, Button togglePsnStepBodyButton, TextBlock pairingHintText, Button toggleManualPsnIdButton, TextBlock pairingTitleText, Ellipse pairingDot, TextBlock pairingDetailText, StackPanel credentialsPanel, TextBox psnRedirectTextBox, TextBlock psnRedirectHintText, Button exchangeSonyOAuthButton, StackPanel exportPanel, TextBox psnNumericIdTextBox, TextBlock psnNumericIdHintText, TextBox psnAccountIdTextBox, TextBlock psnAccountIdHintText, TextBox ps5PairPinTextBox, TextBlock ps5PairPinHintText, Button pairPs5PinButton)
    {
        // Assignments follow the parameter list one to one, and each field receives the parameter
        // with its own name. Adding a control therefore means adding a field, a parameter and an
        // assignment together, in matching positions.
        RootPanel = rootPanel;
        ConsoleGrid = consoleGrid;
        ConsoleStatusDot = consoleStatusDot;
        ConsoleStatusText = consoleStatusText;
        ContentGrid = contentGrid;
        SidebarConnectionRadio = sidebarConnectionRadio;
        PlayModeCombo = playModeCombo;
        AccountComboBox = accountComboBox;
        ProbePs5NowButton = probePs5NowButton;
        ConnectStatusText = connectStatusText;
        ConnectIconPath = connectIconPath;
        ConnectStatusDot = connectStatusDot;
        ConnectHintText = connectHintText;
        ConnectPanel = connectPanel;
        ManualPanel = manualPanel;
        ManualStatusDot = manualStatusDot;
        ManualStatusText = manualStatusText;
        DiscoverPs5LanButton = discoverPs5LanButton;
        ModeRadioSecondary = modeRadioSecondary;
        ModeRadioTertiary = modeRadioTertiary;
        ModeRadioQuaternary = modeRadioQuaternary;
        RegionComboBox = regionComboBox;
        RegionPanel = regionPanel;
        HostPanel = hostPanel;
        // Ps5IpBox and Ps5ConsolePinBox are both TextBox, so the compiler does not catch an
        // exchange between them.
        Ps5IpBox = ps5IpBox;
        HostAddressLabel = hostAddressLabel;
        Ps5ConsolePinBox = ps5ConsolePinBox;
        HostPortLabel = hostPortLabel;
        DiagnosePs5Button = diagnosePs5Button;
        HostErrorBorder = hostErrorBorder;
        HostErrorText = hostErrorText;
        // PairingPanel here is a StackPanel field. It is separate from the PairingPanel class that
        // PageCoordinator builds from this object, even though the two share a name.
        PairingPanel = pairingPanel;
        Step3Progress = step3Progress;
        OptionsPanel = optionsPanel;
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
        Ps5StreamApplyReconnectButton = ps5StreamApplyReconnectButton;
        Ps5PairIpMirrorBox = ps5PairIpMirrorBox;
        AudioNameLabel = audioNameLabel;
        PairingStatusDot = pairingStatusDot;
        PairingStatusText = pairingStatusText;
        TogglePsnStepBodyButton = togglePsnStepBodyButton;
        PairingHintText = pairingHintText;
        ToggleManualPsnIdButton = toggleManualPsnIdButton;
        PairingTitleText = pairingTitleText;
        PairingDot = pairingDot;
        PairingDetailText = pairingDetailText;
        CredentialsPanel = credentialsPanel;
        PsnRedirectTextBox = psnRedirectTextBox;
        PsnRedirectHintText = psnRedirectHintText;
        ExchangeSonyOAuthButton = exchangeSonyOAuthButton;
        ExportPanel = exportPanel;
        // PsnNumericIdTextBox, PsnAccountIdTextBox and Ps5PairPinTextBox are three consecutive
        // TextBox parameters, so their order at the call site decides which box each field names.
        PsnNumericIdTextBox = psnNumericIdTextBox;
        PsnNumericIdHintText = psnNumericIdHintText;
        PsnAccountIdTextBox = psnAccountIdTextBox;
        PsnAccountIdHintText = psnAccountIdHintText;
        Ps5PairPinTextBox = ps5PairPinTextBox;
        Ps5PairPinHintText = ps5PairPinHintText;
        // After this assignment all 68 fields are set. The class has no other state and no
        // methods, so it only carries references for the objects that receive it.
        PairPs5PinButton = pairPs5PinButton;
    }
}
