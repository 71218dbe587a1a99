using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using PS5Translator.Windows.Services;
using WpfClipboard = System.Windows.Clipboard;
using WpfApplication = System.Windows.Application;
using PS5Translator.Core.Modules.Tts;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Microsoft.Web.WebView2.Core;
using QRCoder;
using ProcessStartInfo = System.Diagnostics.ProcessStartInfo;
using WpfPoint = System.Windows.Point;
using System.Media;
using System.Text.Json;
using System.Net;

namespace PS5Translator.Windows.Views;

public partial class MainWindow : Window
{
    private void JumpToAppearance_Click(object sender, RoutedEventArgs e)
    {
        // Setting IsChecked raises the toggle's own Checked handling, which performs the jump.
        if (JumpAppearanceButton != null)
        {
            JumpAppearanceButton.IsChecked = true;
        }
    }

    private void JumpToTts_Click(object sender, RoutedEventArgs e)
    {
        if (JumpTtsButton != null)
        {
            JumpTtsButton.IsChecked = true;
        }
    }

    private void JumpToModels_Click(object sender, RoutedEventArgs e)
    {
        if (JumpModelsButton != null)
        {
            JumpModelsButton.IsChecked = true;
        }
    }

    private void SidebarTipPrev_Click(object sender, RoutedEventArgs e)
    {
        // Direction -1 steps back and 1 steps forward; manual marks the change as coming from the
        // user.
        Catalog?.PipelineAndLogs.CycleSidebarTip(direction: -1, manual: true);
    }

    private void SidebarTipNext_Click(object sender, RoutedEventArgs e)
    {
        Catalog?.PipelineAndLogs.CycleSidebarTip(direction: 1, manual: true);
    }

    private void SidebarQuickTipCard_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
    {
        // Hover state is passed on so the tip controller knows while the pointer rests on the
        // card.
        Catalog?.PipelineAndLogs.SetSidebarTipHover(true);
    }

    private void SidebarQuickTipCard_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
    {
        Catalog?.PipelineAndLogs.SetSidebarTipHover(false);
    }

    private void SidebarTipAction_Click(object sender, RoutedEventArgs e)
    {
        Catalog?.PipelineAndLogs.RunSidebarTipAction();
    }

    private void HomeSubTab_Checked(object sender, RoutedEventArgs e)
    {
        Catalog?.PipelineAndLogs.OnHomeSubTabChecked();
    }

