/*
 * Manages the frame-source side of a live session. It builds a capture source for the chosen play
 * mode, disposes sources within a time limit, winds the session down after a fatal Remote Play
 * disconnect, and applies or imports dictionaries. LoadSourceAsync only constructs a source; it
 * does not start it. StopCaptureAsync clears activeFrameSource before awaiting disposal.
 * ReportErrorAsync drops the pipeline, then resets the UI and publishes session events on the bus
 * only if the failed session is still the active source. The dictionary methods read selections
 * from controls and hand the work to services, ApplyCatalogEntryAsync and ImportFilesAsync.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls.Primitives;
using System.Windows.Shapes;
using Microsoft.Win32;
using App.Composition;
using App.Media;
using DictionaryCatalog;
using PronounGuides;
using PS5Translator.Core.Abstractions;
using RemotePlay.Sessions;

namespace App.LiveSession
{
    public sealed partial class LiveSessionController
    {
        /// <summary>
        /// Mode 1 builds a capture card source and modes 3 and 4 build a Remote Play source. Any
        /// other value, 0 and 2 included, falls through to window capture.
        /// </summary>
        private async Task<IFrameSource> LoadSourceAsync(int mode, CancellationToken cancellationToken)
        {
            IFrameSource result;
            if (mode == 1)
            {
                // This is null when the combo is absent or its selected item is not a
                // CaptureCardDeviceInfo, and then the first enumerated device is used instead.
                PS5Translator.Windows.Services.CaptureCardDeviceInfo captureCardDeviceInfo = ((this.controls.EngineCombo != null) ? (((Selector)this.controls.EngineCombo).SelectedItem as PS5Translator.Windows.Services.CaptureCardDeviceInfo) : null);
                if (captureCardDeviceInfo == null)
                {
                    IReadOnlyList<PS5Translator.Windows.Services.CaptureCardDeviceInfo> readOnlyList = await CaptureCardSource.EnumerateDevicesAsync();
                    if (readOnlyList.Count == 0)
                    {
                        // With nothing selected and no devices found, loading fails with this
                        // exception instead of returning null.
                        throw new InvalidOperationException(EmbeddedResourceStore.Lookup(2343, 69795, 52, -335411385));
                    }
                    captureCardDeviceInfo = readOnlyList[0];
                }
                result = new CaptureCardSource(captureCardDeviceInfo.DeviceId, captureCardDeviceInfo.Name, this.desktopOverlay.CaptureCardProfile);
            }
            else if (mode == 3 || mode == 4)
            {
                bool flag = true;
                // The first argument is true only for mode 4, and the second is always true on
                // this path.
                result = await this.services.CreateRemotePlayFrameSourceAsync(mode == 4, flag, cancellationToken);
            }
            else
            {
                // With no window selected, the source gets a zero handle, a default PixelRect,
                // monitor index 0 and an empty process name.
                PS5Translator.Windows.Services.CapturableWindowInfo capturableWindowInfo = ((this.controls.WindowListCombo != null) ? (((Selector)this.controls.WindowListCombo).SelectedItem as PS5Translator.Windows.Services.CapturableWindowInfo) : null);
                PS5Translator.Windows.Services.CapturableWindowInfo capturableWindowInfo2 = capturableWindowInfo;
                nint intPtr = ((capturableWindowInfo2 != null) ? capturableWindowInfo2.Handle : nint.Zero);
                PS5Translator.Core.Abstractions.PixelRect pixelRect = capturableWindowInfo?.MonitorBounds ?? default(PS5Translator.Core.Abstractions.PixelRect);
                int num = capturableWindowInfo?.MonitorIndex ?? 0;
                string? text = capturableWindowInfo?.ProcessName;
                if (text == null)
                {
                    text = string.Empty;
                }
                // Stored on the controller, so it keeps the value from the latest window-mode
                // load; other modes leave it unchanged.
                this.captureProcessName = text;
                WindowCaptureSource k = new WindowCaptureSource(intPtr, pixelRect, num, this.captureProcessName);
                // When the source switches its capture target automatically, the change is
                // forwarded to DispatchCaptureWindow.
                k.OnTargetAutoSwitched += this.DispatchCaptureWindow;
                result = k;
            }
            return result;
        }

        /// <summary>
        /// Waits for DisposeAsync or the timeout, whichever finishes first. If the timeout wins,
        /// disposal keeps running unobserved, and any exception raised while starting the wait,
        /// such as a failed cast, is swallowed.
        /// </summary>
        private static async Task DisposeSessionAsync(IFrameSource source)
        {
            // A RemotePlaySession gets 4000 ms to dispose, every other source 1500 ms.
            int timeoutMs = source is RemotePlaySession ? 4000 : 1500;
            try
            {
                // Task.WhenAny completes with whichever task ends first and does not rethrow a
                // fault from the dispose task.
                await Task.WhenAny(((IAsyncDisposable)source).DisposeAsync().AsTask(), Task.Delay(timeoutMs));
            }
            catch
            {
            }
        }

        private async Task StopCaptureAsync()
        {
            // Takes a snapshot so the field can be cleared before the awaited disposal, and a
            // second call then finds null and returns at once.
            IFrameSource source = this.activeFrameSource;
            if (source != null)
            {
                this.roiAndMenu.ShutdownSession();
                // Cleared before ApplyAwakeLevel and disposal, so both already see that no source
                // is active.
                this.activeFrameSource = null;
                this.ApplyAwakeLevel();
                await DisposeSessionAsync(source);
            }
        }

        internal async Task ApplySelectedDictionaryAsync()
        {
            // Skipped entirely while a start is in progress, so services are not told a dictionary
            // is being selected.
            if (this.isStarting)
            {
                return;
            }
            PS5Translator.Core.Dictionary.DictionaryCatalogEntry entry = ((this.controls.HistoryFilterCombo != null) ? (((Selector)this.controls.HistoryFilterCombo).SelectedItem as PS5Translator.Core.Dictionary.DictionaryCatalogEntry) : null);
            // Runs even when nothing is selected. OnDictionaryApplied below is skipped only for an
            // Unknown kind or when CanApplyDictionary returns false.
            this.services.OnDictionarySelecting(this.ResolveGameId());
            if (entry != null)
            {
                if (entry.Kind == PS5Translator.Core.Dictionary.DictionaryFileKind.Unknown)
                {
                    return;
                }
                if (!this.services.CanApplyDictionary())
                {
                    return;
                }
                // The second argument is always true here, and OnDictionaryApplied runs only after
                // this await completes.
                await this.ApplyCatalogEntryAsync(entry, true);
            }
            this.services.OnDictionaryApplied();
        }

        private async Task ReportErrorAsync(string message)
        {
            RemotePlaySession fatalConnection = this.activeFrameSource as RemotePlaySession;
            // Only a RemotePlaySession reporting a fatal disconnect triggers the wind-down; any other
            // error leaves the session running.
            if (fatalConnection == null || !fatalConnection.IsFatalDisconnected)
            {
                return;
            }
            this.services.OnSessionStopping();
            this.services.SubtitleSpeaker.ResetSynthesis();
            this.roiAndMenu.HandleFatalDisconnect(message);
            // The field is cleared before the await, so a report arriving during the wait finds no
            // pipeline to dispose a second time.
            var activePipeline = this.pipeline;
            this.pipeline = null;
            if (activePipeline != null)
            {
                try
                {
                    // Pipeline disposal gets at most 1500 ms, and a failure is not rethrown.
                    await Task.WhenAny(activePipeline.DisposeAsync().AsTask(), Task.Delay(1500));
                }
                catch
                {
                }
            }
            // If another call replaced or cleared the source during the wait, the UI reset and
            // status events below are skipped.
            if (this.activeFrameSource != fatalConnection)
            {
                return;
            }
            this.desktopOverlay.UpdateIndicators(false);
            this.services.RefreshDeviceInfo();
            this.ApplyAwakeLevel();
            if (LicenseUnlockClient.CanRefreshLease())
            {
                this.services.RefreshEntitlements();
            }
            this.desktopOverlay.ActiveSubtitleOverlay?.ClearSubtitle();
            this.SetPlaceholderVisual(false);
            this.ClearOverlayHold(true);
            Ellipse indicator = this.controls.StatusDot;
            if (indicator != null)
            {
                // Recolours the status dot from a resource key, so it follows theme changes.
                indicator.SetResourceReference(Shape.FillProperty, EmbeddedResourceStore.Lookup(215, 7002, 12, -1645574057));
            }
            if (this.controls.StatusText != null)
            {
                this.controls.StatusText.Text = EmbeddedResourceStore.Lookup(2349, 69954, 21, -1567192871);
            }
            bool showPronouns = !PronounLabelResolver.IsGenericGame(this.ResolveGameId());
            int selectedMode = ((this.controls.PlayModeCombo != null) ? ((Selector)this.controls.PlayModeCombo).SelectedIndex : 0);
            // The third argument is true for selected indexes 1, 3 and 4 (capture card and Remote
            // Play modes). It is false for window capture, and for index 0 when the combo is
            // missing.
            this.bus.Publish(new SessionModeChanged(false, showPronouns, selectedMode is 1 or 3 or 4));
            this.ScheduleRefreshIfNeeded();
            // Reads the play-mode index again instead of reusing selectedMode, and reports the
            // session as stopped.
            this.bus.Publish(new SessionStatusEvent(false, (this.controls.PlayModeCombo != null) ? ((Selector)this.controls.PlayModeCombo).SelectedIndex : 0, this.ResolveGameId()));
            this.services.RefreshUi();
            if (!string.IsNullOrWhiteSpace(message))
            {
                // The warning is shown only when the message is not blank; otherwise the status
                // text set above stays.
                this.SetStatus(message, PS5Translator.Windows.Modules.LiveSessionAndCapture.LiveSessionStatusTone.Warning);
            }
        }

        /// <summary>
        /// The dialog allows several files; if it is cancelled or closed, the method returns
        /// without changes.
        /// </summary>
        internal async Task BrowseDictionaryFilesAsync()
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Filter = EmbeddedResourceStore.Lookup(2353, 70027, 402, -1644705591);
            dialog.Multiselect = true;
            if (!dialog.ShowDialog().GetValueOrDefault())
            {
                return;
            }
            List<string> paths = new List<string>();
            int skipped = 0;
            foreach (string file in dialog.FileNames)
            {
                // Matched case-insensitively; any other file is handed to ImportOtherFile and
                // counted as skipped.
                if (file.EndsWith(EmbeddedResourceStore.Lookup(2352, 70013, 14, -412557785), StringComparison.OrdinalIgnoreCase))
                {
                    // Full paths are collected so ImportFilesAsync can handle all matching files
                    // in one call.
                    paths.Add(System.IO.Path.GetFullPath(file));
                }
                else
                {
                    this.services.ImportOtherFile(file);
                    skipped++;
                }
            }
            if (paths.Count == 0)
            {
                // When no file matches, a hint with the skipped count is shown only if something
                // was skipped. For example, picking two non-matching files shows a count of 2 and
                // imports nothing here.
                if (skipped > 0 && this.controls.HistoryHintLabel != null)
                {
                    this.controls.HistoryHintLabel.Text = EmbeddedResourceStore.Lookup(2350, 69975, 11, -268525849) + skipped + EmbeddedResourceStore.Lookup(2351, 69986, 27, -1198879005);
                }
                return;
            }
            await this.ImportFilesAsync(paths);
        }
    }
}
