namespace PS5Translator.Windows.Views
{
    /// <summary>
    /// The window's own refresh steps that the modules take as callbacks (OverlayController and
    /// the studio take them at construction). Each hands the work to the module that owns the
    /// controls; a module that is not built yet is skipped.
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>
        /// After a navigation or mode change: the speech, remote play and LAN parts re-show
        /// the controls that fit the current selection.
        /// </summary>
        internal void UpdateContextualVisibility()
        {
            // The overlay re-runs the speech page's refresh (UpdateTtsContextualVisibility).
            Catalog?.RefreshTtsVisibility();
            Profile?.UpdateRemotePlayVisibility();
            UpdateLanPinWatermark();
        }

        /// <summary>The speech page shows the rate and pitch rows that the chosen engine has.</summary>
        internal void UpdateTtsContextualVisibility() => Translator?.Pipeline.RefreshEngineVisibility();

        /// <summary>The LAN PIN box's placeholder shows while the box is empty.</summary>
        internal void UpdateLanPinWatermark() => DownloadQueue?.ServerManager.UpdateHelpTextVisibility();
    }
}
