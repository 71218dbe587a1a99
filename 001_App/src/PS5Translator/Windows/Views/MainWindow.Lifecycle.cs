/*
 * Runs the main window's startup and shutdown sequences, and provides thin async wrappers that
 * forward update, licensing, paste and heartbeat work to optional controllers, doing nothing when
 * those are null. On load, it refreshes status displays, starts a capture session, applies the
 * entitlement lease, and loads presets, credentials, dictionaries and API keys. It then wires
 * hotkey and gamepad events, starts or refreshes the LAN companion server, and fires background
 * tasks without awaiting them. On closing, it stops services, closes other windows and disposes
 * resources, waits a bounded time for a startup check, then applies or discards a staged update
 * and ends the process with Environment.Exit.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace PS5Translator.Windows.Views
{
    public partial class MainWindow
    {
        /// <summary>
        /// The close is always cancelled because an async void handler cannot hold the window open
        /// while it awaits, so the process ends through Environment.Exit instead.
        /// isAutoUpdateModalOpen guards against re-entry: a second close request made during
        /// shutdown is cancelled and ignored.
        /// </summary>
        private async void OnClosing(object sender, CancelEventArgs e)
        {
            if (isAutoUpdateModalOpen)
            {
                e.Cancel = true;
                return;
            }

            isAutoUpdateModalOpen = true;
            e.Cancel = true;
            // True when the checkbox is checked, indeterminate or absent, and false only when it
            // is explicitly unchecked; it is read before any window is hidden or closed.
            bool clearDataOnExit = AutoCheckUpdatesCheck?.IsChecked != false;
            Updates?.StopMonitoring();
            Updates?.StopMonitoring();
            ScreenText?.Controller.Stop();
            Overlay?.StopAllSessions();
            try
            {
                if (Application.Current != null)
                {
                    // ToArray snapshots the window list because closing windows changes
                    // Application.Current.Windows during enumeration. Hide and Close have separate
                    // try blocks, so a failing Hide still lets Close run.
                    foreach (Window window in Application.Current.Windows.OfType<Window>().ToArray())
                    {
                        if (window != this)
                        {
                            try
                            {
                                window.Hide();
                            }
                            catch
                            {
                            }

                            try
                            {
                                window.Close();
                            }
                            catch
                            {
                            }
                        }
                    }
                }
            }
            catch
            {
            }

            Overlay?.DesktopOverlay.SaveSettings();
            try
            {
                Hide();
            }
            catch
            {
            }

            try
            {
                HotkeyService.Dispose();
            }
            catch
            {
            }

            try
            {
                gamepad.Dispose();
            }
            catch
            {
            }

            try
            {
                // WhenAny finishes with whichever task completes first, so exit waits at most 2200
                // ms for the check. The check is not cancelled, and any exception it throws is not
                // observed here; Environment.Exit ends it.
                await Task.WhenAny(Task.Run(new Func<Task>(RunStartupChecksAsync)), Task.Delay(2200));
            }
            catch
            {
            }

            // Each disposal has its own empty catch, so one failing service does not skip the
            // disposals after it.
            try
            {
                Overlay?.PipelineAndLogs.ReleaseResources();
            }
            catch
            {
            }

            try
            {
                SubtitleSpeaker.Dispose();
            }
            catch
            {
            }

            try
            {
                VoiceModels?.Dispose();
            }
            catch
            {
            }

            try
            {
                LocalDictionary.Dispose();
            }
            catch
            {
            }

            try
            {
                TranslationMemory.Dispose();
            }
            catch
            {
            }

            try
            {
                OcrEngine.Dispose();
            }
            catch
            {
            }

            try
            {
                ApiClient.Dispose();
            }
            catch
            {
            }

            try
            {
                DownloadClient.Dispose();
            }
            catch
            {
            }

            // With a self-update shutdown, a deferred staged update is applied before exiting.
            // Otherwise, a staged update is discarded only when clearDataOnExit is true. Both
            // paths exit with code 0.
            if (Updates?.IsShuttingDownForSelfUpdate ?? false)
            {
                if (Updates.DeferredStagedRestartUpdate != null)
                {
                    try
                    {
                        global::App.Composition.AppUpdater.ApplyStagedUpdate(Updates.DeferredStagedRestartUpdate, true);
                    }
                    catch
                    {
                    }
                }

                Environment.Exit(0);
            }
            else
            {
                if (clearDataOnExit)
                {
                    try
                    {
                        global::App.Composition.AppUpdater.DiscardStagedUpdate();
                    }
                    catch
                    {
                    }
                }

                Environment.Exit(0);
            }
        }

        /// <summary>
        /// The awaited steps run one after another, so later reads see earlier results. The
        /// entitlement status read below is taken after the lease bytes are applied, and hotkeys
        /// start only once dictionaries and API keys have loaded.
        /// </summary>
        private async void MainWindow_Loaded(object? sender, RoutedEventArgs? e)
        {
            // The progress text is a looked-up resource prefix followed by the OCR engine's
            // display label.
            ProgressText.Text = global::App.Composition.EmbeddedResourceStore.Lookup(207, 6557, 5, -1640691927) + global::App.Media.SubtitleHelpers.GetDisplayLabel(OcrEngine.Name);
            RefreshNativeBridgeStatus();
            Overlay?.PipelineAndLogs.RefreshWindowList(true, false);
            if (Overlay != null)
            {
                await Overlay.PipelineAndLogs.StartSessionAsync(false);
            }

            Overlay?.RoiAndMenu.RefreshDeviceInfo();
            Speech?.Panel.RefreshVoiceDataStatus();
            Speech?.Panel.RefreshQualityState();
            PopulateSpeakerVoiceCombo();
            global::App.EntitlementManager.Activate(ImageCache, null);
            await global::App.EntitlementManager.ApplyLeaseBytesAsync(global::PronounGuides.LicenseUnlockClient.DefaultEd25519PublicKey, default(CancellationToken));
            Updates?.StartMonitoring();
            // Receives true when Overlay is null or ApplyWatermarkState returns false.
            LoadOrInitializePresets(!(Overlay?.ApplyWatermarkState() ?? false));
            Speech?.Panel.RebuildVoiceList();
            await LoadOrAutoImportPs5CredentialsAsync();
            global::App.Composition.AppUpdater.DeleteLeftoverBackups();
            InitializeHelpAndAboutHeader();
            UpdateContextualVisibility();
            Overlay?.DesktopOverlay.ApplyPreviewLayout();
            Speech?.Panel.SaveOptions();
            ApiKeys?.ApplyToggleSettings();

            // When the runtime is still locked, the unlock flow is shown with silent false. If
            // that flow begins a self-update shutdown, loading stops here, so no hotkeys, gamepad
            // polling or LAN server are started.
            var entitlementState = global::App.EntitlementManager.GetEntitlementStatus(default(DateTimeOffset?));
            bool entitledRuntimeActive = entitlementState.IsUnlocked;
            if (!entitledRuntimeActive)
            {
                if (Updates != null) await Updates.UnlockLicenseAsync(false, silent: false);
                if (Updates?.IsShuttingDownForSelfUpdate ?? false)
                {
                    return;
                }
            }

            await RefreshDictionaryCatalogAndLoadAsync(Overlay?.PipelineAndLogs.SelectedDictionaryPath, ensurePeriodicCheck: true);
            if (ApiKeys != null) await ApiKeys.InitializeAsync();
            HotkeyService.OnSelectRoiPressed += StartSubtitleRoiSelection;
            HotkeyService.OnQuickRoiTranslatePressed += StartQuickRoiTranslate;
            HotkeyService.OnMenuTranslatePressed += StartFullScreenMenuTranslate;
            Overlay?.Hotkeys.RegisterHotkeys(this);
            gamepad.OnL3R3ComboPressed += StartFullScreenMenuTranslateAgain;
            gamepad.OnControllerStateChanged += ForwardStateToGamePlayer;
            gamepad.StartPolling(this);
            // The LAN server counts as enabled when TvCompanion is null.
            bool flag2 = TvCompanion?.SharedState.LanServerEnabled ?? true;
            // The server also starts when the desktop overlay is hidden, even if the shared state
            // had it disabled.
            if (flag2 || (Overlay?.DesktopOverlay.IsDesktopOverlayHidden() ?? false))
            {
                // Records the enabled flag first, so that the overlay-hidden case also leaves the
                // shared state marked as on.
                TvCompanion?.SharedState.SetLanServerEnabled(true);
                // For example, "8080" gives port 8080, while "0", "-5", "abc" or an empty box fall
                // back to SeedBundleBuilder.DefaultPort.
                int num2 = ((!int.TryParse(LanPortBox.Text, out var result) || result <= 0) ? global::App.SeedBundleBuilder.DefaultPort : result);
                // A blank or whitespace PIN gives null, and any other entry is trimmed, so " 1234
                // " becomes "1234".
                string pairing = (string.IsNullOrWhiteSpace(LanPinBox.Text) ? null : LanPinBox.Text.Trim());
                TvCompanion?.ServerManager.StartServer(num2, pairing);
                TvCompanion?.TvSession.StartDiscovery();
            }
            else
            {
                TvCompanion?.ServerManager.RefreshConnectionStatus();
            }

            TvCompanion?.DeviceController.UpdateLabels();
            TvCompanion?.DeviceController.RefreshOverlay();
            // When the runtime is already unlocked, the license is rechecked silently and without
            // awaiting, so startup continues without delay.
            if (entitledRuntimeActive)
            {
                Updates?.UnlockLicenseAsync(false, silent: true);
            }

            // None of the calls from here on are awaited. Each returns at its first incomplete
            // await and carries on in the background.
            SendUsageHeartbeatSafeAsync(true);
            // Uses the same rule as clearDataOnExit: the check is skipped only when the box is
            // explicitly unchecked.
            if (AutoCheckUpdatesCheck?.IsChecked != false)
            {
                CheckForUpdatesSilentlyOnStartupAsync();
            }

            Overlay?.RoiAndMenu.PollInputsAsync();
            CatalogPresenter?.SyncDeltaQuietlyAsync();
            Overlay?.PipelineAndLogs.StartWindowPollTimer();
            ProbeActivePs5StatusAsync(true, false);
            Updates?.StartMonitoring();
            TvCompanion?.ServerManager.RefreshConnectionStatus();
            Overlay?.PipelineAndLogs.StartRotationTimer();
            ScheduleFirstRunOnboardingCheck();
        }

        private async void OnPreviewPaste(object sender, DataObjectPastingEventArgs e)
        {
            if (ApiKeys != null)
            {
                await ApiKeys.OnPasteAsync(sender, e);
            }
        }

        /// <summary>
        /// Like the other async void wrappers here, any exception from the awaited call surfaces on
        /// the dispatcher instead of reaching the caller.
        /// </summary>
        private async void CheckUpdates_ClickAsync()
        {
            if (Updates != null)
            {
                await Updates.CheckForUpdatesAsync(false, false, true);
            }
        }

        private async void CheckForUpdatesSilentlyOnStartupAsync()
        {
            if (Updates != null)
            {
                await Updates.RunStartupUpdateCycleAsync();
            }
        }

        /// <summary>
        /// On the Updates path, Ok comes from the entitlement status read after the unlock flow
        /// finishes, and the message is always empty.
        /// </summary>
        private async Task<(bool, string)> UnlockAsync(string email, string key, uint flags = 0)
        {
            (bool Ok, string Message) result;
            // With no Updates, unlocking fails with a looked-up message instead of throwing.
            if (Updates == null)
            {
                result = (false, global::App.Composition.EmbeddedResourceStore.Lookup(206, 6518, 39, -864587021));
            }
            else
            {
                await Updates.UnlockLicenseAsync(true, false);
                result = (global::App.EntitlementManager.GetEntitlementStatus(null).IsUnlocked, string.Empty);
            }

            return result;
        }

        /// <summary>
        /// Passes the current entitlement status to Updates, which decides what to do with it.
        /// </summary>
        private async void LockRuntimeIfNeededAsync()
        {
            if (Updates != null)
            {
                await Updates.HandleEntitlementStatusAsync(global::App.EntitlementManager.GetEntitlementStatus(null));
            }
        }

        private async void OpenSettingsAfterUnlockAsync()
        {
            if (Studio != null)
            {
                await Studio.Controller.ApplyPresetAsync();
            }
        }

        /// <summary>
        /// Returns a Task rather than void, so callers can await it. It completes at once when
        /// Updates is null.
        /// </summary>
        internal async Task SendUsageHeartbeatSafeAsync(bool isStartupPing = false)
        {
            if (Updates != null)
            {
                await Updates.SubmitHeartbeatAsync();
            }
        }

        /// <summary>
        /// Opens the interactive unlock flow with the same arguments that UnlockAsync uses, but
        /// keeps no result.
        /// </summary>
        private async void ShowLicenseDialogAsync()
        {
            if (Updates != null)
            {
                await Updates.UnlockLicenseAsync(true, false);
            }
        }
    }
}
