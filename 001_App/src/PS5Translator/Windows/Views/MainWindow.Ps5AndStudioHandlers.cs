/*
 * Routes the main window's WPF events and setup-wizard calls to feature modules held on the
 * window: Overlay, ConnectionPage, CatalogPresenter, ApiKeys, Studio, Speech, TvCompanion, Updates
 * and FeatureTour. Most members are null-conditional pass-throughs that do nothing, or return a
 * neutral default, when their module is absent. PS5 pairing runs in a fixed order: import the
 * Chiaki config, register with the console PIN, then refresh the pairing summary, save overlay
 * settings and refresh the native bridge status. Paid PS5 actions first pass
 * Updates.CheckEntitlementOrPrompt. The Studio region forwards preset, game-rule, speaker and
 * glossary edits, and the TTS region confirms each uninstall before calling Speech.Panel and
 * logging failures.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Win32;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using PS5Translator.Core.RemotePlay;
using PS5Translator.Core.Text;
using PS5Translator.Core.Translation;
using PS5Translator.Windows.Modules.ApiKeysAndRouting;

namespace PS5Translator.Windows.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// persist is forwarded unchanged to the hotkey module; conflicts are only announced when a
    /// caller asks for it, since announceConflict defaults to false.
    /// </summary>
    private void ApplyAndRefreshWindowsHotkeys(bool persist, bool announceConflict = false) => Overlay?.Hotkeys.RegisterAndReport(persist, announceConflict);

    /// <summary>
    /// By default, cancelling a recording also resumes the registered hotkeys.
    /// </summary>
    private void CancelHotkeyRecording(bool resumeHotkeys = true) => Overlay?.Hotkeys.CancelRecording(resumeHotkeys);

    private void ModelsSubTab_Checked(object sender, RoutedEventArgs e) => Overlay?.Hotkeys.RefreshSectionVisibility();

    private void HotkeyRecordBtn_Click(object sender, RoutedEventArgs e) => Overlay?.Hotkeys.OnRecordButtonClick(sender);

    private void HotkeyClearBtn_Click(object sender, RoutedEventArgs e) => Overlay?.Hotkeys.OnResetButtonClick(sender);

    private void ResetHotkeys_Click(object sender, RoutedEventArgs e) => Overlay?.Hotkeys.ResetToDefaults();

    private void ScheduleFirstRunOnboardingCheck() => Overlay?.Onboarding.ScheduleStartupCheck();

    /// <summary>
    /// When Overlay is absent, Smart TV mode falls back to the radio button or combo index 4.
    /// </summary>
    internal bool IsSmartTvModeSelected() => Overlay?.Onboarding.IsMenuTabSelected() ?? (SmartTvRadio?.IsChecked==true || PlayModeCombo?.SelectedIndex==4);

    /// <summary>
    /// PS5 mode means Smart TV is not selected and the play-mode combo sits at index 1 or 3. A
    /// missing combo gives a null index, which matches neither, so the result is false.
    /// </summary>
    internal bool IsPs5ModeSelected()
    {
        // Smart TV is checked first, so it wins even when the combo is at index 1 or 3.
        if (IsSmartTvModeSelected()) return false;
        return PlayModeCombo?.SelectedIndex is 1 or 3;
    }

    internal void ApplyPlayModeFromWizard(bool isPs5Flow, bool displayOnSmartTv = true) => Overlay?.Onboarding.OpenTourSection(isPs5Flow, displayOnSmartTv);

    /// <summary>
    /// Reports not connected when the catalog presenter has not been created.
    /// </summary>
    internal bool IsPsnPresenceConnected() => CatalogPresenter?.Presence.GetSnapshot().IsConnected ?? false;

    /// <summary>
    /// Empty string when there is no presenter, so callers can compare without a null check.
    /// </summary>
    internal string GetPsnPresenceOnlineId() => CatalogPresenter?.Presence.GetSnapshot().OnlineId ?? string.Empty;

    internal bool IsRemotePlayAccountSameAsMainPsn(string accountIdBase64, out string mainOnlineId)
    {
        // The out value must be assigned even when CatalogPresenter is null and the call is skipped, so it
        // starts as empty and keeps that value in that case.
        mainOnlineId = string.Empty;
        // When the presenter exists, TryGetOnlineId overwrites the empty default through the out
        // argument; otherwise the method returns false with the empty id.
        return CatalogPresenter?.Presence.TryGetOnlineId(accountIdBase64, out mainOnlineId) ?? false;
    }

    internal bool ShowPsnPresenceFromWizard(Window wizardOwner, bool showAsNudge)
        => CatalogPresenter?.ShowPsnModal(wizardOwner, showAsNudge) ?? false;

    /// <summary>
    /// Zero keys is reported when the API-key module is absent.
    /// </summary>
    internal int GetProviderKeyCount(string providerId) => ApiKeys?.CountKeys(providerId) ?? 0;

    /// <summary>
    /// Requires ApiKeys to be set; there is no fallback collection here, unlike the neighbouring
    /// key methods.
    /// </summary>
    internal System.Collections.ObjectModel.ObservableCollection<PS5Translator.Windows.Modules.ApiKeysAndRouting.ApiKeyItemVm> GetWizardKeyItems(string providerId)
        => ApiKeys!.GetKeysForProvider(providerId);

    /// <summary>
    /// Without the key module, 0 is returned as an already-completed task and nothing is deleted.
    /// </summary>
    internal Task<int> RemoveApiKeyFromWizardAsync(PS5Translator.Windows.Modules.ApiKeysAndRouting.ApiKeyItemVm item)
        => ApiKeys is null ? Task.FromResult(0) : ApiKeys.DeleteKeyAsync(item);

    /// <summary>
    /// Without the key module, the result is (Added 0, Total 0) and rawText is not parsed.
    /// </summary>
    internal Task<(int Added, int Total)> AddAndSaveApiKeysFromWizardAsync(string providerId, string rawText)
        => ApiKeys is null ? Task.FromResult((0, 0)) : ApiKeys.AddAndCountKeysAsync(providerId, rawText);

    internal string GetCurrentPs5Ip() => Ps5IpBox?.Text.Trim() ?? string.Empty;

    internal void SetPs5IpFromWizard(string ip)
    {
        // A blank ip leaves the box unchanged, but the pairing summary below is still refreshed.
        if (Ps5IpBox != null && !string.IsNullOrWhiteSpace(ip))
            Ps5IpBox.Text = ip.Trim();
        UpdatePs5PairingSummaryUi();
    }

    internal string GetCurrentPsnAccountIdBase64() => PsnAccountIdTextBox?.Text.Trim() ?? string.Empty;

    /// <summary>
    /// Both ids are written as given, including empty strings, and the summary is then rebuilt from
    /// the new box values.
    /// </summary>
    internal void ApplyPsnAccountFromWizard(string numericAccountId, string accountIdBase64)
    {
        if (PsnNumericIdTextBox != null) PsnNumericIdTextBox.Text = numericAccountId;
        if (PsnAccountIdTextBox != null) PsnAccountIdTextBox.Text = accountIdBase64;
        UpdatePs5PairingSummaryUi();
    }

    /// <summary>
    /// The label comes from the pairing manager for the IP currently in the box; that text may be
    /// null when the box is missing.
    /// </summary>
    internal bool TryGetPairedPs5Summary(out string summary)
    {
        if (ConnectionPage != null)
            return ConnectionPage.PairingManager.TryGetDisplayLabel(Ps5IpBox?.Text, out summary);

        // Without the connection page, there is no pairing to describe.
        summary = string.Empty;
        return false;
    }
    /// <summary>
    /// Returns Ok, a short summary for the wizard and a longer status line for the log and status
    /// bar. The config path comes from the shared Chiaki reader.
    /// </summary>
    internal async Task<(bool Ok, string DetailedSummary, string StatusLine)> ImportChiakiConfigFromWizardAsync(string preferredIp)
    {
        string cfgPath = global::App.LiveSession.ChiakiConfigReader.ConfigPath;
        // A blank path or a file that does not exist fails at once, without touching the pairing
        // module.
        if (string.IsNullOrWhiteSpace(cfgPath) || !File.Exists(cfgPath))
        {
            return (false, "Không thấy file cấu hình Chiaki.", $"❌ Không thấy file cấu hình Chiaki tại {cfgPath}");
        }
        try
        {
            // Any failure while reading, parsing, selecting, encoding or saving lands in the catch
            // below. The UI refresh and dirty flag are skipped in that case.
            // The pairing module reads the config, selects the entry for the preferred IP and
            // saves it as the active pairing; a failed import lands in the catch below.
            var (imported, importMessage, _) = await ImportChiakiConfigAsync(preferredIp);
            // A failed import becomes an exception, so all failure paths share the message
            // formatting in the catch.
            if (!imported) throw new InvalidOperationException(importMessage);
            // After a successful import, the active credentials are read back to build the
            // messages.
            Ps5PairingCredentials creds = ConnectionPage!.PairingManager.ActiveCredentials!;

            UpdatePs5PairingSummaryUi();
            Overlay?.DesktopOverlay.SaveSettings();
            RefreshNativeBridgeStatus();

            // An empty host IP is reported with a placeholder, because the config may pair a
            // console without recording its address.
            string hostPart = string.IsNullOrWhiteSpace(creds.HostIp) ? "(máy đã pair trong config)" : creds.HostIp;
            // An empty PsnAccountId is reported as the 8-byte account still missing. Any
            // non-empty value counts as present.
            string accountState = creds.PsnAccountIdBase64?.Length > 0 ? "PSN account 8-byte đã có" : "PSN account 8-byte còn trống";
            // The first string is the short wizard summary; the second names the config path for
            // the log.
            return (true, $"Đã import config Chiaki → {hostPart}, {accountState}.",
                $"✅ Đã nạp model pairing Chiaki native + permanent credential từ {cfgPath}");
        }
        catch (Exception ex)
        {
            // Both strings carry the exception message, so the wizard and the status bar show the
            // same cause.
            return (false, ex.Message, $"❌ Import Chiaki config thất bại: {ex.Message}");
        }
    }

    /// <summary>
    /// Checks its inputs, registers with the PIN and, on success, runs the same refresh, save and
    /// bridge steps as the Chiaki import.
    /// </summary>
    internal async Task<(bool Ok, string StatusLine)> PairPs5FromWizardAsync(string hostIp, string accountB64, uint pin)
    {
        // A blank host is refused before any network work.
        if (string.IsNullOrWhiteSpace(hostIp))
            return (false, "Chọn IP PS5 đã tìm thấy trước nhé.");
        // Without the connection page, a fixed error line is returned instead of throwing.
        if (ConnectionPage == null)
            return (false, "SettingsController not initialized");
        // The pairing module registers with the console's PIN and stores the new pairing as the
        // active one; a refused pairing comes back as (false, message).
        var outcome = await ConnectionPage.PairingPanel.RegisterConsoleAsync(
            hostIp,
            accountB64,
            (uint)Math.Clamp((int)pin, 0, 99999999));
        // Item1 is the success flag and Item2 the message; a refusal is passed straight back.
        if (!outcome.Item1)
            return (false, outcome.Item2);
        UpdatePs5PairingSummaryUi();
        Overlay?.DesktopOverlay.SaveSettings();
        RefreshNativeBridgeStatus();
        // If no credentials are active, HostIp interpolates as an empty string.
        string line = $"✅ Pair PS5 thành công cho {ConnectionPage.PairingManager.ActiveCredentials?.HostIp}";
        return (true, line);
    }

    internal void OpenTvInstallerFromWizard(Window ownerWindow)
    {
        // Both leading arguments are null; only the owner window is supplied, for the dialogs the
        // server manager opens.
        TvCompanion?.ServerManager.ConnectToTv(null, null, ownerWindow);
    }

#region Tour, Help & About
    private void OpenStartupFaq_Click(object sender, RoutedEventArgs e) => Overlay?.Onboarding.ToggleHideStartupFaq();

    /// <summary>
    /// The activation task is discarded, so the click handler returns at once and does not wait for
    /// the tour.
    /// </summary>
    private void OpenFeatureShowcase_Click(object sender, RoutedEventArgs e)
        => _ = FeatureTour?.Controller.TryActivateAsync();

    private void OpenQuickSetup_Click(object sender, RoutedEventArgs e) => Overlay?.Onboarding.CompleteSetup();

    private void StartAppTour_Click(object sender, RoutedEventArgs e) => Overlay?.Onboarding.StartTour(0);

    private void TourPrev_Click(object sender, RoutedEventArgs e) => Overlay?.Onboarding.PreviousStep();

    private void TourNext_Click(object sender, RoutedEventArgs e) => Overlay?.Onboarding.NextStep();

    private void TourSkip_Click(object sender, RoutedEventArgs e) => Overlay?.Onboarding.CompleteTour();

    /// <summary>
    /// Marking the click handled stops the routed event here, so clicks on the tour scrim do not
    /// reach controls underneath it.
    /// </summary>
    private void TourScrim_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => e.Handled = true;

    /// <summary>
    /// PreviewKeyDown tunnels from the window down, so the tour sees key presses before the focused
    /// control does.
    /// </summary>
    private void MainWindow_PreviewKeyDown(object sender, KeyEventArgs e) => Overlay?.Onboarding.HandleTourKey(e);
    /// <summary>
    /// Forwards (text, colour, bold) tuples to the shared inline writer, which fills the target
    /// TextBlock.
    /// </summary>
    private static void SetRichTextSegments(TextBlock target, params (string Text, string Colour, bool Bold)[] segments)
        => global::App.LiveSession.InlineSegmentWriter.WriteSegments(target, segments);

    private void RefreshNativeBridgeStatus() => ConnectionPage?.PairingPanel.RefreshStatusView();

    /// <summary>
    /// A completed task is returned when the connection page is missing, so awaiting callers
    /// continue normally.
    /// </summary>
    private Task LoadOrAutoImportPs5CredentialsAsync() => ConnectionPage?.PairingPanel.RefreshVaultAsync() ?? Task.CompletedTask;

    /// <summary>
    /// The target IP is resolved by the pairing panel, not read directly from Ps5IpBox, and is
    /// empty without the connection page.
    /// </summary>
    private string GetEffectivePs5TargetIp() => ConnectionPage?.PairingPanel.ResolveInputHost() ?? string.Empty;

    /// <summary>
    /// Null both when the page is missing and when no discovered console matches the IP.
    /// </summary>
    private DiscoveredPsConsole? ResolveKnownConsoleForIp(string ip)
        => ConnectionPage?.PairingManager.FindDiscoveredConsole(ip);

    /// <summary>
    /// force and announceToStatusBar default to false, giving a quiet probe; the button handlers
    /// pass true for both.
    /// </summary>
    internal Task ProbeActivePs5StatusAsync(bool force = false, bool announceToStatusBar = false)
        => ConnectionPage?.RemotePlay.AutoWakeAsync(force, announceToStatusBar) ?? Task.CompletedTask;

    internal void UpdatePs5PairingSummaryUi() => ConnectionPage?.PairingPanel.RefreshAll();

    internal void RefreshSidebarConnectionVisibility() => ConnectionPage?.PairingPanel.UpdateButtonVisibility();

    /// <summary>
    /// Returns the session task from the remote play module; headlessTvCompanion, autoReconnect and
    /// the token are forwarded unchanged.
    /// </summary>
    internal Task<global::RemotePlay.Sessions.RemotePlaySession> CreatePs5RemotePlayFrameSourceAsync(bool headlessTvCompanion, bool autoReconnect = true, CancellationToken ct = default)
    {
        // When ConnectionPage is missing, a faulted task is returned rather than throwing synchronously, so
        // callers see the error only when they await.
        if (ConnectionPage == null)
            return Task.FromException<global::RemotePlay.Sessions.RemotePlaySession>(new InvalidOperationException("SettingsController not initialized"));
        // This path is only reached when ConnectionPage is non-null.
        return ConnectionPage.RemotePlay.ConnectAsync(headlessTvCompanion, autoReconnect, ct);
    }

    private void SidebarConnectionPanel_MouseLeftButtonUp(object? sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Setting IsChecked to true raises the radio's Checked event, just as clicking the radio
        // itself would.
        if (SidebarConnectionRadio != null) SidebarConnectionRadio.IsChecked = true;
    }

    private async void ProbePs5Now_Click(object sender, RoutedEventArgs e)
    {
        // Forces a fresh probe and announces the result on the status bar.
        await ProbeActivePs5StatusAsync(force: true, announceToStatusBar: true);
    }

    private void Ps5WizardSubTab_Checked(object sender, RoutedEventArgs e) => ConnectionPage?.PairingPanel.ApplyToggleSelections();

    private void TogglePsnStepBody_Click(object sender, RoutedEventArgs e) => ConnectionPage?.PairingPanel.UpdateSecondaryPanel();

    private void Ps5PairIpMirrorBox_TextChanged(object sender, TextChangedEventArgs e) => ConnectionPage?.PairingPanel.PushHostToField();

    private void Ps5HeaderQuickCombo_SelectionChanged(object sender, SelectionChangedEventArgs e) => ConnectionPage?.PairingPanel.OnComboSelectionChanged();

    private void TogglePs5Wizard_Click(object sender, RoutedEventArgs e) => ConnectionPage?.PairingPanel.ToggleStatusPanel();

    private void ToggleManualPsnId_Click(object sender, RoutedEventArgs e) => ConnectionPage?.PairingPanel.ToggleEditMode();

    private async void ImportChiakiConfig_Click(object sender, RoutedEventArgs e)
    {
        // ShowConfirm returns false when the user declines, and nothing is imported then.
        if (!ConfirmDialogWindow.ShowConfirm(this, "Import Chiaki config",
                "Nạp nguyên model pairing của Chiaki native (host, regist_key, rp_key, PSN online...) để Auto Play hiểu như cơ chế cũ?",
                "Đồng ý import", "Không"))
        {
            return;
        }

        // The returned tuple is not used here; the UI shows only the import's side effects.
        await ImportChiakiConfigFromWizardAsync(GetEffectivePs5TargetIp());
    }

    private async void DiscoverPs5Lan_Click(object sender, RoutedEventArgs e)
    {
        // != true also blocks when Updates is null, so entitlement-gated actions do nothing
        // without the update module.
        if (Updates?.CheckEntitlementOrPrompt() != true) return;
        // The null-coalesced Task.CompletedTask lets the await run even when there is no
        // connection page.
        await (ConnectionPage?.PairingPanel.DiscoverConsolesAsync() ?? Task.CompletedTask);
    }

    private void Ps5DiscoveredCombo_SelectionChanged(object sender, SelectionChangedEventArgs e) => ConnectionPage?.PairingPanel.OnPairedListSelectionChanged();

    private void Ps5IpBox_TextChanged(object sender, TextChangedEventArgs e) => ConnectionPage?.PairingPanel.OnHostTextChanged();

    private async void ExportPs5Pairing_Click(object sender, RoutedEventArgs e)
    {
        if (Updates?.CheckEntitlementOrPrompt() != true) return;
        try
        {
            // The pairing module writes the paired consoles (the vault) to the file the user picks.
            await (ConnectionPage?.PairingPanel.SaveVaultFileAsync() ?? Task.CompletedTask);
        }
        catch (Exception ex)
        {
            // Any failure while saving is shown as a modal error box owned by this window.
            MessageBox.Show(this, ex.Message, "Export lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void ImportPs5Pairing_Click(object sender, RoutedEventArgs e)
    {
        if (Updates?.CheckEntitlementOrPrompt() != true) return;
        try
        {
            // The pairing module reads the chosen vault file and replaces the stored pairings.
            await (ConnectionPage?.PairingPanel.ReadVaultJsonAsync() ?? Task.CompletedTask);
        }
        catch (Exception ex)
        {
            // Read or parse failures end in a modal error box and do not propagate further.
            MessageBox.Show(this, ex.Message, "Import lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void DiagnosePs5_Click(object sender, RoutedEventArgs e)
    {
        if (Updates?.CheckEntitlementOrPrompt() != true) return;
        // Runs the connect flow only after the entitlement check has passed.
        await (ConnectionPage?.RemotePlay.RunConnectFlowAsync() ?? Task.CompletedTask);
    }

    private void ClosePs5Diagnostic_Click(object sender, RoutedEventArgs e) => ConnectionPage?.RemotePlay.HideStatusRows();

    private async void WakePs5_Click(object sender, RoutedEventArgs e)
    {
        if (Updates?.CheckEntitlementOrPrompt() != true) return;
        // A blank IP stops here with a status message, before the connection page is consulted.
        if (string.IsNullOrWhiteSpace(Ps5IpBox.Text))
        {
            Overlay?.PipelineAndLogs.SetStatus("Nhập IP PS5 trước khi Wake.");
            return;
        }
        // The remote play module wakes the console paired for the typed IP and reports the
        // result on the status line; a forced probe then reads the console's new state.
        if (ConnectionPage == null) return;
        await ConnectionPage.RemotePlay.RegisterConsoleAsync();
        // This probe runs after the wake call has finished, so it reads the console's state
        // afterwards.
        await ProbeActivePs5StatusAsync(force: true, announceToStatusBar: true);
    }

    private void OpenSonyOAuth_Click(object sender, RoutedEventArgs e) => ConnectionPage?.PairingPanel.OpenExternalLink();

    private async void ExchangeSonyOAuth_Click(object sender, RoutedEventArgs e)
    {
        // Same entitlement gate as the other paid PS5 actions.
        if (Updates?.CheckEntitlementOrPrompt() != true) return;
        try
        {
            // The pasted redirect is trimmed before it is exchanged.
            string psnPairInput = PsnRedirectTextBox.Text.Trim();

            // The hint is set before the await, so it stays visible while the exchange runs.
            PsnRedirectHintText.Text = "Đang đổi OAuth code bằng PKCE...";
            Overlay?.PipelineAndLogs.AppendStatusMessage($"[PSN OAuth] → đổi code lấy tokens…");
            // The PSN sign-in service exchanges the pasted redirect for the account ids. A failed
            // exchange throws and is reported by the catch below.
            var (numId, b64, _) = await global::App.LiveSession.PsnOAuthService.ExchangeRedirectForAccountAsync(psnPairInput, ApiClient);
            // The numeric id and base64 id both go into their boxes, and the summary is rebuilt
            // from them.
            PsnNumericIdTextBox.Text = numId.ToString();
            PsnAccountIdTextBox.Text = b64;
            UpdatePs5PairingSummaryUi();
            PsnRedirectHintText.Text = "✅ Tokens ready — account_id đã điền";
            // At most 24 characters of the base64 id are logged; a 12-character id is logged in
            // full.
            Overlay?.PipelineAndLogs.AppendStatusMessage($"[PSN OAuth] thành công → num_id {numId}, account_id b64 {b64[..Math.Min(24, b64.Length)]}…");
        }
        catch (Exception ex)
        {
            // Failures go to both the log and the status bar; the hint text keeps its in-progress
            // message.
            Overlay?.PipelineAndLogs.AppendStatusMessage($"[PSN OAuth] thất bại: {ex.Message}");
            Overlay?.PipelineAndLogs.SetStatus($"PSN OAuth thất bại: {ex.Message}");
        }
    }

    /// <summary>
    /// The Chiaki config import comes first; the PIN registration runs only if that import
    /// succeeds.
    /// </summary>
    private async void PairPs5Pin_Click(object sender, RoutedEventArgs e)
    {
        if (Updates?.CheckEntitlementOrPrompt() != true) return;
        // Host and account come from the resolved target IP and the account box at the time of the
        // click.
        string hostIp = GetEffectivePs5TargetIp();
        string accountB64 = GetCurrentPsnAccountIdBase64();

        // A non-numeric or empty PIN becomes 0, and a parsed value is clamped to 0..99999999. For
        // example, "123456789" gives 99999999 and "-5" gives 0. Leading zeros are lost: "01234567"
        // gives 1234567.
        uint pin = (uint)(int.TryParse(Ps5ConsolePinBox.Text.Trim(), out int parsed) ? Math.Clamp(parsed, 0, 99999999) : 0);

        // The header refresh is fired without awaiting, so the progress text appears while the
        // import runs.
        Ps5LastPairStatusText = "Đang pair...";
        _ = RefreshPs5WizardHeaderAsync();

        var (iOk, iDetail, iStatus) = await ImportChiakiConfigFromWizardAsync(hostIp);
        // On import failure, the header, log and status bar get the import's status line, then
        // settings are saved and the bridge status refreshed before returning.
        if (!iOk)
        {
            Ps5LastPairStatusText = "Chưa có credential pair — kiểm tra register_host.bin Chiaki";
            _ = RefreshPs5WizardHeaderAsync();
            Overlay?.PipelineAndLogs.AppendStatusMessage($"[PS5 pair] {iStatus}");
            Overlay?.PipelineAndLogs.SetStatus(iStatus);
            Overlay?.DesktopOverlay.SaveSettings();
            RefreshNativeBridgeStatus();
            return;
        }

        // Runs only after a successful import, with the PIN already clamped.
        var (pOk, pStatusLine) = await PairPs5FromWizardAsync(hostIp, accountB64, pin);
        // On success, the header shows a short fixed text while the log and status bar get the
        // full line.
        Ps5LastPairStatusText = pOk ? "Pair OK" : pStatusLine;
        _ = RefreshPs5WizardHeaderAsync();
        Overlay?.PipelineAndLogs.AppendStatusMessage(pStatusLine);
        Overlay?.PipelineAndLogs.SetStatus(pStatusLine);
    }

    private void Ps5ConsolePinBox_TextChanged(object sender, TextChangedEventArgs e) => ConnectionPage?.PairingPanel.OnPinTextChanged();

    /// <summary>
    /// Each placeholder update is bound to its own text box and hint; only the account-id box
    /// passes refreshStatus true.
    /// </summary>
    private void PsnOAuthRedirectBox_TextChanged(object sender, TextChangedEventArgs e) => ConnectionPage?.PairingPanel.UpdatePlaceholder(PsnRedirectTextBox, PsnRedirectHintText, refreshStatus: false);

    private void PsnNumericIdBox_TextChanged(object sender, TextChangedEventArgs e) => ConnectionPage?.PairingPanel.UpdatePlaceholder(PsnNumericIdTextBox, PsnNumericIdHintText, refreshStatus: false);

    private void PsnAccountIdBox_TextChanged(object sender, TextChangedEventArgs e) => ConnectionPage?.PairingPanel.UpdatePlaceholder(PsnAccountIdTextBox, PsnAccountIdHintText, refreshStatus: true);

    private void Ps5PairPinBox_TextChanged(object sender, TextChangedEventArgs e) => ConnectionPage?.PairingPanel.UpdatePlaceholder(Ps5PairPinTextBox, Ps5PairPinHintText, refreshStatus: false);

    /// <summary>
    /// Stream setting toggles save with true, like the end of a bitrate drag.
    /// </summary>
    private void Ps5StreamSetting_Changed(object sender, RoutedEventArgs e) => ConnectionPage?.PairingPanel.SaveStreamSettings(true);

    /// <summary>
    /// ValueChanged fires repeatedly during a drag and passes false; DragCompleted passes true once
    /// the drag ends.
    /// </summary>
    private void Ps5StreamBitrateSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        => ConnectionPage?.PairingPanel.SaveStreamSettings(false);

    private void Ps5StreamBitrateSlider_DragCompleted(object sender, RoutedEventArgs e)
        => ConnectionPage?.PairingPanel.SaveStreamSettings(true);

    private void Ps5StreamBitratePreset_Click(object sender, RoutedEventArgs e)
    {
        // A preset button carries its kbps in Tag, e.g. Tag "15000" sets 15000; a missing or
        // non-numeric Tag does nothing.
        if (sender is FrameworkElement element && int.TryParse(element.Tag?.ToString(), out int kbps))
            ConnectionPage?.PairingPanel.SetBitrate(kbps);
    }

    private void Ps5StreamReset_Click(object sender, RoutedEventArgs e) => ConnectionPage?.PairingPanel.ResetStreamSettings();

    private async void Ps5StreamApplyReconnect_Click(object sender, RoutedEventArgs e)
    {
        if (Updates?.CheckEntitlementOrPrompt() != true) return;
        // Confirmation is required because the current session is closed to apply the settings.
        if (!ConfirmDialogWindow.ShowConfirm(this, "Áp dụng & reconnect",
                "Chiaki native chỉ nhận stream settings khi mở phiên mới. Session hiện tại sẽ đóng và PS5 được đánh thức lại. Tiếp tục?",
                "Reconnect", "Giữ nguyên"))
        {
            return;
        }

        // The restart is awaited through the overlay module; without Overlay, nothing happens.
        await (Overlay?.RoiAndMenu.RestartStreamAsync() ?? Task.CompletedTask);
    }
#endregion
#region Current Delegation Methods
    /// <summary>
    /// Reapplies a preset at runtime: hotkeys are re-registered without persisting, then
    /// visibility, overlay layout, speech options, key toggles and the TV overlay are refreshed in
    /// that order.
    /// </summary>
    internal void ApplyFullPresetRuntimeRefreshFromHost()
    {
        ApplyAndRefreshWindowsHotkeys(false);
        UpdateContextualVisibility();
        Overlay?.DesktopOverlay.ApplyPreviewLayout();
        Overlay?.DesktopOverlay.RefreshOverlay(true);
        Speech?.Panel.SaveOptions();
        Speech?.Panel.RefreshQualityState();
        ApiKeys?.ApplyToggleSettings();
        TvCompanion?.DeviceController.PushOverlayStyle();
        TvCompanion?.DeviceController.RefreshOverlay();
    }
    internal void TriggerRemoteCatalogLazyLoadFromStudio()
    {
        // Starts a load only if the catalog has never loaded and no load is running, so repeated
        // calls do not start duplicate loads.
        if (CatalogPresenter != null && !CatalogPresenter.HasLoadedRemoteCatalogOnce && !CatalogPresenter.IsRemoteCatalogLoading)
        {
            // The load task is discarded; this method returns before the catalog arrives.
            _ = CatalogPresenter.LoadRemoteCatalogAsync(true);
        }
    }
    internal void TriggerBackgroundAutoUpdateFromStudio()
    {
        // Skipped while a background download is in progress, so checks do not overlap.
        if (Updates != null && !Updates.IsBackgroundUpdateDownloading)
        {
            _ = Updates.CheckForUpdatesAsync(true, true);
        }
    }
    internal void RefreshLiveLogsThemeFromHost()
    {
        Overlay?.PipelineAndLogs.RefreshBrushes();
    }
    private void LoadOrInitializePresets(bool applyActivePresetIfUiSettingsMissing = false)
    {
        Studio?.Controller.InitializePresets(applyActivePresetIfUiSettingsMissing);
    }
    /// <summary>
    /// Without Studio, or when the coordinator returns null, an empty glossary for the same gameId
    /// is returned, so callers always get a glossary object.
    /// </summary>
    internal GameGlossary LoadGameGlossarySafe(string gameId)
    {
        return Studio?.Coordinator.ResolveGlossary(gameId) ?? GameGlossary.Empty(gameId);
    }
    internal void RefreshActiveGameStudioRuntime()
    {
        Studio?.Coordinator.ApplyActiveGame();
    }
    /// <summary>
    /// The game id learned in the background is passed to the coordinator's SwitchGame.
    /// </summary>
    private void OnPronounGuideLearnedInBackground(string gid)
    {
        Studio?.Coordinator.SwitchGame(gid);
    }
    /// <summary>
    /// syncToActiveGame is passed through unchanged to the rules rebuild.
    /// </summary>
    internal void RefreshGameRulesPageCatalog(bool syncToActiveGame)
    {
        Studio?.Coordinator.RebuildGameRules(syncToActiveGame);
    }
    internal void SyncOverviewStyleEditorToGame(string gameId)
    {
        Studio?.Coordinator.LoadGame(gameId);
    }
    internal void RefreshSpeakerChipLabels()
    {
        Studio?.Coordinator.RefreshSpeakerChips();
    }
    internal void PopulateSpeakerVoiceCombo()
    {
        Studio?.Coordinator.PopulateSpeakerVoiceCombo();
    }
    private void InitializeHelpAndAboutHeader()
    {
        Studio?.Controller.UpdateSystemInfoLabels();
    }
    private void EnsureAboutLicensesLoaded()
    {
        Studio?.Controller.LoadFooterTexts();
    }
    internal void OpenExternalUrl(string url)
    {
        Studio?.Controller.LaunchUrl(url);
    }
    internal void UpdateThemeToggleUi()
    {
        Studio?.Controller.RefreshThemeVisuals();
    }
    private void UpdateThemeBackdropAnimationState()
    {
        Studio?.Controller.UpdateBackdropAnimation();
    }
    private void PageThemes_VisualThemeSelected(string visualThemeId)
    {
        Studio?.Controller.ApplyThemeById(visualThemeId);
    }
    private void PageThemes_ThemePackStatusReported(string message, bool isError)
    {
        Studio?.Controller.ShowStatus(message, isError);
    }
    private void PresetMoreMenu_Click(object sender, RoutedEventArgs e)
        => Studio?.Controller.UpdateContextMenuState();

    /// <summary>
    /// The preset apply is awaited inside an async void handler, so the selection event returns
    /// before it completes.
    /// </summary>
    private async void PresetCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (Studio != null) await Studio.Controller.ApplyPresetAsync();
    }
    private void OpenNewPresetBox_Click(object sender, RoutedEventArgs e)
        => Studio?.Controller.BeginNewPreset();

    private void CancelNewPreset_Click(object sender, RoutedEventArgs e)
        => Studio?.Controller.HideNewPresetBox();

    private void NewPresetNameBox_KeyDown(object sender, KeyEventArgs e)
        => Studio?.Controller.HandleNameBoxKeyDown(e);

    private void ConfirmSaveNewPreset_Click(object sender, RoutedEventArgs e)
        => Studio?.Controller.CommitNewPreset();

    private void OverwritePreset_Click(object sender, RoutedEventArgs e)
        => Studio?.Controller.OverwriteSelectedPreset();

    private void DeletePreset_Click(object sender, RoutedEventArgs e)
        => Studio?.Controller.DeleteSelectedPreset();

    private void OpenGameRulesPage_Click(object sender, RoutedEventArgs e)
    {
        Studio?.Coordinator.SelectDefaultTabs();
    }
    private void RulesGameCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        Studio?.Coordinator.ApplySelectedGameRule();
    }
    private void GameRulesSubTab_Checked(object sender, RoutedEventArgs e)
    {
        Studio?.Coordinator.UpdatePanelVisibility();
    }
    private void RulesStylePresetCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        Studio?.Coordinator.OnPresetChanged();
    }
    /// <summary>
    /// Each keystroke goes to OnStyleEdited; leaving the box calls FlushPendingStyle below.
    /// </summary>
    private void RulesStylePromptBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        Studio?.Coordinator.OnStyleEdited();
    }
    private void RulesStylePromptBox_LostFocus(object sender, RoutedEventArgs e)
    {
        Studio?.Coordinator.FlushPendingStyle();
    }
    private void ClearStylePrompt_Click(object sender, RoutedEventArgs e)
    {
        Studio?.Coordinator.ResetStyle();
    }
    private void LoadPronounPairsTable_Click(object sender, RoutedEventArgs e)
    {
        Studio?.Coordinator.ShowPairEditor();
    }
    private void CollapsePronounPairsTable_Click(object sender, RoutedEventArgs e)
    {
        Studio?.Coordinator.UpdateEditorVisibility();
    }
    private void PronounPairFilterBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        Studio?.Coordinator.RefreshPairFilter();
    }
    private void SpeakerFilterBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        Studio?.Coordinator.RefreshSpeakerFilter();
    }
    private void GlossaryFilterBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        Studio?.Coordinator.RefreshGlossaryFilter();
    }
    private void SpeakerNameInputBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        Studio?.Coordinator.UpdateSpeakerHint();
    }
    private void SpeakerAliasesInputBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        Studio?.Coordinator.UpdateGlossaryHint();
    }
    private void AddPronounPair_Click(object sender, RoutedEventArgs e)
    {
        Studio?.Coordinator.AddPairRow();
    }
    private void AddBidirectionalPronounPair_Click(object sender, RoutedEventArgs e)
    {
        Studio?.Coordinator.AddDefaultPairs();
    }
    /// <summary>
    /// The clicked button is passed on as sender.
    /// </summary>
    private void RemovePronounPairRow_Click(object sender, RoutedEventArgs e)
    {
        Studio?.Coordinator.RemovePairRow(sender);
    }
    private void ClearLearnedPairs_Click(object sender, RoutedEventArgs e)
    {
        Studio?.Coordinator.RemoveDefaultPairs();
    }
    private void PreviewSelectedSpeakerVoice_Click(object sender, RoutedEventArgs e)
    {
        Studio?.Coordinator.RefreshVoiceOptions();
    }
    /// <summary>
    /// The clicked chip's button is passed on as sender for the voice preview.
    /// </summary>
    private void PreviewSpeakerChipVoice_Click(object sender, RoutedEventArgs e)
    {
        Studio?.Coordinator.PreviewSpeakerVoice(sender);
    }
    private void SelectSpeakerChip_Click(object sender, RoutedEventArgs e)
    {
        Studio?.Coordinator.EditSpeaker(sender);
    }
    private void AddOrUpdateSpeaker_Click(object sender, RoutedEventArgs e)
    {
        Studio?.Coordinator.SaveSpeaker();
    }
    /// <summary>
    /// The clicked chip's button is passed on as sender.
    /// </summary>
    private void RemoveSpeakerChip_Click(object sender, RoutedEventArgs e)
    {
        Studio?.Coordinator.DeleteSpeaker(sender);
    }
    private void ClearLearnedSpeakers_Click(object sender, RoutedEventArgs e)
    {
        Studio?.Coordinator.RemoveDefaultSpeakers();
    }
    private void AddGlossaryRow_Click(object sender, RoutedEventArgs e)
    {
        Studio?.Coordinator.AddGlossaryRow();
    }
    private void RemoveGlossaryRow_Click(object sender, RoutedEventArgs e)
    {
        // The clicked button is passed on as sender.
        Studio?.Coordinator.RemoveGlossaryRow(sender);
    }
    private void ClearGlossaryRows_Click(object sender, RoutedEventArgs e)
    {
        Studio?.Coordinator.ClearGlossaryRows();
    }
    private void ImportGlossaryCsv_Click(object sender, RoutedEventArgs e)
    {
        Studio?.Coordinator.ImportGlossary();
    }
    private void ExportGlossaryCsv_Click(object sender, RoutedEventArgs e)
    {
        Studio?.Coordinator.ExportGlossary();
    }
    private void SaveGameRules_Click(object sender, RoutedEventArgs e)
    {
        Studio?.Coordinator.SaveStudio();
    }
    private void ExportGameRulesBundle_Click(object sender, RoutedEventArgs e)
    {
        Studio?.Coordinator.ExportGuide();
    }
    private void ImportGameRulesBundle_Click(object sender, RoutedEventArgs e)
    {
        Studio?.Coordinator.ImportGuide();
    }
    private void ResetGameRulesToTemplate_Click(object sender, RoutedEventArgs e)
    {
        Studio?.Coordinator.ResetGameGuide();
    }
    private void AutoUpdateCheck_Changed(object sender, RoutedEventArgs e)
        => Studio?.Controller.ApplyOptionalSettings();

    private void OpenReleasePage_Click(object sender, RoutedEventArgs e)
        => Studio?.Controller.OpenHelpLink();

    private void OpenOfficialWebsite_Click(object sender, RoutedEventArgs e)
        => Studio?.Controller.OpenDocsLink();

    private void OpenWebGuides_Click(object sender, RoutedEventArgs e)
        => Studio?.Controller.OpenSupportLink();

    /// <summary>
    /// The clicked element is passed on as sender.
    /// </summary>
    private void OpenCommunityLink_Click(object sender, RoutedEventArgs e)
        => Studio?.Controller.OpenLinkFromSender(sender);

    private void CopyCommunityLink_Click(object sender, RoutedEventArgs e)
        => Studio?.Controller.OpenLink(sender);

    private void OpenContactEmail_Click(object sender, RoutedEventArgs e)
        => Studio?.Controller.OpenReleaseNotesLink();

    private void CopyContactEmail_Click(object sender, RoutedEventArgs e)
        => Studio?.Controller.CheckToolAvailability();

    private void OpenProjectGithub_Click(object sender, RoutedEventArgs e)
        => Studio?.Controller.OpenLicenseLink();

    private void OpenAiProviderPortal_Click(object sender, RoutedEventArgs e)
        => Studio?.Controller.OpenLinkFromTag(sender);

    private void ToggleTheme_Click(object sender, RoutedEventArgs e)
        => Studio?.Controller.ToggleThemeMode();
#endregion
#region VieNeu TTS Tiers
    /// <summary>
    /// Without Speech, the tier key falls back to "medium".
    /// </summary>
    internal string GetSelectedVieNeuQualityTierKey() => Speech?.Panel.GetQualityTierName() ?? "medium";
    /// <summary>
    /// rawTier is forwarded as given, null included.
    /// </summary>
    internal void SelectVieNeuQualityTier(string? rawTier) => Speech?.Panel.SetQualityTier(rawTier);

    private void VieNeuTier_Changed(object sender, RoutedEventArgs e) => Speech?.Panel.OnEngineChanged();

    private async void UninstallVieNeuNano_Click(object sender, RoutedEventArgs e)
    {
        // Confirmation comes before anything is removed; declining returns without touching the
        // speech module.
        if (!ConfirmDialogWindow.ShowConfirm(this, "Gỡ VieNeu Nano",
                "Gỡ bỏ bản VieNeu Nano? Các Voice Clone đã lưu sẽ tự động gợi ý cài lại bản tương ứng (Low/Fast/Medium) khi cần.",
                "Gỡ bỏ", "Thoát"))
        {
            return;
        }

        try
        {
            // The speech module stops the engine and synthesis before it deletes the Nano voice
            // data on a worker thread, then refreshes the tier and voice list.
            await (Speech?.Panel.RemoveVoiceDataAsync() ?? Task.CompletedTask);
        }
        catch (Exception ex)
        {
            // The status bar gets only the message, while the log gets the full exception text,
            // including the stack trace.
            Overlay?.PipelineAndLogs.SetStatus($"Gỡ lỗi: {ex.Message}");
            Overlay?.PipelineAndLogs.AppendStatusMessage($"[VieNeu] {ex}");
        }
    }

    /// <summary>
    /// This handler has no catch of its own, so an exception from the task propagates out of the
    /// async void handler.
    /// </summary>
    private async void InstallVieNeuTurbo_Click(object sender, RoutedEventArgs e)
        => await (Speech?.Panel.InstallTurboAsync() ?? Task.CompletedTask);

    private async void UninstallVieNeuTurbo_Click(object sender, RoutedEventArgs e)
    {
        if (!ConfirmDialogWindow.ShowConfirm(this, "Gỡ VieNeu Turbo",
                "Gỡ bỏ bản VieNeu Turbo? Các Voice clone lưu từ Turbo sẽ được gợi ý tự động cài lại bản Fast tương thích khi cần.",
                "Gỡ bỏ", "Thoát"))
        {
            return;
        }

        try
        {
            // The speech module moves off the Turbo tier, stops the engine and deletes the Turbo data.
            await (Speech?.Panel.RepairInstallAsync() ?? Task.CompletedTask);
        }
        catch (Exception ex)
        {
            // Same reporting as the Nano uninstall: a short message on the status bar and the full
            // exception in the log.
            Overlay?.PipelineAndLogs.SetStatus($"Gỡ lỗi: {ex.Message}");
            Overlay?.PipelineAndLogs.AppendStatusMessage($"[VieNeu] {ex}");
        }
    }

    private async void UninstallPiper_Click(object sender, RoutedEventArgs e)
    {
        if (!ConfirmDialogWindow.ShowConfirm(this, "Gỡ Piper TTS",
                "Gỡ bỏ Piper TTS? Chọn một official voice khác hoặc cấu hình RK3588/Android nếu cần dùng engine khác.",
                "Gỡ bỏ", "Thoát"))
        {
            return;
        }

        try
        {
            // The speech module stops the engine and its server process, then uninstalls Piper.
            await (Speech?.Panel.LoadEngineAsync() ?? Task.CompletedTask);
        }
        catch (Exception ex)
        {
            // Failures are logged under the Piper prefix rather than the VieNeu one.
            Overlay?.PipelineAndLogs.SetStatus($"Gỡ lỗi: {ex.Message}");
            Overlay?.PipelineAndLogs.AppendStatusMessage($"[Piper] {ex}");
        }
    }

    private async void AcceptTurboSwitchNano_Click(object sender, RoutedEventArgs e)
    {
        if (!ConfirmDialogWindow.ShowConfirm(this, "Chuyển sang bản nhẹ?",
                "Chuyển cấu hình runtime từ Turbo sang Nano? Các Voice clone từ Turbo sẽ tự động fallback hoặc yêu cầu tạo lại.",
                "Chuyển sang bản nhẹ", "Giữ Turbo"))
        {
            return;
        }

        // The speech module hides the Turbo alert and switches the runtime back to the Nano
        // tier. Nothing is uninstalled here; missing Nano voices are installed.
        await (Speech?.Panel.EnsureInstalledAsync() ?? Task.CompletedTask);
        // This status line is set after the awaited call returns, whatever state the speech module
        // ended in.
        Overlay?.PipelineAndLogs.SetStatus("✅ Đã chuyển cấu hình runtime sang bản nhẹ (Nano).");
    }

    private void DismissTurboAlert_Click(object sender, RoutedEventArgs e)
        => Speech?.Panel.ResetInstallState();

    /// <summary>
    /// A completed task is returned when Overlay is missing, so lock handling can await this
    /// unconditionally.
    /// </summary>
    internal Task StopAllPipelinesAndClearOverlaysForLockAsync()
        => Overlay?.ResetTransientUiAsync() ?? Task.CompletedTask;

    /// <summary>
    /// The pipeline and the studio runtime are always refreshed. The style editor, speech options
    /// and TV labels follow only when applyStyleEditorAndTts is true.
    /// </summary>
    internal void SyncHostAfterGameContextChanged(bool applyStyleEditorAndTts)
    {
        Overlay?.PipelineAndLogs.RefreshPipeline();
        RefreshActiveGameStudioRuntime();
        if (applyStyleEditorAndTts)
        {
            // The game id is resolved from the pipeline after the refresh above.
            SyncOverviewStyleEditorToGame(Overlay?.PipelineAndLogs.ResolveGameId());
            Speech?.Panel.SaveOptions();
            TvCompanion?.DeviceController.UpdateLabels();
            return;
        }
        // Without the full sync, TV labels are updated only once the window has loaded.
        if (IsLoaded) TvCompanion?.DeviceController.UpdateLabels();
    }

    /// <summary>
    /// Returns false while the window is not loaded, hidden or minimized, or while an update modal
    /// or the TV outdated modal is open. Otherwise the answer comes from the overlay's check of the
    /// owned windows, and is false when there is no overlay.
    /// </summary>
    internal bool CanShellPresentAutoUpdateModal()
    {
        if (!IsLoaded || !IsVisible || WindowState == WindowState.Minimized)
            return false;
        if (isAutoUpdateModalOpen || (TvCompanion?.ServerManager.IsOutdatedTvModalOpen ?? false))
            return false;
        return Overlay?.IsBlockedByOpenWindows(OwnedWindows) ?? false;
    }
#endregion
}
