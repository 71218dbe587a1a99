using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;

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
            Overlay?.RefreshTtsVisibility();
            CatalogPresenter?.UpdateRemotePlayVisibility();
            UpdateLanPinWatermark();
        }

        /// <summary>The speech page shows the rate and pitch rows that the chosen engine has.</summary>
        internal void UpdateTtsContextualVisibility() => Speech?.Panel.RefreshEngineVisibility();

        /// <summary>The LAN PIN box's placeholder shows while the box is empty.</summary>
        internal void UpdateLanPinWatermark() => TvCompanion?.ServerManager.UpdateHelpTextVisibility();

        /// <summary>
        /// The dictionary list is scanned again and the given dictionary (or the one already
        /// chosen) is loaded; with ensurePeriodicCheck the remote pack catalogue is checked too.
        /// </summary>
        internal async Task RefreshDictionaryCatalogAndLoadAsync(string path, bool ensurePeriodicCheck)
        {
            if (Overlay != null)
            {
                if (!string.IsNullOrEmpty(path))
                {
                    Overlay.PipelineAndLogs.SetDictionaryPath(path);
                }
                await Overlay.PipelineAndLogs.LoadDictionaryAsync();
            }
            if (ensurePeriodicCheck && CatalogPresenter != null)
            {
                await CatalogPresenter.LoadRemoteCatalogAsync(true);
            }
        }

        /// <summary>
        /// The API-key pool the translator and live audio share (the keys page fills it). The
        /// translator is built on first use from the pool, the dictionaries, the translation
        /// memory and the pronoun resolver; no LLM provider is registered here (none is built
        /// by any module yet), so it translates offline.
        /// </summary>
        internal global::App.RetryAwareKeyRotator KeyPool { get; } = new global::App.RetryAwareKeyRotator();

        private global::App.TranslationService translationService;

        internal global::App.TranslationService GetTranslationService()
            => translationService ??= new global::App.TranslationService(
                KeyPool,
                new global::App.ITranslationProvider[] { global::App.Providers.ChatCompletionProvider.CreateOpenAi(ApiClient), global::App.Providers.ChatCompletionProvider.CreateAzureOpenAi(ApiClient) },
                LocalDictionary,
                TranslationMemory,
                pronounResolver: PronounResolver);

        /// <summary>Checks one API key for the setup wizard through the API keys module.</summary>
        internal System.Threading.Tasks.Task<PS5Translator.Core.Translation.ApiKeyValidationResult> ValidateApiKeyAsync(string providerId, string key)
            => ApiKeys.ValidateKeyAsync(providerId, key);

        /// <summary>The gamepad service, for the live-session context (the field stays private).</summary>
        internal global::App.LiveSession.GameRegistry GetGamepad() => gamepad;

        /// <summary>Asks the window manager for the dark title bar (attribute 20, immersive dark mode).</summary>
        private void EnableWindowsDarkTitleBar()
        {
            int enabled = 1;
            DwmSetWindowAttribute(new WindowInteropHelper(this).Handle, 20, ref enabled, sizeof(int));
        }

        /// <summary>
        /// A maximized borderless window overhangs the screen by its resize border, so the root
        /// border is inset while maximized.
        /// </summary>
        private void UpdateWindowChromeState()
        {
            if (RootBorder != null)
            {
                RootBorder.Margin = WindowState == WindowState.Maximized ? new Thickness(7) : new Thickness(0);
            }
        }
    }
}
