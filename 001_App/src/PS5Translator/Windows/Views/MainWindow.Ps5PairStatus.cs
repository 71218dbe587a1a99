using System.Threading.Tasks;

namespace PS5Translator.Windows.Views;

/// <summary>
/// What the PIN-pair handler (PairPs5Pin_Click) keeps on the window: the last pair result and the
/// wizard header refresh that shows it. The pairing itself is the pairing module's.
/// </summary>
public partial class MainWindow
{
    /// <summary>The last PIN-pair result ("Đang pair...", "Pair OK" or the failure line).</summary>
    private string Ps5LastPairStatusText { get; set; } = string.Empty;

    /// <summary>
    /// The pairing module redraws the PS5 header (pairing summary, buttons); the last pair result
    /// goes to the status line.
    /// </summary>
    private Task RefreshPs5WizardHeaderAsync()
    {
        ConnectionPage?.PairingPanel.RefreshAll();
        Overlay?.PipelineAndLogs.SetStatus(Ps5LastPairStatusText);
        return Task.CompletedTask;
    }
}
