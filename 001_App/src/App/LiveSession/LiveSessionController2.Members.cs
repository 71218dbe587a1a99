using System;
using System.Threading;
using System.Threading.Tasks;
using App.Composition;
using App.Media;
using PS5Translator.Core.Abstractions;
using PS5Translator.Core.LanServer;
using PS5Translator.Windows.Modules.LiveSessionAndCapture;
using PS5Translator.Windows.Views;

namespace App.LiveSession;

/// <summary>
/// The members of LiveSessionController2 that its other file calls but does not define: the menu
/// (fullscreen) translation, the ROI selection on the player's picture, the screen-region capture
/// of the quick translate and the session-state refresh.
/// </summary>
public sealed partial class LiveSessionController2
{
    /// <summary>
    /// The menu-translate button of the main window and of the player, and the menu-translate
    /// hotkey. A press while an analysis runs, or while its overlay is shown, cancels it;
    /// otherwise one continuous menu translation starts (the overlay then follows the menu until
    /// it closes).
    /// </summary>
    public async Task RunFullScreenMenuTranslateAsync()
    {
        if (_menuOverlayBusy || _menuOverlayWin is { IsVisible: true })
        {
            // An overlay left by a single (LAN/TV) run has no session to cancel: it is only hidden.
            if (!CancelFullscreenTranslation())
            {
                HideAllOverlays(null);
            }

            return;
        }

        // A continuous session whose overlay has already gone is dropped quietly before a new one
        // starts.
        var stale = Interlocked.Exchange(ref _menuOverlayLoopCts, null);
        if (stale != null)
        {
            try { stale.Cancel(); } catch { }
            try { stale.Dispose(); } catch { }
        }

        var cts = new CancellationTokenSource();
        _menuOverlayLoopCts = cts;
        _menuOverlayBusy = true;
        ApplyTranslateStateVisuals(true, false);
        var keepSession = false;
        try
        {
            var result = await ExecuteFullScreenMenuTranslateAsync(true, cts.Token);
            keepSession = result.Success && _menuOverlayWin is { IsVisible: true };
            if (!result.Success && !string.IsNullOrWhiteSpace(result.Error))
            {
                _statusSink(result.Error!, LiveSessionStatusTone.Warning);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _statusSink(ex.Message, LiveSessionStatusTone.Error);
        }
        finally
        {
            // A cancel has already cleared the fields and restored the visuals. Otherwise the
            // session stays open only while its overlay is shown.
            if (ReferenceEquals(_menuOverlayLoopCts, cts))
            {
                _menuOverlayBusy = false;
                if (!keepSession)
                {
                    _menuOverlayLoopCts = null;
                    cts.Dispose();
                }

                ApplyTranslateStateVisuals(false, keepSession);
            }
        }
    }

    /// <summary>
    /// Captures the current game picture (the player's stream or capture card for source modes 1,
    /// 3 and 4, the capture region of the screen otherwise) and translates its menu through the
    /// core MenuOverlayService. Continuous runs show the overlay and start the close detection;
    /// a single run (a LAN/TV request) only publishes the result.
    /// </summary>
    public async Task<(bool Success, int Published, string? Error)> ExecuteFullScreenMenuTranslateAsync(bool continuous, CancellationToken cancellationToken)
    {
        if (!_context.IsUpdateAvailable())
        {
            return (false, 0, null);
        }

        EnsureMenuTranslator(continuous);
        var mode = _controls.PrimaryLanguageCombo?.SelectedIndex ?? 0;
        FrameSnapshot? frame = mode == 1 || mode == 3 || mode == 4
            ? await CaptureCurrentFrameAsync(mode == 1)
            : await CaptureScreenRegionAsync(_subtitleOverlay.GetCaptureRegion());
        if (frame is null)
        {
            return (false, 0, mode == 1 || mode == 3 || mode == 4 ? null : EmbeddedResourceStore.Lookup(2601, 82604, 53, -1873845627));
        }

        cancellationToken.ThrowIfCancellationRequested();
        return await TranslateMenuFrameAsync(frame, continuous, cancellationToken);
    }

    /// <summary>
    /// The ROI selection of the player modes (1 and 3): the selector shows a frozen frame of the
    /// player's picture over its video stage, and the result is stored in the game's layout
    /// profile.
    /// </summary>
    private async Task ApplyRoiSelectionAsync()
    {
        try
        {
            var sourceMode = _controls.PrimaryLanguageCombo?.SelectedIndex ?? 0;
            var frame = await CaptureCurrentFrameAsync(sourceMode == 1);
            if (frame is null)
            {
                return;
            }

            var gameId = _getQuickTranslateTargetLanguage?.Invoke() ?? EmbeddedResourceStore.Lookup(202, 6478, 7, -1809615039);
            var profile = _context.GetTvLayoutForGame(gameId);
            if (profile is null)
            {
                return;
            }

            var (physical, dips) = GetPlayerStageBounds(sourceMode);
            var selector = new RoiSelectorWindow(
                currentRoi: profile.GetEffectiveRoi(),
                backgroundImage: CreateFrozenBitmapFromPlayerFrame(frame),
                allowResetDefault: true,
                targetPhysicalBounds: physical,
                initialBoundsDips: dips,
                showInlineChrome: true);

            bool? dialogResult;
            try
            {
                _applyRoiSelectionWindowChromeSuppressed?.Invoke(true);
                dialogResult = selector.ShowDialog();
            }
            finally
            {
                _applyRoiSelectionWindowChromeSuppressed?.Invoke(false);
            }

            ApplyPlayerRoiDialogResult(dialogResult, selector, profile, SubtitleHelpers.GetModeName(sourceMode));
        }
        catch (Exception ex)
        {
            _statusSink(ex.Message, LiveSessionStatusTone.Error);
        }
    }

    /// <summary>A region of the desktop in physical pixels, captured off the UI thread.</summary>
    private static Task<FrameSnapshot?> CaptureScreenRegionAsync(PixelRect region)
    {
        return Task.Run(() => WindowCaptureSource.CaptureScreen(region, 0));
    }

    /// <summary>With no pending notice, only the device and hotkey labels are refreshed.</summary>
    private Task RefreshSessionStateAsync(bool repeated)
    {
        RefreshDeviceInfo();
        return Task.CompletedTask;
    }
}