    private void SourceModeCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        Catalog?.DesktopOverlay.OnSourceModeChanged();
    }

    private void PrimaryPlayMode_Checked(object sender, RoutedEventArgs e)
    {
        Catalog?.DesktopOverlay.OnPrimaryPlayModeChecked();
    }

    private void PcMethodRadio_Checked(object sender, RoutedEventArgs e)
    {
        Catalog?.DesktopOverlay.OnPcMethodChecked();
    }

    private void HideDesktopOverlay_Changed(object sender, RoutedEventArgs e)
    {
        Catalog?.DesktopOverlay.OnHideDesktopOverlayChanged();
    }

    private void GeneralSettings_Changed(object sender, RoutedEventArgs e)
    {
        Catalog?.DesktopOverlay.OnGeneralSettingsChanged();
    }

    private void WindowListCombo_DropDownOpened(object sender, EventArgs e)
    {
        Catalog?.PipelineAndLogs.OnWindowListDropDownOpened();
    }

    private void WindowListCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        Catalog?.PipelineAndLogs.OnWindowListSelectionChanged();
    }

    private void RefreshWindows_Click(object sender, RoutedEventArgs e)
    {
        Catalog?.PipelineAndLogs.RefreshWindows();
    }

    private async void RefreshCaptureCards_Click(object sender, RoutedEventArgs e)
    {
        RefreshCaptureCardListButton.IsEnabled = false;
        CaptureCardStatusText.Text = LocalizedText("Đang đọc danh sách thiết bị...", "Reading device list...");
        // Devices are enumerated off the UI thread; the button stays disabled meanwhile so the
        // list is not refreshed twice at once.
        var cards = await Task.Run(() => _captureTvService.GetCaptureCards());
        CaptureCardCombo.ItemsSource = cards;
        // The first device is selected when any exist; otherwise selection and text are cleared so
        // no stale name remains.
        if (cards.Count > 0)
        {
            CaptureCardCombo.SelectedIndex = 0;
        }
        else
        {
            CaptureCardCombo.SelectedIndex = -1;
            CaptureCardCombo.Text = "";
        }
        CaptureCardStatusText.Text = cards.Count == 0
            ? LocalizedText("Chưa thấy thiết bị nào. Cắm vào cổng USB 3.x rồi bấm Làm mới danh sách.", "No device found. Plug in the USB 3.x cable and press Refresh.")
            : LocalizedText($"Đã nhận {cards.Count} thiết bị", $"Detected {cards.Count} devices");
        RefreshCaptureCardListButton.IsEnabled = true;
        UpdateContextualVisibility();
    }

    private void ToggleBorderless_Click(object sender, RoutedEventArgs e)
    {
        Catalog?.PipelineAndLogs.ToggleBorderless();
    }

    private void LiveAudioSpeak_Changed(object sender, RoutedEventArgs e)
    {
        Catalog?.PipelineAndLogs.OnLiveAudioSpeakChanged();
    }

    private async void StartStop_Click(object sender, RoutedEventArgs e)
    {
        if (_isTranslating)
        {
            await _hermesService.StopLiveAsync();
            await _tvSubtitleService.StopAsync();
            StopLivePreviewVideo();
            CleanupDesktopLiveOverlay();
            AddLiveLog(LocalizedText("Đã dừng dịch tức thì / TV.", "Instant / TV translation stopped."));
        }
        else
        {
            // Start is refused when the TTS runtime is not ready; the readiness panels are
            // refreshed so the user sees why.
            if (!await EnsureTtsRuntimeReadyForEnableAsync())
            {
                UpdateTtsRouteStatus();
                UpdateHomeGameReadiness();
                UpdateExperienceGuide();
                return;
            }

            // Settings are written before the runtime settings are built and handed to the
            // pipeline below.
            SaveSettingsToFiles();
            ApplyOverlayStyleToPreview();
            // Per-session overlay state is reset so a new run cannot reuse the previous run's
            // render signature, settle deadline, stable bounds or auto-align reference.
            // DateTime.MinValue marks each deadline as already passed.
            _overlaySessionPositionLocked = false;
            _lastDesktopOverlayRenderSignature = string.Empty;
            _lastDesktopOverlayRenderedUtc = DateTime.MinValue;
            _desktopOverlayGeometrySettleUntilUtc = DateTime.MinValue;
            _desktopOverlayStableBoundsRect = Rect.Empty;
            _desktopOverlayStableBoundsUntilUtc = DateTime.MinValue;
            _desktopOverlayStableTopOffsetDevice = 0;
            _overlayAutoAlignReferenceHwnd = IntPtr.Zero;
            _overlayAutoAlignReferenceBoundsDevice = System.Windows.Int32Rect.Empty;
            _overlayAutoAlignStableSinceUtc = DateTime.MinValue;
            // The overlay host takes mouse input only while move mode is on.
            DesktopLiveOverlayHost.IsHitTestVisible = _overlayMoveMode;
            _lastMoveOverlayToggleUtc = DateTime.MinValue;
            _translationPipeline.LiveWindow.SwitchToLiveMode();
            // The dictionary gate is explicitly un-suspended for a live run, whatever state an
            // earlier run left it in.
            _hermesService.SetRuntimeConfiguration(
                _settingsService.RuntimeSettings.AppTranslationConfiguration.WithDictionaryGateSuspended(false),
                _aiTranslationService.ToRuntimeSettings());
            _hermesService.SetTranslationPipeline(_translationPipeline.Snapshot());
            // The "0x" prefix is stripped so only the digits reach TryParseHwnd. A parsed handle
            // is re-emitted in upper-case hex, e.g. 6699 becomes "0x1A2B".
            var storedTargetHwndNumber = _selectedGameHwnd
                .Replace("0x", "", StringComparison.OrdinalIgnoreCase)
                .Replace("0X", "", StringComparison.OrdinalIgnoreCase)
                .Trim();
            // In capture-card mode there is no game window, so the target stays empty whatever
            // handle is stored.
            var targetHwnd = _isLiveCaptureCardMode
                ? string.Empty
                : HermesService.TryParseHwnd(storedTargetHwndNumber, out var parsedTargetHwndForStart)
                    ? $"0x{parsedTargetHwndForStart.ToInt64():X}"
                    : string.Empty;
            var effectiveLiveTargetHwnd = targetHwnd;
            var renderToSubtitleWindow = false;
            UpdateActiveTranslationProfileForLiveStart(IsTvSourceMode(), false);
            // Captured before any overlay is created here, so the pipeline keeps an existing
            // subtitle only when an overlay was already open before Start.
            var overlayExistedBeforeTranslationStart = _gameOverlayView != null;

            if (IsTvSourceMode())
            {
                await StartTvSubtitleFromSettingsAsync();
                targetHwnd = string.Empty;
                effectiveLiveTargetHwnd = string.Empty;
                // In TV mode there is never a window target. Subtitles go to the subtitle window
                // only when the TV service reports a stream URL.
                renderToSubtitleWindow = !string.IsNullOrWhiteSpace(_tvSubtitleService.StreamUrl);
                StartTvLivePreviewVideo();
            }
            else if (string.IsNullOrWhiteSpace(targetHwnd))
            {
                // With no parsable window handle, translation is not started; viewport calibration
                // opens instead.
                Catalog?.DesktopOverlay.CalibrateCaptureViewport(true);
                UpdateContextualVisibility();
                return;
            }
            else
            {
                var curOverlay = IsDesktopOverlayMode();
                if (curOverlay)
                {
                    CleanupDesktopLiveOverlay();
                    // Opens a one-second settle window so geometry reported right after the old
                    // overlay is torn down is not treated as final.
                    _desktopOverlayGeometrySettleUntilUtc = DateTime.UtcNow.AddSeconds(1.0);
                }
                var settings = CreateOverlaySettings();
                var playbackAt = GetLiveCaptureCardPlaybackRect();
                bool usePcRender = IsTvPcScreenCaptureSource();
                bool startedLivePositioning = false;
                if (curOverlay)
                {
                    // In overlay mode the pipeline targets the mirror token instead of the game
                    // window.
                    effectiveLiveTargetHwnd = HermesService.TvMirrorToken;
                    renderToSubtitleWindow = false;
                    // PC screen capture uses the local live window; otherwise the capture-card
                    // mirror is used.
                    var started = usePcRender ? StartTvLocalLiveWindowSafe() : StartTvMirrorLiveWindowSafe();
                    if (started)
                    {
                        startedLivePositioning = TryShowDesktopLiveOverlay(settings);
                        if (startedLivePositioning)
                        {
                            // Clearing the owner detaches the overlay from the main window, so it
                            // no longer minimizes or stacks with it.
                            _gameOverlayView!.Owner = null;
                            // Polls every 50 ms until the mirror has rendered a non-zero width (or
                            // at once when rendering the PC screen), then positions the overlay a
                            // single time and stops. It also stops if the overlay window has been
                            // closed in the meantime.
                            var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
                            timer.Tick += (_, _) =>
                            {
                                if (_gameOverlayView == null)
                                {
                                    timer.Stop();
                                    return;
                                }
                                var bounds = CaptureCardViewport.GetLastRenderedBounds(TvMirrorHost);
                                if (usePcRender || bounds.Width > 0)
                                {
                                    UpdateMirrorViewport(force: true);
                                    // A negative top offset is clamped to 0, so the overlay is
                                    // never pushed above the playback rectangle.
                                    var topOffset = Math.Max(0, _gameOverlayView.OverlayTopOffset);
                                    var currentBounds = GetLiveCaptureCardPlaybackRect();
                                    var mirrorHwnd = _hermesService.TvMirrorHwnd;
                                    // If the service has no mirror handle yet, the handle comes
                                    // from the token: its first two characters are skipped and the
                                    // rest is read as base-16. Convert.ToInt64 throws if that
                                    // remainder is not hexadecimal.
                                    PositionDesktopLiveOverlayBounds(
                                        mirrorHwnd != IntPtr.Zero ? mirrorHwnd : new IntPtr(Convert.ToInt64(HermesService.TvMirrorToken[2..], 16)),
                                        currentBounds,
                                        topOffset);
                                    UpdateDesktopOverlayInteractivity();
                                    SetDesktopLiveOverlayPreviewVisible(false);
                                    timer.Stop();
                                }
                            };
                            timer.Start();
                        }
                        else
                        {
                            TryHideDesktopLiveOverlay();
                        }
                    }
                    else
                    {
                        CleanupDesktopLiveOverlay();
                        AlertCaptureCardFailure(usePcRender
                            ? LocalizedText("Không thể bắt đầu chụp màn hình PC.", "Unable to start PC screen capture.")
                            : LocalizedText("Không thể mở chế độ Capture TV cho overlay. Hãy kiểm tra tên thiết bị FFmpeg.", "Unable to open Capture TV mode for the overlay. Check the FFmpeg device name."));
                    }
                }
                else
                {
                    // Outside overlay mode, PC capture starts the mirror directly at the current
                    // playback size, using the cached card list.
                    var started = usePcRender
                        ? _hermesService.StartTvMirrorCapture(_selectedCaptureCardId, playbackAt.Width, playbackAt.Height, true, _lastCaptureCards)
                        : StartTvMirrorLiveWindowSafe();
                    if (started)
                    {
                        effectiveLiveTargetHwnd = HermesService.TvMirrorToken;
                        UpdateMirrorViewport();
                        startedLivePositioning = TryShowDesktopLiveOverlay(settings);
                        if (startedLivePositioning)
                        {
                            var overlayTopOffset = _gameOverlayView?.OverlayTopOffset ?? 0;
                            var currentBounds = GetLiveCaptureCardPlaybackRect();
                            var mirrorHwndForBound = _hermesService.TvMirrorHwnd;
                            PositionDesktopLiveOverlayBounds(
                                mirrorHwndForBound != IntPtr.Zero ? mirrorHwndForBound : new IntPtr(Convert.ToInt64(HermesService.TvMirrorToken[2..], 16)),
                                currentBounds,
                                overlayTopOffset);
                            UpdateDesktopOverlayInteractivity();
                            SetDesktopLiveOverlayPreviewVisible(false);
                        }
                    }
                }

                // When the overlay could not be placed, overlay mode aborts: the mode profile is
                // reset and calibration reopens. Other modes go on translating without the
                // overlay.
                if (!startedLivePositioning)
                {
                    if (curOverlay)
                    {
                        ResetModeScopedTranslationProfile(GameLiveModeId);
                        Catalog?.DesktopOverlay.CalibrateCaptureViewport(true);
                        UpdateContextualVisibility();
                        return;
                    }
                    targetHwnd = string.Empty; 
                }
            }

            // Start Hermes translation pipeline
            var startResult = await _hermesService.StartTranslationAsync(
                effectiveLiveTargetHwnd,
                _selectedCaptureCardId,
                _selectedCaptureFormatName,
                _selectedCaptureResolutionText,
                _settingsService.BuildRuntimeSettings(),
                preserveExistingSubtitle: overlayExistedBeforeTranslationStart,
                renderToSubtitleWindow: renderToSubtitleWindow);

            // Returning here leaves _isTranslating false, so the button stays in its idle state
            // after a failed start.
            if (!startResult.Started)
            {
                AlertTranslationStartFailure(startResult, IsTvSourceMode(), effectiveLiveTargetHwnd);
                return;
            }

            // Nếu dịch tức thì thành công, tạm ẩn preview lớn và hiện luồng trực tiếp lên Desktop.
            ApplyOverlayStyleToPreview();
            // Cleared a second time so that no signature or bounds recorded while the pipeline was
            // starting carry into the session.
            _lastDesktopOverlayRenderSignature = string.Empty;
            _lastDesktopOverlayRenderedUtc = DateTime.MinValue;
            _desktopOverlayGeometrySettleUntilUtc = DateTime.MinValue;
            _desktopOverlayStableBoundsRect = Rect.Empty;
            _desktopOverlayStableBoundsUntilUtc = DateTime.MinValue;
            _desktopOverlayStableTopOffsetDevice = 0;
            _overlayAutoAlignReferenceHwnd = IntPtr.Zero;
            _overlayAutoAlignReferenceBoundsDevice = System.Windows.Int32Rect.Empty;
            _overlayAutoAlignStableSinceUtc = DateTime.MinValue;
            DesktopLiveOverlayHost.IsHitTestVisible = _overlayMoveMode;
            SetDesktopOverlayPreviewVisible(false);
            // When rendering to the subtitle window, the desktop overlay and its preview are both
            // hidden so the subtitle does not appear twice.
            if (renderToSubtitleWindow)
            {
                SetDesktopLiveOverlayPreviewVisible(false);
                TryHideDesktopLiveOverlay();
            }

            // Set only after a confirmed start; every early return above leaves the window idle.
            _isTranslating = true;
            ConfigurePerformanceSurfaces(restartF7: false);
            // A selected capture card takes precedence over a window handle in the transport
            // label.
            UpdateRecentTransport(_selectedCaptureCardId.Length > 0 ? $"{_selectedCaptureCardName} / FFmpeg" : (_selectedGameHwnd.Length > 0 ? "HWND game target" : "No source selected"));
        }
        UpdateContextualVisibility();
        UpdateHomeGameReadiness();
        UpdateExperienceGuide();
    }

    private async void GameDictCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Ignores selections made while the UI is being populated or synced, so programmatic
        // changes do not reload the dictionary.
        if (!_isReady || _syncingUi) return;

        if (GameDictCombo.SelectedItem is not FileItem selected)
        {
            return;
        }

        if (GameDictModeCombo.SelectedItem is not DictionaryMergeModeOption mode)
        {
            return;
        }

        RefreshDictionaryCombos();
        await LoadSelectedDictionaryAsync(selected.Path, selected.Language, mode.Mode, force: true);
    }

    private async void ScanDictionaries_Click(object sender, RoutedEventArgs e)
    {
        await ScanDictionariesAsync();
    }

    private void ToggleDictTools_Click(object sender, RoutedEventArgs e)
    {
        Catalog?.PipelineAndLogs.ToggleDictTools();
    }

    private async void LoadDictionary_Click(object sender, RoutedEventArgs e)
    {
        if (GameDictCombo.SelectedItem is not FileItem selected)
        {
            AlertLocalized("Chọn account.local/dic hoặc p5rpc/fixed. Nguồn game HDDC/SDDC được chọn trên trang chính.", "Choose account.local/dic or p5rpc/fixed dictionary. HDDC/SDDC game source is selected on the home page.");
            return;
        }

        if (GameDictModeCombo.SelectedItem is not DictionaryMergeModeOption mode)
        {
            return;
        }

        // An explicit reload clears cached rows, usage fingerprints, imported rows and counts
        // first, so stale entries are never shown beside the new file.
        _dictionaryRowsByFingerprint.Clear();
        _dictionaryUseFingerprint.Clear();
        _dictionaryImportedRows.Clear();
        _dictionaryCounts = null;
        UpdateDictionaryRowsDisplay();
        UpdateDictionaryUi();

        await LoadSelectedDictionaryAsync(selected.Path, selected.Language, mode.Mode, force: true);
    }

    private void ValidateDictionary_Click(object sender, RoutedEventArgs e)
    {
        Catalog?.PipelineAndLogs.ValidateDictionary();
    }

    private void TestDictLookup_Click(object sender, RoutedEventArgs e)
    {
        Catalog?.PipelineAndLogs.TestDictLookup();
    }

    private void OcrLayoutMode_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        Catalog?.PipelineAndLogs.OnOcrLayoutModeChanged();
    }

    private void SwitchInstantPacing_Click(object sender, RoutedEventArgs e)
    {
        Catalog?.PipelineAndLogs.SwitchInstantPacing();
    }

    private void DismissTypewriterNotice_Click(object sender, RoutedEventArgs e)
    {
        Catalog?.PipelineAndLogs.DismissTypewriterNotice();
    }

    private void OcrFilterSettings_Changed(object sender, RoutedEventArgs e)
    {
        Catalog?.PipelineAndLogs.OnOcrFilterSettingsChanged();
    }

    private void OcrBruteForce_Changed(object sender, RoutedEventArgs e)
    {
        Catalog?.PipelineAndLogs.OnOcrBruteForceChanged();
    }

    private void OcrBruteForceStep_Changed(object sender, RoutedEventArgs e)
    {
        Catalog?.PipelineAndLogs.OnOcrBruteForceChanged();
    }

    private void CopyLogItem_Click(object sender, RoutedEventArgs e)
    {
        Catalog?.PipelineAndLogs.CopyLogItem(sender);
    }

    private void OpenLogFolder_Click(object sender, RoutedEventArgs e)
    {
        Catalog?.PipelineAndLogs.OpenLogFolder();
    }

    private void ClearLiveLog_Click(object sender, RoutedEventArgs e)
    {
        Catalog?.PipelineAndLogs.ClearLiveLog();
    }

    private void ClearTmCache_Click(object sender, RoutedEventArgs e)
    {
        Catalog?.PipelineAndLogs.ClearTmCache();
    }

    private async void ChiakiAction_Click(object sender, RoutedEventArgs e)
    {
        if (Catalog?.RoiAndMenu.CanStartChiaki() is not true)
        {
            return;
        }

        // Disabled during launch so repeated clicks cannot start several processes; the finally
        // block always re-enables it.
        ChiakiActionButton.IsEnabled = false;
        try
        {
            var started = await Task.Run(() => ChiakiProcessHelper.StartChiaki());
            PlayerStatus.Text = started
                ? LocalizedText("Đã khởi động Chiaki4Deck. Đang chờ kết nối với PS5...", "Chiaki4Deck started. Waiting for PS5 connection...")
                : LocalizedText("Không tìm thấy chiaki.exe. Vui lòng chọn đường dẫn hoặc đưa chiaki.exe vào PATH.", "chiaki.exe was not found. Select its path or add it to PATH first.");
        }
        catch (Exception ex)
        {
            PlayerStatus.Text = LocalizedText($"Lỗi khi khởi động Chiaki: {ex.Message}", $"Failed to start Chiaki: {ex.Message}");
        }
        finally
        {
            ChiakiActionButton.IsEnabled = true;
        }
    }

    private async void ChiakiUpdate_Click(object sender, RoutedEventArgs e)
    {
        ChiakiUpdateButton.IsEnabled = false;
        // The original content is kept so the label is restored after the update, whether it
        // succeeds or fails.
        var originalContent = ChiakiUpdateButton.Content;
        ChiakiUpdateButton.Content = LocalizedText("Đang Update...", "Updating...");

        try
        {
            // Task.Run with an async lambda is awaited until the update task itself finishes, not
            // just until it is scheduled.
            await Task.Run(() => ChiakiProcessHelper.RunChiakiUpdateAsync());
            PlayerStatus.Text = LocalizedText("Đã gửi yêu cầu Update Chiaki4Deck (--update --ps5).", "Chiaki4Deck update requested (--update --ps5).");
        }
        catch (Exception ex)
        {
            PlayerStatus.Text = LocalizedText($"Lỗi Update Chiaki: {ex.Message}", $"Chiaki update failed: {ex.Message}");
        }
        finally
        {
            ChiakiUpdateButton.IsEnabled = true;
            ChiakiUpdateButton.Content = originalContent;
        }
    }

    private void OpenChiakiGithub_Click(object sender, RoutedEventArgs e)
    {
        Catalog?.RoiAndMenu.OpenChiakiGithub();
    }

    private void ConvertPsnId_Click(object sender, RoutedEventArgs e)
    {
        Catalog?.RoiAndMenu.ConvertPsnId();
    }

    private void SelectRoi_Click(object sender, RoutedEventArgs e)
    {
        Catalog?.RoiAndMenu.SelectRoi();
    }

    private void QuickTranslate_Click(object sender, RoutedEventArgs e)
    {
        Catalog?.RoiAndMenu.QuickTranslate();
    }

    private void TranslateMenu_Click(object sender, RoutedEventArgs e)
    {
        var header = MenuStatusText?.Text;
        // The header text is compared in the current UI language. In multi-ROI state the menu
        // translates at once instead of opening the mode popup.
        if (header == LocalizedText("Đa vùng", "Multi ROI") || header == LocalizedText("Multi", "Multi"))
        {
            RunFullScreenMenuTranslate();
            return;
        }
        if (ArModePopup != null)
        {
            ArModePopup.IsOpen = !ArModePopup.IsOpen;
        }
    }

    private void MainRunMenuTranslateNow_Click(object sender, RoutedEventArgs e)
    {
        if (ArModePopup != null) ArModePopup.IsOpen = false;
        RunFullScreenMenuTranslate();
    }

    private void MainScreenArModePopup_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Escape && ArModePopup?.IsOpen == true)
        {
            ArModePopup.IsOpen = false;
            e.Handled = true;
        }
    }

    private void MainScreenArMode_Click(object sender, RoutedEventArgs e)
    {
        if (ArModePopup != null)
        {
            ArModePopup.IsOpen = false;
        }
        if (sender is FrameworkElement fe)
        {
            string? tagStr = fe.Tag as string;
            // The element's Tag must be an integer string. It is cast to the enum without a range
            // check, and tags that are not numeric do nothing.
            if (!string.IsNullOrEmpty(tagStr) && int.TryParse(tagStr, out int modeInt))
            {
                Player?.Controller.SetOperationMode((PS5Translator.Core.Modules.ScreenAr.ScreenArOperationMode)modeInt, true, "main_topbar");
            }
        }
    }

    private void OpenGamePlayer_Click(object sender, RoutedEventArgs e)
    {
        Catalog?.RoiAndMenu.OpenGamePlayer(GamePlayerMode.Windowed, true);
    }

    private void OpenCapturePlayer_Click(object sender, RoutedEventArgs e)
    {
        Catalog?.RoiAndMenu.OpenCapturePlayer();
    }

    private void CaptureCardSetting_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        Catalog?.RoiAndMenu.OnCaptureCardSettingChanged();
    }

    private void CaptureCardReset_Click(object sender, RoutedEventArgs e)
    {
        Catalog?.RoiAndMenu.ResetCaptureCard();
    }

    private async void CaptureCardApplyReconnect_Click(object sender, RoutedEventArgs e)
    {
        CaptureCardApplyReconnectButton.IsEnabled = false;
        UpdateCaptureCardStatusText();

        // The running preview is stopped and given 350 ms before restarting, so the new preview
        // does not open the device while the old one still holds it.
        if (_isCaptureCardPreviewRunning)
        {
            _hermesService.StopTvCapturePlayer();
            await Task.Delay(350);
        }

        StartCaptureCardPreviewSafe();
        UpdateContextualVisibility();
    }

    private void LivePreviewStage_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        Catalog?.DesktopOverlay.OnLivePreviewStageSizeChanged();
    }

    private void TvLivePreviewStage_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        DownloadQueue?.DeviceController.OnTvLivePreviewStageSizeChanged();
    }

    private void OverlayModeCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        Catalog?.DesktopOverlay.OnOverlayModeChanged(UpdateContextualVisibility);
    }

    private void OverlaySettings_Changed(object sender, RoutedEventArgs e)
    {
        Catalog?.DesktopOverlay.OnOverlaySettingsChanged(UpdateContextualVisibility);
    }

    private void CalibrateCaptureViewport_Click(object sender, RoutedEventArgs e)
    {
        Catalog?.DesktopOverlay.CalibrateCaptureViewport();
    }

    private void TestOverlay_Click(object sender, RoutedEventArgs e)
    {
        Catalog?.DesktopOverlay.TestOverlay();
    }

    private void ToggleMoveOverlay_Click(object sender, RoutedEventArgs e)
    {
        Catalog?.DesktopOverlay.ToggleMoveOverlay();
    }

    private void ToggleAutoAlignOverlay_Click(object sender, RoutedEventArgs e)
    {
        Catalog?.DesktopOverlay.ToggleAutoAlignOverlay();
    }

    private void OverlayBottomMarginBox_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
    {
        Catalog?.DesktopOverlay.OnBottomMarginPreviewTextInput(e);
    }

    private void OverlayBottomMarginBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        Catalog?.DesktopOverlay.OnBottomMarginTextChanged();
    }

    private void OverlayBottomMarginBox_LostFocus(object sender, RoutedEventArgs e)
    {
        Catalog?.DesktopOverlay.CommitBottomMargin();
    }

    private void OverlayBottomMarginBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        Catalog?.DesktopOverlay.OnBottomMarginKeyDown(e);
    }

    private void ResetOverlayPos_Click(object sender, RoutedEventArgs e)
    {
        Catalog?.DesktopOverlay.ResetOverlayPosition();
    }

    private void PrimaryProvider_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        AiService?.Coordinator.OnPrimaryProviderChanged();
    }

    private void AiField_Changed(object sender, RoutedEventArgs e)
    {
        AiService?.Coordinator.OnAiFieldChanged();
    }

    private async void AddApiKey_Click(object sender, RoutedEventArgs e)
    {
        AiService?.Coordinator.AddApiKey(sender, e);
    }

    private async void AddApiKeyBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Enter || sender is not System.Windows.Controls.TextBox textBox)
        {
            return;
        }

        e.Handled = true;
        // Enter is marked handled so the box does not also act on the key itself; the typed text
        // is submitted as a single key.
        await AddApiKeysToViewsAsync(new[] { textBox.Text });
    }

    private async void OnApiKeyBoxPasting(object sender, DataObjectPastingEventArgs e)
    {
        if (sender is not System.Windows.Controls.TextBox textBox) return;

        e.CancelCommand();
        
        // Only plain text is taken. Empty or non-text pastes are ignored, and the default paste
        // was already cancelled above.
        var pastedText = e.DataObject.GetData(typeof(string)) as string ?? string.Empty;
        if (string.IsNullOrEmpty(pastedText)) return;

        int selectionStart = textBox.SelectionStart;
        int selectionLength = textBox.SelectionLength;
        string currentText = textBox.Text;

        // The selection is replaced by the pasted text. Example: "abcd" with start 1 and length 2,
        // pasting "XY", gives "aXYd" with the caret at 3.
        string newText = currentText.Substring(0, selectionStart) + pastedText + currentText.Substring(selectionStart + selectionLength);
        
        textBox.Text = newText;
        textBox.SelectionStart = selectionStart + pastedText.Length;
        textBox.SelectionLength = 0;

        // After 150 ms, the text and caret are put back if anything has changed the box since the
        // insert.
        await Task.Delay(150);
        
        if (textBox.Text != newText)
        {
            textBox.Text = newText;
            textBox.SelectionStart = selectionStart + pastedText.Length;
            textBox.SelectionLength = 0;
        }
    }

    private void AddApiKeyBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        AiService?.Coordinator.OnAddApiKeyBoxTextChanged(sender);
    }

    private async void RemoveApiKey_Click(object sender, RoutedEventArgs e)
    {
        AiService?.Coordinator.RemoveApiKey(sender, e);
    }

    private async void SaveAiKeys_Click(object sender, RoutedEventArgs e)
    {
        AiService?.Coordinator.SaveAiKeys(sender, e);
    }

    private void PronounSettings_Changed(object sender, RoutedEventArgs e)
    {
        AiService?.Coordinator.OnPronounSettingsChanged();
    }

    private void OpenLearnedPronounsFolder_Click(object sender, RoutedEventArgs e)
    {
        AiService?.Coordinator.OpenLearnedPronounsFolder();
    }

    private void TtsSettings_Changed(object sender, RoutedEventArgs e)
    {
        Translator?.Pipeline.OnTtsSettingsChanged();
    }

    private void TtsRouteTv_Changed(object sender, RoutedEventArgs e)
    {
        Translator?.Pipeline.OnTtsSettingsChanged();
    }

    private void VoiceOnlyHideSubtitles_Changed(object sender, RoutedEventArgs e)
    {
        Translator?.Pipeline.OnVoiceOnlyHideSubtitlesChanged();
    }

    private async void InstallVieNeu_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            VoiceOperationProgressText.Text = LocalizedText("Đang cài VieNeu...", "Installing VieNeu...");
            _ = await _voiceOperationsCoreService.endpointPickerOwnerWindowHandle(PS5Translator.Core.Modules.VoiceOperations.VoiceOperationKind.InstallVieNeu, new Progress<PS5Translator.Core.Modules.VoiceOperations.VoiceOperationProgress>(ReportVoiceOperationProgress));
            VoiceOperationProgressText.Text = LocalizedText("Đã cài VieNeu", "VieNeu installed");
            // Runtime state is refreshed before voices and TTS panels are reloaded, so those
            // panels see the newly installed engine.
            await RefreshAiAndTtsRuntimeStateAsync();
            LoadOrSelectTtsSpecificVoices();
            RefreshTtsExperienceUi();
            RefreshVoicePreviewSectionUi();
            _ttsOutputController.FullRefresh();
        }
        catch
        {
            VoiceOperationProgressText.Text = LocalizedText("Cài đặt thất bại", "Install failed");
        }
        finally
        {
            UpdateVoiceInstallSectionVisibility();
        }
    }

    private async void InstallPiper_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            VoiceOperationProgressText.Text = LocalizedText("Đang cài Piper VI Hà Nội...", "Installing Piper VI Hanoi...");
            _ = await _voiceOperationsCoreService.endpointPickerOwnerWindowHandle(PS5Translator.Core.Modules.VoiceOperations.VoiceOperationKind.InstallPiper, new Progress<PS5Translator.Core.Modules.VoiceOperations.VoiceOperationProgress>(ReportVoiceOperationProgress));
            VoiceOperationProgressText.Text = LocalizedText("Đã cài Piper VI Hà Nội", "Piper VI Hanoi installed");
            await RefreshAiAndTtsRuntimeStateAsync();
            LoadOrSelectTtsSpecificVoices();
            RefreshTtsExperienceUi();
            RefreshVoicePreviewSectionUi();
            _ttsOutputController.FullRefresh();
        }
        catch
        {
            VoiceOperationProgressText.Text = LocalizedText("Cài đặt thất bại", "Install failed");
        }
        finally
        {
            UpdateVoiceInstallSectionVisibility();
        }
    }

    private void PreviewSpecificVoice_Click(object sender, RoutedEventArgs e)
    {
        Translator?.Pipeline.PreviewSpecificVoice(sender);
    }

    private void VoiceEnableToggle_Changed(object sender, RoutedEventArgs e)
    {
        Translator?.Pipeline.OnVoiceEnableToggleChanged(sender);
    }

    private void TestTts_Click(object sender, RoutedEventArgs e)
    {
        Translator?.Pipeline.TestTts();
    }

    private void StopTts_Click(object sender, RoutedEventArgs e)
    {
        Translator?.Pipeline.StopTts();
    }

    private void TvSettings_Changed(object sender, RoutedEventArgs e)
    {
        DownloadQueue?.DeviceController.OnTvSettingsChanged();
    }

    private void TvLayoutSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        DownloadQueue?.DeviceController.OnTvLayoutSliderChanged();
    }

    private void ResetTvGameAlign_Click(object sender, RoutedEventArgs e)
    {
        DownloadQueue?.DeviceController.ResetTvGameAlign();
    }

    private void ResetTvRoi_Click(object sender, RoutedEventArgs e)
    {
        DownloadQueue?.DeviceController.ResetTvRoi();
    }

    private void OpenTvInstaller_Click(object sender, RoutedEventArgs e)
    {
        DownloadQueue?.ServerManager.OpenTvInstaller(null, null, null);
    }

    private async void LaunchTvApp_Click(object sender, RoutedEventArgs e)
    {
        await LaunchTvAppFromLanAsync();
    }

    private async void OpenLanTvPicker_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.Button button || button.Tag is not HermesTvSavedDevice device)
        {
            return;
        }

        // Read before the new IP is saved, so the change check compares the old target with the
        // new one.
        var previousDevice = ResolveTvTargetDevice();
        TvTargetIpBox.Text = device.IpAddress;
        SaveTvTargetCore(device.IpAddress);
        var state = await _lanBridgeService.GetStateAsync();
        var composer = state.ImeComposer;
        // Falls back to a new record with the button's IP and name when the bridge state does not
        // list this device.
        var selected = state.Devices.FirstOrDefault(item => item.IpAddress == device.IpAddress)
                       ?? new HermesTvSavedDevice(device.IpAddress, device.FriendlyName);
        var targetChanged = !SameTvEndpoint(previousDevice, selected);
        var launchState = await _lanBridgeService.GetStateAsync();
        // The device's own host fingerprint is preferred; otherwise the fingerprint stored for its
        // IP is used. The result is normalized.
        var effectiveHostFingerprint = TvDeviceIdentityStore.NormalizeFingerprint(
            selected.HostFingerprint
            ?? launchState.HostKeyFingerprints.GetValueOrDefault(device.IpAddress));
        _ = await _lanBridgeService.UpsertDeviceAsync(device.IpAddress, device.FriendlyName, productionDelayMs: GetSelectedProductionDelayMs(), hostFingerprint: effectiveHostFingerprint);
        _ = await _lanBridgeService.SetAutoLaunchOnStartAsync(true);
        // Cached liveness for this IP is discarded so the next check probes the host again.
        TvHostLivenessService.DiscardResult(device.IpAddress);
        _tvHostMonitor?.Invalidate();
        var launchReason = targetChanged
            ? TvBridgeLaunchReason.ExplicitTargetChange
            : TvBridgeLaunchReason.AutoStartDiscovery;
        // On a real target change, pushes stop and the cache is cleared with a forced blank, so
        // the old TV does not keep the last subtitle.
        if (targetChanged)
        {
            StopTvBridgePushTimerAndResetCache(forceBlankClear: true, preserveVisiblePreviewUntilReply: false);
        }

        var launchResult = await _tvBridgeClientService.EnsureBridgeAsync(
            device.IpAddress,
            "Capture TV",
            composer?.ComposerBottomRatio,
            composer?.ComposerSlotBottomRatio,
            composer?.TargetResolutionText,
            launchReason,
            effectiveHostFingerprint,
            null);
        AppendTvSetupProgressLog(LanguageService.Format("mainWindow.tvApp.reapplySelected", device.IpAddress));
        RefreshLanTvPageUi();

        // The steps run in order: launch, hello, push. Each failure reports status and returns, so
        // later steps never run against an unconfirmed bridge.
        if (!launchResult.Success)
        {
            var detail = LocalizedText(
                $"Không thể mở PS5 Capture TV trên {device.IpAddress}: {launchResult.Detail}",
                $"Could not open PS5 Capture TV on {device.IpAddress}: {launchResult.Detail}");
            DownloadQueue?.TvSession.ReportStatus(detail);
            AppendTvSetupProgressLog(detail);
            // Status polling starts even when launch fails, so the status can update if the TV
            // comes up later.
            StartTvStatusPolling(device.IpAddress);
            AlertLocalized(
                $"Không thể mở PS5 Capture TV trên {device.IpAddress}.\n{launchResult.Detail}",
                $"Could not open PS5 Capture TV on {device.IpAddress}.\n{launchResult.Detail}",
                title: LocalizedText("Mở TV thất bại", "Opening TV Failed"));
            return;
        }

        var openedMessage = LocalizedText(
            $"Đã mở PS5 Capture TV trên {device.IpAddress}.",
            $"Opened PS5 Capture TV on {device.IpAddress}.");
        DownloadQueue?.TvSession.ReportStatus(openedMessage);
        AppendTvSetupProgressLog(openedMessage);
        StartTvStatusPolling(device.IpAddress);

        var helloResult = await _tvBridgeClientService.SendHelloAsync();
        if (!helloResult.Success || helloResult.Response is null)
        {
            var detail = helloResult.Detail;
            DownloadQueue?.TvSession.ReportStatus($"TV: {detail}");
            AppendTvSetupProgressLog(detail);
            AlertLocalized(
                $"Không thể xác nhận kết nối với bridge trên TV.\nHãy kiểm tra PIN, Bridge Port, hoặc mở lại PS5 Capture TV.\n{detail}",
                $"Could not confirm the TV bridge connection.\nCheck PIN, Bridge Port, or reopen PS5 Capture TV.\n{detail}",
                title: LocalizedText("Kết nối TV thất bại", "TV Connection Failed"));
            return;
        }

        var helloMessage = LocalizedText(
            $"Đã kết nối tới TV {helloResult.Response.current_app_version} ({helloResult.Response.bridge_protocol})",
            $"Connected to TV {helloResult.Response.current_app_version} ({helloResult.Response.bridge_protocol})");
        DownloadQueue?.TvSession.ReportStatus(helloMessage);
        AppendTvSetupProgressLog(helloMessage);

        var pushResult = await _tvBridgeClientService.PushCurrentTextAsync();
        if (!pushResult.Success)
        {
            var detail = LocalizedText(
                $"Lỗi đẩy cấu hình TV: {pushResult.Detail}",
                $"TV configuration push failed: {pushResult.Detail}");
            var latestTvState = await _lanBridgeService.GetStateAsync();
            var screenSizeBlocked = TvOperationResultClassification.IsScreenSizeCalibrationBlocking(
                pushResult,
                latestTvState.ScreenSizeMenuVerified,
                latestTvState.ScreenSizeCalibrationBlockedAtUtc);
            // The screen-size alert is shown once for each blocked timestamp; later failures with
            // the same timestamp only update the status text.
            if (screenSizeBlocked && LastScreenSizeNoticeUtc != latestTvState.ScreenSizeCalibrationBlockedAtUtc)
            {
                LastScreenSizeNoticeUtc = latestTvState.ScreenSizeCalibrationBlockedAtUtc;
                detail = LocalizedText(
                    "TV chưa xác nhận menu kích thước màn hình thật. Ứng dụng chưa lưu kích thước mẫu, keyboard, tọa độ, hoặc menu.",
                    "TV real screen-size menu was not verified. The app did not save sample size, keyboard, coordinates, or menu.");
                AlertLocalized(
                    "TV chưa xác nhận menu kích thước màn hình thật. Ứng dụng chưa lưu kích thước mẫu, keyboard, tọa độ, hoặc menu.",
                    "TV real screen-size menu was not verified. The app did not save sample size, keyboard, coordinates, or menu.",
                    title: LocalizedText("Cần kết nối TV", "TV Connection Needed"));
            }
            DownloadQueue?.TvSession.ReportStatus(detail);
            AppendTvSetupProgressLog(detail);
            return;
        }

        var okMessage = LocalizedText(
            $"Đã gửi thông tin kết nối tới TV {device.IpAddress}",
            $"Sent connection info to TV {device.IpAddress}");
        DownloadQueue?.TvSession.ReportStatus(okMessage);
        AppendTvSetupProgressLog(okMessage);
    }

    private void TvSavedDeviceCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        DownloadQueue?.TvSession.OnSavedDeviceSelectionChanged();
    }

    private void TvAutoLaunchOnStart_Changed(object sender, RoutedEventArgs e)
    {
        DownloadQueue?.TvSession.OnAutoLaunchOnStartChanged();
    }

    private void ToggleTvOnboardingGuide_Click(object sender, RoutedEventArgs e)
    {
        DownloadQueue?.TvSession.ToggleOnboardingGuide();
    }

    private async void LanConfig_LostFocus(object sender, RoutedEventArgs e)
    {
        DownloadQueue?.ServerManager.ApplyLanConfig();
    }

    private void LanPinBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        DownloadQueue?.ServerManager.OnLanPinChanged();
    }

    private async void ToggleLanServer_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The playback size is passed only for a capture-card source with a preview stage;
            // otherwise both dimensions are null.
            var bounds = LivePreviewStage != null && IsCaptureCardSourceSelected()
                ? GetLiveCaptureCardPlaybackRect()
                : Int32Rect.Empty;
            await ToggleLanServerFromButtonAsync(
                bounds.IsEmpty ? null : bounds.Width,
                bounds.IsEmpty ? null : bounds.Height);
            await RefreshLanStateAsync();
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(LocalizedException("mainWindow.tvApp.toggleFailed", ex), LocalizedText("Bridge TV", "TV Bridge"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void FixWindowsFirewall_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.Button button)
        {
            return;
        }

        await RunWithButtonEffectAsync(button, async () =>
        {
            try
            {
                var state = await _lanBridgeService.GetStateAsync();
                // The port comes from the current bridge state, so the firewall rule matches the
                // port the bridge uses.
                var port = state.Port;
                await FirewallPermissionService.EnsureDenyUdpProbeAsync(HermesService.ModuleRoot, port);
                AlertLocalized($"Đã mở công Windows Firewall cho PS5 Subtitle TV (UDP {port}).", $"Opened Windows Firewall for PS5 Subtitle TV (UDP {port}).");
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message, LocalizedText("Sửa tường lửa", "Firewall Repair"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        });
    }

    private void CopyLanUrl_Click(object sender, RoutedEventArgs e)
    {
        DownloadQueue?.ServerManager.CopyLanUrl();
    }

    private void CopyObsUrl_Click(object sender, RoutedEventArgs e)
    {
        DownloadQueue?.ServerManager.CopyObsUrl();
    }

    private async void SendLanTestSubtitle_Click(object sender, RoutedEventArgs e)
    {
        var text = TvTargetIpBox.Text.Trim();
        // The target is saved only when the box holds a parsable IP address; an empty or invalid
        // entry skips saving but still sends the test.
        if (!string.IsNullOrWhiteSpace(text) && System.Net.IPAddress.TryParse(text, out _))
        {
            var saveResult = await _lanBridgeService.UpsertDeviceAsync(text, productionDelayMs: GetSelectedProductionDelayMs());
            // A failed save stops the test push, so the test never goes to an address that was not
            // stored.
            if (!saveResult.Success)
            {
                PlayerStatus.Text = LocalizedText(
                    $"Không lưu được TV target IP: {saveResult.Detail}",
                    $"Failed to save TV target IP: {saveResult.Detail}");
                AlertLocalized(
                    $"Không lưu được TV target IP.\n{saveResult.Detail}",
                    $"Failed to save TV target IP.\n{saveResult.Detail}",
                    title: LocalizedText("Lưu TV thất bại", "TV Save Failed"));
                return;
            }
            await RefreshLanStateAsync();
        }

        // The local time is included so each test subtitle differs and can be recognised on the
        // TV.
        await PushHermesBridgeToClientsAsync($"Test ({DateTimeOffset.Now:HH:mm:ss})");
    }
}
