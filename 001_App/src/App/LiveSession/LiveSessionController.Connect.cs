/*
 * Toggles a live capture session on or off and tears it down afterwards. ConnectCaptureAsync tries
 * operationGate without waiting. If a capture is running, it stops it through WaitForSetupAsync or
 * FinishAsync. Otherwise it checks that a session may start, prepares overlays, the LAN server and
 * the game player for the selected mode, and hands off to TryRestoreAsync or
 * TryCaptureWindowAsync. ReportStatusAndFinishAsync waits on the same gate, so it never overlaps a
 * connect or stop.
 */
using App.Composition;
using System.Linq;
using App.Media;
using DictionaryCatalog;
using PronounGuides;
using PS5Translator.Windows.Modules.LiveSessionAndCapture;
using PS5Translator.Windows.Views;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace App.LiveSession;

public sealed partial class LiveSessionController
{
    /// <summary>
    /// Shows the message and finishes the session once no capture is running. The fatal-disconnect
    /// report is ReportErrorAsync (LiveSessionController.SourceLifecycle.cs).
    /// </summary>
    internal async Task ReportStatusAndFinishAsync(string? message)
    {
        // This waits instead of using Wait(0), so a report queues behind a connect or stop in
        // progress rather than being dropped.
        await operationGate.WaitAsync();
        try
        {
            // While a capture or frame source is live, the message is discarded and the session
            // stays open.
            if (HasActiveCapture() || activeFrameSource != null)
            {
                return;
            }

            if (!string.IsNullOrWhiteSpace(message))
            {
                SetStatus(message!, LiveSessionStatusTone.Info);
            }

            await FinishAsync(message);
        }
        finally
        {
            operationGate.Release();
        }
    }

    /// <summary>
    /// The mode is the play-mode index; it goes into SessionStatusEvent and decides the third
    /// SessionModeChanged flag.
    /// </summary>
    private async Task WaitForSetupAsync(int mode)
    {
        SetStatus(EmbeddedResourceStore.Lookup(2374, 71210, 34, -160156127), LiveSessionStatusTone.Info);
        services.OnSessionStopping();
        services.SubtitleSpeaker.ResetSynthesis();
        roiAndMenu.HideAllOverlays(null);

        // The field is cleared before disposal, so other code sees no pipeline while the old one
        // shuts down.
        var oldPipeline = pipeline;
        pipeline = null;

        if (oldPipeline is not null)
        {
            try
            {
                // Disposal is bounded to 1500 ms; past that, teardown continues while disposal
                // runs on. A throw from starting the disposal is ignored, so the reset steps below
                // still run.
                await Task.WhenAny(oldPipeline.DisposeAsync().AsTask(), Task.Delay(1500));
            }
            catch
            {
            }
        }

        ResetPlaceholders();
        ClearOverlayHold(true);
        ApplyAwakeLevel();
        if (LicenseUnlockClient.CanRefreshLease())
        {
            services.RefreshEntitlements();
        }

        bus.Publish(new SessionStatusEvent(false, mode, ResolveGameId()));

        var eventBus = bus;
        bool B = !PronounLabelResolver.IsGenericGame(ResolveGameId());
        // Modes 1, 3 and 4 set this flag; for example, mode 2 gives false.
        bool Aa = mode == 1 || mode == 3 || mode == 4;
        eventBus.Publish(new SessionModeChanged(false, B, Aa));

        desktopOverlay.UpdateIndicators(false);
        services.RefreshUi();

        ScheduleRefreshIfNeeded();
        SetStatus(EmbeddedResourceStore.Lookup(2375, 71244, 84, -647644521), LiveSessionStatusTone.Neutral);

        SubtitleOverlayWindow? subtitle = desktopOverlay.ActiveSubtitleOverlay;
        if (subtitle is not null)
        {
            subtitle.ClearSubtitle();
        }
    }

