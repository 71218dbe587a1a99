/*
 * Gives the window's modules their callbacks: status text and pronoun-guide notices are queued
 * onto the UI thread with Dispatcher.BeginInvoke, getters hand out the current Gemini key, LAN
 * server and resolver, and starters queue ROI and menu translation on the overlay. Window events
 * close game popups, cancel hotkey recording and refresh the chrome and backdrop animation.
 * RunStartupChecksAsync runs in order: it stops the pipeline, applies pending AI settings, sends a
 * time-capped usage heartbeat and then stops the companion server.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using App.LiveSession;
using DictionaryCatalog;
using PronounGuides;
using PS5Translator.Windows.Modules.LiveSessionAndCapture;
using RemotePlay.Sessions;

namespace PS5Translator.Windows.Views
{
    /// <summary>
    /// The callbacks the modules use (status and log, the API key, LAN server and pronoun resolver
    /// getters, the ROI and menu-translate starters, the start-up checks) and some window event
    /// handlers.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// When the window loses focus, any open game popups are closed and hotkey recording in
        /// progress is cancelled.
        /// </summary>
        private void OnWindowDeactivated(object sender, EventArgs e)
        {
            CatalogPresenter?.CloseGamePopups();
            CancelHotkeyRecording(true);
        }

        private void OnPopupsCloseRequested(object sender, EventArgs e)
        {
            CatalogPresenter?.CloseGamePopups();
        }

        private void SetStatusAndLog(string msg)
        {
            // BeginInvoke queues the update and returns at once, so a background caller never
            // waits on the UI thread; the same text goes to both the status line and the log.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                Overlay?.PipelineAndLogs.SetStatus(msg, LiveSessionStatusTone.Neutral);
                Overlay?.PipelineAndLogs.AppendStatusMessage(msg);
            }));
        }

        private void NotifyPronounGuideLearned(string gid)
        {
            // The learned guide id is handled later on the UI thread, not on the calling thread.
            Dispatcher.BeginInvoke(new Action(() => OnPronounGuideLearnedInBackground(gid)));
        }

        private string GetGeminiApiKey()
        {
            // Returns null when ApiKeys is null.
            return ApiKeys?.CachedPrimaryGeminiKey;
        }

        private ClientHub GetActiveLanServer()
        {
            // Null when TvCompanion is null; otherwise the server manager's current active server.
            return TvCompanion?.ServerManager.ActiveServer;
        }

        private PronounResolver GetLocalizer()
        {
            return PronounResolver;
        }

        /// <summary>
        /// Same effect as SetStatusAndLog: a neutral status plus a log line, queued on the
        /// dispatcher.
        /// </summary>
        private void ShowStatusMessage(string msg)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                Overlay?.PipelineAndLogs.SetStatus(msg, LiveSessionStatusTone.Neutral);
                Overlay?.PipelineAndLogs.AppendStatusMessage(msg);
            }));
        }

        private void OnDarkTitleBarRequested(object sender, EventArgs e)
        {
            EnableWindowsDarkTitleBar();
        }

        private void OnWindowStateChanged(object sender, EventArgs e)
        {
            // A change such as maximise or restore updates the chrome, and the backdrop animation
            // state is then re-evaluated.
            UpdateWindowChromeState();
            UpdateThemeBackdropAnimationState();
        }

        private void OnThemeDependencyChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            UpdateThemeBackdropAnimationState();
        }

        private void StartSubtitleRoiSelection()
        {
            Dispatcher.BeginInvoke(new Action(() => Overlay?.RoiAndMenu.SelectSubtitleRoi()));
        }

        private void StartQuickRoiTranslate()
        {
            // BeginInvoke only starts the async OCR run; this method returns before it finishes.
            Dispatcher.BeginInvoke(new Action(() => Overlay?.RoiAndMenu.RunOcrTranslationAsync()));
        }

        private void StartFullScreenMenuTranslate()
        {
            Dispatcher.BeginInvoke(new Action(() => Overlay?.RoiAndMenu.RunFullScreenMenuTranslateAsync()));
        }

        /// <summary>
        /// Runs the same full-screen translation as StartFullScreenMenuTranslate.
        /// </summary>
        private void StartFullScreenMenuTranslateAgain()
        {
            Dispatcher.BeginInvoke(new Action(() => Overlay?.RoiAndMenu.RunFullScreenMenuTranslateAsync()));
        }

        private void ForwardStateToGamePlayer(GamepadState state)
        {
            // Forwards only while a non-headless frame source is active and the player view is
            // visible; a null Overlay skips it.
            if (Overlay?.PipelineAndLogs.ActiveFrameSource is RemotePlaySession { IsHeadlessTvCompanion: false } frameSource && Overlay.RoiAndMenu.IsGamePlayerVisible)
            {
                frameSource.PublishState(in state, false);
            }
        }

        private async Task RunStartupChecksAsync()
        {
            if (Overlay != null)
            {
                try
                {
                    // Failures are swallowed so the later steps still run; after this await the
                    // method may continue off the UI thread.
                    await Overlay.PipelineAndLogs.StopAsync().ConfigureAwait(false);
                }
                catch
                {
                }
            }

            if (ApiKeys?.IsAiSettingsDirty == true)
            {
                try
                {
                    await ApiKeys.ApplyAllSettingsAsync().ConfigureAwait(false);
                }
                catch
                {
                }
            }

            // Sends the heartbeat unless shutting down for self-update while no sync is due; a null
            // Updates counts as not updating.
            if (Updates?.IsShuttingDownForSelfUpdate != true
                || LicenseUnlockClient.IsSyncDue())
            {
                try
                {
                    // WhenAny caps the wait at 1100 ms: if the heartbeat is slower, the method
                    // goes on without it, and a faulted heartbeat is not rethrown here.
                    await Task.WhenAny(
                        SendUsageHeartbeatSafeAsync(false),
                        Task.Delay(1100)
                    ).ConfigureAwait(false);
                }
                catch
                {
                }
            }

            if (TvCompanion != null)
            {
                // This last step has no try block, so an exception from stopping the server
                // reaches the caller.
                await TvCompanion.ServerManager.StopServerAsync().ConfigureAwait(false);
            }
        }
    }
}
