/*
 * Routes WPF events from the main window's pages to controllers reached through the Overlay,
 * ScreenText, ConnectionPage, ApiKeys, Speech and TvCompanion properties. Most handlers use a
 * null-conditional call, so an event raised before its controller is assigned does nothing. The
 * async handlers are async void and await one controller task. Several of them disable their
 * button for the duration of that task and re-enable it in a finally block. Some then call
 * UpdateContextualVisibility or UpdateTtsContextualVisibility so the page reflects the new state.
 * The one handler with its own logic rewrites a pasted API key into the text box itself and
 * applies it again 150 ms later.
 */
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
using PS5Translator.Windows.Modules.LiveSessionAndCapture;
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
    /// <summary>
    /// Only checks the matching jump toggle and does nothing else. The null check covers a click
    /// that arrives before the named element is connected.
    /// </summary>
    private void JumpToAppearance_Click(object sender, RoutedEventArgs e)
    {
        if (JumpAppearanceButton != null)
        {
            JumpAppearanceButton.IsChecked = true;
        }
    }

    /// <summary>
    /// Follows the same pattern as the appearance jump, for the TTS toggle; the models jump below
    /// does the same.
    /// </summary>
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

    /// <summary>
    /// The previous and next buttons differ only in the step passed, -1 here and +1 in the next
    /// handler. Both pass true as the second argument.
    /// </summary>
    private void SidebarTipPrev_Click(object sender, RoutedEventArgs e)
    {
        Overlay?.PipelineAndLogs.AdvanceRotation(-1, true);
    }

    private void SidebarTipNext_Click(object sender, RoutedEventArgs e)
    {
        Overlay?.PipelineAndLogs.AdvanceRotation(1, true);
    }

    /// <summary>
    /// Entering the card passes true and leaving it passes false. The card's auto-switch state
    /// therefore follows the hover, and each enter is paired with a leave.
    /// </summary>
    private void SidebarQuickTipCard_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
    {
        Overlay?.PipelineAndLogs.SetAutoSwitch(true);
    }

    private void SidebarQuickTipCard_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
    {
        Overlay?.PipelineAndLogs.SetAutoSwitch(false);
    }

    private void SidebarTipAction_Click(object sender, RoutedEventArgs e)
    {
        Overlay?.PipelineAndLogs.TryRefreshLiveState();
    }

    private void HomeSubTab_Checked(object sender, RoutedEventArgs e)
    {
        Overlay?.PipelineAndLogs.UpdatePanelVisibility();
    }

    /// <summary>
    /// The source handlers below run on every selection change or radio check. Any of these events
    /// that fires before Overlay is assigned is dropped by the null-conditional call.
    /// </summary>
    private void SourceModeCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        Overlay?.DesktopOverlay.HandleSourceChanged();
    }

    private void PrimaryPlayMode_Checked(object sender, RoutedEventArgs e)
    {
        Overlay?.DesktopOverlay.RestoreLastPcSource();
    }

    private void PcMethodRadio_Checked(object sender, RoutedEventArgs e)
    {
        Overlay?.DesktopOverlay.SyncSourceSelectionFromRadios();
    }

    private void HideDesktopOverlay_Changed(object sender, RoutedEventArgs e)
    {
        Overlay?.DesktopOverlay.ApplySourceSelection();
    }

    /// <summary>
    /// Each change event triggers one save, so toggling several settings writes the settings
    /// several times.
    /// </summary>
    private void GeneralSettings_Changed(object sender, RoutedEventArgs e)
    {
        Overlay?.DesktopOverlay.SaveSettings();
    }

    /// <summary>
    /// Runs every time the drop-down opens, before the user picks an entry, so the list is rebuilt
    /// at that moment.
    /// </summary>
    private void WindowListCombo_DropDownOpened(object sender, EventArgs e)
    {
        Overlay?.PipelineAndLogs.RefreshWindowsQuietly();
    }

    private void WindowListCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        Overlay?.PipelineAndLogs.OnWindowSelectionChanged();
    }

    private void RefreshWindows_Click(object sender, RoutedEventArgs e)
    {
        Overlay?.PipelineAndLogs.ResetAndRefreshWindows(true, true);
    }

    /// <summary>
    /// An exception from the awaited call is not caught here. Because this is an async void
    /// handler, it surfaces on the WPF dispatcher and the visibility update is skipped.
    /// </summary>
    private async void RefreshCaptureCards_Click(object sender, RoutedEventArgs e)
    {
        // The live-session controller enumerates the capture cards again and fills its device
        // list.
        if (Overlay != null)
        {
            await Overlay.PipelineAndLogs.StartSessionAsync(true);
        }
        // Runs after the await finishes, and also when Overlay is null, so the visible controls
        // follow the refreshed device state.
        UpdateContextualVisibility();
    }

    private void ToggleBorderless_Click(object sender, RoutedEventArgs e)
    {
        // Passes PlayModeCombo's selected index, which WPF reports as -1 when nothing is selected.
        Overlay?.PipelineAndLogs.CloseOtherWindows(PlayModeCombo.SelectedIndex);
    }

    private void LiveAudioSpeak_Changed(object sender, RoutedEventArgs e)
    {
        Overlay?.PipelineAndLogs.ApplyAudioOptions();
    }

    /// <summary>
    /// An early return when Overlay is null leaves the visibility untouched, because
    /// UpdateContextualVisibility is never reached.
    /// </summary>
    private async void StartStop_Click(object sender, RoutedEventArgs e)
    {
        if (Overlay == null)
        {
            return;
        }

        // Settings are written first, so a start reads the current choices.
        Overlay.DesktopOverlay.SaveSettings();
        // The live-session controller starts the chosen source (game window, monitor, capture
        // card, Remote Play or TV) with its overlay, or stops what runs; a failed start leaves the
        // window idle and shows its error.
        await Overlay.PipelineAndLogs.StopAndReportAsync();
        // Runs only after the awaited call completes, so the visible controls match the resulting
        // running or idle state.
        UpdateContextualVisibility();
    }

    private async void GameDictCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Ignores selections made while the UI settings are being loaded, so programmatic
        // changes do not reload the dictionary.
        if (Overlay == null || !IsLoaded || Overlay.DesktopOverlay.IsLoadingUiSettings) return;

        // The controller applies the selected dictionary entry (nothing for an unknown kind).
        await Overlay.PipelineAndLogs.ApplySelectedDictionaryAsync();
    }

    private async void ScanDictionaries_Click(object sender, RoutedEventArgs e)
    {
        // The dictionary folders are scanned again and the count of entries is reported.
        if (Overlay != null)
        {
            await Overlay.PipelineAndLogs.LoadDictionaryAsync();
        }
    }

    private void ToggleDictTools_Click(object sender, RoutedEventArgs e)
    {
        Overlay?.PipelineAndLogs.ToggleDictTools();
    }

    private async void LoadDictionary_Click(object sender, RoutedEventArgs e)
    {
        // An explicit reload applies the selected entry again (nothing is loaded when no entry is
        // selected).
        if (Overlay != null)
        {
            await Overlay.PipelineAndLogs.ApplySelectedDictionaryAsync();
        }
    }

    private void ValidateDictionary_Click(object sender, RoutedEventArgs e)
    {
        Overlay?.PipelineAndLogs.BrowseAndValidateDictionary();
    }

    private void TestDictLookup_Click(object sender, RoutedEventArgs e)
    {
        Overlay?.PipelineAndLogs.RunDictionaryLookup();
    }

    /// <summary>
    /// The layout combo change only forwards to the controller; it passes nothing from the event
    /// arguments.
    /// </summary>
    private void OcrLayoutMode_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        Overlay?.PipelineAndLogs.ApplySettings();
    }

    private void SwitchInstantPacing_Click(object sender, RoutedEventArgs e)
    {
        Overlay?.PipelineAndLogs.StopSession();
    }

    private void DismissTypewriterNotice_Click(object sender, RoutedEventArgs e)
    {
        Overlay?.PipelineAndLogs.HideOverlay();
    }

    private void OcrFilterSettings_Changed(object sender, RoutedEventArgs e)
    {
        Overlay?.PipelineAndLogs.RefreshFilterUi();
    }

    /// <summary>
    /// The brute-force checkbox and its step control share the same call, so either change applies
    /// the filters and settings together.
    /// </summary>
    private void OcrBruteForce_Changed(object sender, RoutedEventArgs e)
    {
        Overlay?.PipelineAndLogs.ApplyFiltersAndSettings();
    }

    private void OcrBruteForceStep_Changed(object sender, RoutedEventArgs e)
    {
        Overlay?.PipelineAndLogs.ApplyFiltersAndSettings();
    }

    private void CopyLogItem_Click(object sender, RoutedEventArgs e)
    {
        Overlay?.PipelineAndLogs.OnCopyButtonClick(sender);
    }

    private void OpenLogFolder_Click(object sender, RoutedEventArgs e)
    {
        Overlay?.PipelineAndLogs.OpenOutputFolder();
    }

    private void ClearLiveLog_Click(object sender, RoutedEventArgs e)
    {
        Overlay?.PipelineAndLogs.ClearLog();
    }

    private void ClearTmCache_Click(object sender, RoutedEventArgs e)
    {
        Overlay?.PipelineAndLogs.StartSession();
    }

    /// <summary>
    /// When ConnectionPage is null the handler returns before the button is disabled, so the button
    /// keeps its enabled state.
    /// </summary>
    private async void ChiakiAction_Click(object sender, RoutedEventArgs e)
    {
        if (ConnectionPage == null)
        {
            return;
        }

        // Disabled during launch so repeated clicks cannot start several connections; the finally
        // block always re-enables it.
        ChiakiActionButton.IsEnabled = false;
        try
        {
            // Wakes the paired PS5 and opens the Remote Play session; the pairing controller shows
            // its progress in the PS5 status line.
            await ConnectionPage.RemotePlay.AutoWakeAsync();
        }
        catch (Exception ex)
        {
            // LocalizedText receives two versions of the message, and the exception text is
            // embedded in both. If Overlay is null, the error is not shown anywhere.
            Overlay?.PipelineAndLogs.SetStatus(LocalizedText($"Lỗi khi khởi động Remote Play: {ex.Message}", $"Failed to start Remote Play: {ex.Message}"), LiveSessionStatusTone.Error);
        }
        finally
        {
            ChiakiActionButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Unlike the Remote Play handler, there is no early return here. The button always shows the
    /// updating label and is restored, even when ConnectionPage is null.
    /// </summary>
    private async void ChiakiUpdate_Click(object sender, RoutedEventArgs e)
    {
        ChiakiUpdateButton.IsEnabled = false;
        // The previous content is kept so the finally block restores whatever label was there
        // before, including when the import throws.
        var originalContent = ChiakiUpdateButton.Content;
        ChiakiUpdateButton.Content = LocalizedText("Đang Update...", "Updating...");

        try
        {
            // The consoles registered in the Chiaki client's settings are imported again; they
            // replace the saved pairings.
            if (ConnectionPage != null)
            {
                await ConnectionPage.PairingPanel.LoadRegisteredConsolesAsync();
            }
        }
        catch (Exception ex)
        {
            Overlay?.PipelineAndLogs.SetStatus(LocalizedText($"Lỗi Update Chiaki: {ex.Message}", $"Chiaki update failed: {ex.Message}"), LiveSessionStatusTone.Error);
        }
        finally
        {
            ChiakiUpdateButton.IsEnabled = true;
            ChiakiUpdateButton.Content = originalContent;
        }
    }

    private void OpenChiakiGithub_Click(object sender, RoutedEventArgs e)
    {
        Overlay?.RoiAndMenu.OpenExternalLink();
    }

    private void ConvertPsnId_Click(object sender, RoutedEventArgs e)
    {
        Overlay?.RoiAndMenu.ApplyBitrateInput();
    }

    private void SelectRoi_Click(object sender, RoutedEventArgs e)
    {
        Overlay?.RoiAndMenu.SelectSubtitleRoi();
    }

    private void QuickTranslate_Click(object sender, RoutedEventArgs e)
    {
        Overlay?.RoiAndMenu.RunOcrTranslationAsync();
    }

    /// <summary>
    /// The menu header text selects the action. A header of "Multi" matches the second comparison
    /// whatever the language, because both of its variants are identical. When MenuStatusText is
    /// null, header is null and the handler falls through to toggling the popup.
    /// </summary>
    private void TranslateMenu_Click(object sender, RoutedEventArgs e)
    {
        var header = MenuStatusText?.Text;
        if (header == LocalizedText("Đa vùng", "Multi ROI") || header == LocalizedText("Multi", "Multi"))
        {
            // The task is discarded and not awaited, so the handler returns at once and does not
            // observe any exception the task raises. The return keeps the popup from toggling in
            // this case.
            _ = Overlay?.RoiAndMenu.RunFullScreenMenuTranslateAsync();
            return;
        }
        if (ArModePopup != null)
        {
            ArModePopup.IsOpen = !ArModePopup.IsOpen;
        }
    }

    /// <summary>
    /// Closes the popup before the translation starts, so it is not left open over the screen being
    /// translated.
    /// </summary>
    private void MainRunMenuTranslateNow_Click(object sender, RoutedEventArgs e)
    {
        if (ArModePopup != null) ArModePopup.IsOpen = false;
        _ = Overlay?.RoiAndMenu.RunFullScreenMenuTranslateAsync();
    }

    /// <summary>
    /// Escape closes the popup only while it is open. Marking the key handled stops the bubbling
    /// KeyDown from acting on it. When the popup is closed, Escape passes through untouched.
    /// </summary>
    private void MainScreenArModePopup_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Escape && ArModePopup?.IsOpen == true)
        {
            ArModePopup.IsOpen = false;
            e.Handled = true;
        }
    }

    /// <summary>
    /// The popup closes first, even when the tag turns out to be unusable.
    /// </summary>
    private void MainScreenArMode_Click(object sender, RoutedEventArgs e)
    {
        if (ArModePopup != null)
        {
            ArModePopup.IsOpen = false;
        }
        if (sender is FrameworkElement fe)
        {
            string? tagStr = fe.Tag as string;
            // The tag must be a non-empty integer string. For example, tag "2" gives modeInt 2,
            // which is cast to the enum value numbered 2. A missing or non-numeric tag sets no
            // mode.
            if (!string.IsNullOrEmpty(tagStr) && int.TryParse(tagStr, out int modeInt))
            {
                // The cast accepts any integer, so the tag values in the markup must match the
                // enum's numbers. The mode is set with true and the source label "main_topbar".
                ScreenText?.Controller.SetMode((PS5Translator.Core.Modules.ScreenAr.ScreenArOperationMode)modeInt, true, "main_topbar");
            }
        }
    }

    private void OpenGamePlayer_Click(object sender, RoutedEventArgs e)
    {
        Overlay?.RoiAndMenu.ShowGamePlayer(GamePlayerMode.Windowed, true);
    }

    private void OpenCapturePlayer_Click(object sender, RoutedEventArgs e)
    {
        Overlay?.RoiAndMenu.ShowPlayerForCaptureCard();
    }

    private void CaptureCardSetting_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        Overlay?.RoiAndMenu.ReadCaptureCardProfileFromUi();
    }

    private void CaptureCardReset_Click(object sender, RoutedEventArgs e)
    {
        Overlay?.RoiAndMenu.ResetCaptureCardToDefaults();
    }

    /// <summary>
    /// Disabling the button prevents a second reconnect from starting while one is awaited.
    /// </summary>
    private async void CaptureCardApplyReconnect_Click(object sender, RoutedEventArgs e)
    {
        CaptureCardApplyReconnectButton.IsEnabled = false;
        try
        {
            // The capture-card profile is saved; a running capture card is handed over again with
            // it (the controller stops the old stream before the new one opens the device).
            if (Overlay != null)
            {
                await Overlay.RoiAndMenu.ReconnectStreamAsync();
            }
        }
        finally
        {
            CaptureCardApplyReconnectButton.IsEnabled = true;
        }
        // This line sits after the finally block, so it runs only when the awaited call does not
        // throw. On an exception the button is re-enabled but the visibility update is skipped.
        UpdateContextualVisibility();
    }

    /// <summary>
    /// SizeChanged fires for every layout size change, including each step of a window resize, so
    /// the refresh can run many times in a row.
    /// </summary>
    private void LivePreviewStage_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        Overlay?.DesktopOverlay.RefreshIfRunning();
    }

    private void TvLivePreviewStage_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        TvCompanion?.DeviceController.RefreshIfAllowed();
    }

    /// <summary>
    /// UpdateContextualVisibility is passed as a delegate, letting the controller call back into
    /// the window when it has applied the change.
    /// </summary>
    private void OverlayModeCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        Overlay?.DesktopOverlay.ApplyHistorySettings(UpdateContextualVisibility);
    }

    private void OverlaySettings_Changed(object sender, RoutedEventArgs e)
    {
        Overlay?.DesktopOverlay.RefreshSliderLabels(UpdateContextualVisibility);
    }

    private void CalibrateCaptureViewport_Click(object sender, RoutedEventArgs e)
    {
        Overlay?.DesktopOverlay.SelectRoi();
    }

    private void TestOverlay_Click(object sender, RoutedEventArgs e)
    {
        Overlay?.DesktopOverlay.ToggleSampleSubtitle();
    }

    private void ToggleMoveOverlay_Click(object sender, RoutedEventArgs e)
    {
        Overlay?.DesktopOverlay.ToggleSampleMode();
    }

    private void ToggleAutoAlignOverlay_Click(object sender, RoutedEventArgs e)
    {
        Overlay?.DesktopOverlay.ToggleAutoAlign();
    }

    /// <summary>
    /// PreviewTextInput tunnels before the text is inserted. The filter receives the event
    /// arguments and can mark them handled, which blocks a non-digit character from reaching the
    /// box.
    /// </summary>
    private void OverlayBottomMarginBox_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
    {
        Overlay?.DesktopOverlay.FilterDigitsInput(e);
    }

    /// <summary>
    /// Runs on every text change, including each keystroke, so the margin is committed repeatedly
    /// while the user types.
    /// </summary>
    private void OverlayBottomMarginBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        Overlay?.DesktopOverlay.CommitBottomMargin();
    }

    /// <summary>
    /// Leaving the box restores its text from the controller, so an incomplete entry does not stay
    /// on screen.
    /// </summary>
    private void OverlayBottomMarginBox_LostFocus(object sender, RoutedEventArgs e)
    {
        Overlay?.DesktopOverlay.RestoreBottomMarginText();
    }

    private void OverlayBottomMarginBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        Overlay?.DesktopOverlay.HandleBottomMarginKey(e);
    }

    private void ResetOverlayPos_Click(object sender, RoutedEventArgs e)
    {
        Overlay?.DesktopOverlay.ResetOverlayDefaults();
    }

    /// <summary>
    /// The API key handlers pass sender where one controller serves several boxes and buttons, and
    /// use it to tell which control raised the event.
    /// </summary>
    private void PrimaryProvider_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        ApiKeys?.HandleProviderChanged();
    }

    private void AiField_Changed(object sender, RoutedEventArgs e)
    {
        ApiKeys?.RefreshIfReady();
    }

    private async void AddApiKey_Click(object sender, RoutedEventArgs e)
    {
        if (ApiKeys != null)
        {
            await ApiKeys.OnActionClickAsync(sender);
        }
    }

    private async void AddApiKeyBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Enter in a key box submits its text for the provider named by the box's tag.
        if (ApiKeys != null)
        {
            await ApiKeys.OnKeyDownAsync(sender, e);
        }
    }

    /// <summary>
    /// Takes over the paste entirely. The default paste command is cancelled first, so when the
    /// clipboard holds no string data, the return below leaves the box unchanged.
    /// </summary>
    private async void OnApiKeyBoxPasting(object sender, DataObjectPastingEventArgs e)
    {
        if (sender is not System.Windows.Controls.TextBox textBox) return;

        e.CancelCommand();
        
        var pastedText = e.DataObject.GetData(typeof(string)) as string ?? string.Empty;
        if (string.IsNullOrEmpty(pastedText)) return;

        int selectionStart = textBox.SelectionStart;
        int selectionLength = textBox.SelectionLength;
        string currentText = textBox.Text;

        // The pasted text replaces the current selection. For example, text "abcd" with
        // SelectionStart 1 and SelectionLength 2, pasting "XY", gives "a" + "XY" + "d" = "aXYd"
        // with the caret at 3.
        string newText = currentText.Substring(0, selectionStart) + pastedText + currentText.Substring(selectionStart + selectionLength);
        
        textBox.Text = newText;
        textBox.SelectionStart = selectionStart + pastedText.Length;
        textBox.SelectionLength = 0;

        // The continuation resumes on the UI thread through WPF's synchronization context, so the
        // text box can be touched again after the delay.
        await Task.Delay(150);
        
        // If anything changed the text during the 150 ms, including the user typing, newText and
        // the caret position are written back over it.
        if (textBox.Text != newText)
        {
            textBox.Text = newText;
            textBox.SelectionStart = selectionStart + pastedText.Length;
            textBox.SelectionLength = 0;
        }
    }

    /// <summary>
    /// Runs for every text change in a key box, including the programmatic assignments made by the
    /// paste handler.
    /// </summary>
    private void AddApiKeyBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        ApiKeys?.UpdatePlaceholder(sender);
    }

    private async void RemoveApiKey_Click(object sender, RoutedEventArgs e)
    {
        if (ApiKeys != null)
        {
            await ApiKeys.OnRemoveClickAsync(sender);
        }
    }

    private async void SaveAiKeys_Click(object sender, RoutedEventArgs e)
    {
        if (ApiKeys != null)
        {
            await ApiKeys.ReloadAndReportAsync();
        }
    }

    private void PronounSettings_Changed(object sender, RoutedEventArgs e)
    {
        ApiKeys?.SyncToggleSettings();
    }

    private void OpenLearnedPronounsFolder_Click(object sender, RoutedEventArgs e)
    {
        ApiKeys?.OpenKeysFolder();
    }

    private void TtsSettings_Changed(object sender, RoutedEventArgs e)
    {
        Speech?.Panel.RefreshSliderLabels();
    }

    private void TtsRouteTv_Changed(object sender, RoutedEventArgs e)
    {
        Speech?.Panel.RefreshSliderLabels();
    }

    /// <summary>
    /// The speech panel updates its checkboxes before the overlay state is reset. The two calls are
    /// independent, so either can run when the other controller is missing.
    /// </summary>
    private void VoiceOnlyHideSubtitles_Changed(object sender, RoutedEventArgs e)
    {
        Speech?.Panel.UpdateCheckboxStates();
        Overlay?.DesktopOverlay.ResetOverlayState();
    }

    private async void InstallVieNeu_Click(object sender, RoutedEventArgs e)
    {
        // The speech panel installs the VieNeu voices (Offline engine, Normal tier); it reports
        // progress and failures in its status line and reloads the voice list afterwards.
        if (Speech != null)
        {
            await Speech.Panel.UpdateEngineAsync();
        }
        // Runs after the install call finishes, and also when Speech is null, so the TTS page
        // shows controls for the current install state.
        UpdateTtsContextualVisibility();
    }

    private async void InstallPiper_Click(object sender, RoutedEventArgs e)
    {
        // The same for the Piper engine (the panel's Neural engine).
        if (Speech != null)
        {
            await Speech.Panel.RunInstallAsync();
        }
        UpdateTtsContextualVisibility();
    }

    /// <summary>
    /// The voice preview button and the test button make the same call.
    /// </summary>
    private void PreviewSpecificVoice_Click(object sender, RoutedEventArgs e)
    {
        Speech?.Panel.ApplyChanges();
    }

    private void VoiceEnableToggle_Changed(object sender, RoutedEventArgs e)
    {
        Speech?.Panel.OnVoiceToggled(sender);
    }

    private void TestTts_Click(object sender, RoutedEventArgs e)
    {
        Speech?.Panel.ApplyChanges();
    }

    private void StopTts_Click(object sender, RoutedEventArgs e)
    {
        Speech?.Panel.ClearEngineSettings();
    }

    private void TvSettings_Changed(object sender, RoutedEventArgs e)
    {
        TvCompanion?.DeviceController.UpdateSliderLabels();
    }

    /// <summary>
    /// RoutedPropertyChangedEventArgs&lt;double&gt; fires for each value change, so dragging the
    /// slider saves the profile at every step.
    /// </summary>
    private void TvLayoutSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        TvCompanion?.DeviceController.SaveCurrentProfile();
    }

    private void ResetTvGameAlign_Click(object sender, RoutedEventArgs e)
    {
        TvCompanion?.DeviceController.ReportProfileStatus();
    }

    private void ResetTvRoi_Click(object sender, RoutedEventArgs e)
    {
        TvCompanion?.DeviceController.ResetRoi();
    }

    private void OpenTvInstaller_Click(object sender, RoutedEventArgs e)
    {
        // All three arguments passed to the connection call are null.
        TvCompanion?.ServerManager.ConnectToTv(null, null, null);
    }

    private async void LaunchTvApp_Click(object sender, RoutedEventArgs e)
    {
        if (TvCompanion != null)
        {
            await TvCompanion.TvSession.ReconnectLastAsync();
        }
    }

    private async void OpenLanTvPicker_Click(object sender, RoutedEventArgs e)
    {
        // The TV controller shows the LAN picker (discovered and saved TVs), selects the chosen TV
        // and pairs it, reporting each step in the TV status line.
        if (TvCompanion != null)
        {
            await TvCompanion.TvSession.ScanForTvsAsync();
        }
    }

    private void TvSavedDeviceCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        TvCompanion?.TvSession.OnSelectedTvChanged();
    }

    private void TvAutoLaunchOnStart_Changed(object sender, RoutedEventArgs e)
    {
        TvCompanion?.TvSession.OnAutoLaunchToggled();
    }

    private void ToggleTvOnboardingGuide_Click(object sender, RoutedEventArgs e)
    {
        TvCompanion?.TvSession.RecordPanelVisibility();
    }

    /// <summary>
    /// Runs each time a LAN field loses focus, whether or not its text changed.
    /// </summary>
    private async void LanConfig_LostFocus(object sender, RoutedEventArgs e)
    {
        if (TvCompanion != null)
        {
            await TvCompanion.ServerManager.ApplyPinChangeAsync();
        }
    }

    private void LanPinBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        TvCompanion?.ServerManager.UpdateHelpTextVisibility();
    }

    /// <summary>
    /// Only exceptions from the awaited call are caught. They are shown in a warning message box
    /// whose caption is localized.
    /// </summary>
    private async void ToggleLanServer_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The LAN panel stops a running server or starts it with the port and PIN of its
            // fields, then refreshes the client count.
            if (TvCompanion != null)
            {
                await TvCompanion.ServerManager.ShutdownServerAsync();
            }
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(ex.Message, LocalizedText("Bridge TV", "TV Bridge"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// The handler disables the clicked button taken from sender rather than a named field, so it
    /// works for any button wired to it. Any other sender type does nothing.
    /// </summary>
    private async void FixWindowsFirewall_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.Button button)
        {
            return;
        }

        // The button stays disabled while the firewall rule for the server's port is checked and
        // added.
        button.IsEnabled = false;
        try
        {
            if (TvCompanion != null)
            {
                await TvCompanion.ServerManager.VerifyConnectionAsync();
            }
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(ex.Message, LocalizedText("Sửa tường lửa", "Firewall Repair"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            button.IsEnabled = true;
        }
    }

    /// <summary>
    /// Neither copy handler reads sender or the event data; both make a call with no arguments.
    /// </summary>
    private void CopyLanUrl_Click(object sender, RoutedEventArgs e)
    {
        TvCompanion?.ServerManager.ValidateManualIp();
    }

    private void CopyObsUrl_Click(object sender, RoutedEventArgs e)
    {
        TvCompanion?.ServerManager.ValidatePinField();
    }

    private async void SendLanTestSubtitle_Click(object sender, RoutedEventArgs e)
    {
        // The LAN panel starts the server when needed and sends the sample subtitles to the
        // connected clients (or prompts an outdated TV to update).
        if (TvCompanion != null)
        {
            await TvCompanion.ServerManager.BroadcastSubtitlesAsync();
        }
    }
}