    private async Task<(bool ShouldStop, string? ErrorMessage)> ConnectCaptureAsync()
    {
        // If another operation holds the gate, this returns at once with HasActiveCapture as
        // ShouldStop and changes nothing.
        if (!operationGate.Wait(0))
        {
            return (HasActiveCapture(), null);
        }

        // The button stays disabled for the whole operation and is re-enabled in the finally
        // block.
        if ((object?)controls.StartStopButton != null)
        {
            controls.StartStopButton!.IsEnabled = false;
        }
        roiAndMenu.SetPipelineBusy(true);

        try
        {
            try
            {
                int selectedMode = controls.PlayModeCombo?.SelectedIndex ?? 0;
                if (HasActiveCapture())
                {
                    // A non-negative keepAwakeSetting overrides the combo for stopping; for
                    // example, -1 with combo index 3 stops with mode 3.
                    int stopMode = ((keepAwakeSetting >= 0) ? keepAwakeSetting : selectedMode);
                    if (IsGamePlayerVisibleFor(stopMode))
                    {
                        await WaitForSetupAsync(stopMode);
                    }
                    else
                    {
                        await FinishAsync(null);
                    }
                    return (false, null);
                }

                if (!services.CanStartSession())
                {
                    return (false, EmbeddedResourceStore.Lookup(2376, 71328, 88, -1721882883));
                }

                bool? isChecked = controls.HideDesktopOverlayCheck?.IsChecked;
                // The second argument is true only when the check box exists and is explicitly
                // unchecked.
                if (SubtitleHelpers.ShouldSkipLine(selectedMode, (isChecked != null && !isChecked!.Value), services.IsOverlaySuppressed()))
                {
                    services.ShowDesktopOverlay();
                }

                var server = services.LanServerProvider();
                if (server != null && server.IsRunning)
                {
                    server.SetSubtitleActive(desktopOverlay.IsVoiceOnlyChecked, default(CancellationToken));
                }

                if (selectedMode == 4)
                {
                    // In mode 4, if any connected TV reports as outdated, the first one is
                    // described and shown, and the start is aborted with that text as the error.
                    var readOnlyList = services.LanServerProvider()?.GetConnectedTvDevices().Where(device => device.IsOutdated).ToList();
                    if (readOnlyList != null && readOnlyList.Count > 0)
                    {
                        var target = readOnlyList[0];
                        string saveResult = VersionHelper.DescribeDevice(target);
                        SetStatus(saveResult, LiveSessionStatusTone.Warning);
                        services.ShowOutdatedTv(target);
                        return (false, saveResult);
                    }
                }

                if (selectedMode == 4)
                {
                    // If there is no provider or no server, the port falls back to
                    // SeedBundleBuilder.DefaultPort.
                    int port = services.LanServerProvider()?.Port ?? SeedBundleBuilder.DefaultPort;
                    bus.Publish(new LanInfoEvent(ResolveGameId(), port));
                }

                // For a target mode that does not match the selected device, the game player opens
                // fullscreen for mode 1 and windowed otherwise, then shows a connecting state.
                if (SubtitleHelpers.IsTargetMode(selectedMode) && !MatchesSelectedDevice(selectedMode))
                {
                    if (!roiAndMenu.IsGamePlayerVisible)
                    {
                        roiAndMenu.ShowGamePlayer((selectedMode == 1) ? GamePlayerMode.Fullscreen : GamePlayerMode.Windowed, false);
                    }
                    roiAndMenu.ShowConnectingState2();
                }

                desktopOverlay.ApplySourceSelection();

                // In mode 2, any running state is stopped first and then restored instead of
                // capturing a window.
                if (selectedMode == 2)
                {
                    await StopAsync();
                    return await TryRestoreAsync(selectedMode);
                }

                return await TryCaptureWindowAsync(selectedMode);
            }
            catch (Exception ex)
            {
                // Any exception becomes a result through HandleFailureAsync, still inside the
                // outer try, so the finally block still runs.
                return await HandleFailureAsync(ex);
            }
        }
        finally
        {
            // This runs on every return path, so the button, the busy flag and the gate are
            // restored even after early returns.
            if ((object?)controls.StartStopButton != null)
            {
                controls.StartStopButton!.IsEnabled = true;
            }
            roiAndMenu.SetPipelineBusy(false);
            operationGate.Release();
        }
    }
}
