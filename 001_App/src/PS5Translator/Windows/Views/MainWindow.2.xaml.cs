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
    private void ApplyAndRefreshWindowsHotkeys(bool persist, bool announceConflict = false) => Catalog?.Hotkeys.RegisterAndReport(persist, announceConflict);

    private void CancelHotkeyRecording(bool resumeHotkeys = true) => Catalog?.Hotkeys.CancelRecording(resumeHotkeys);

    private void ModelsSubTab_Checked(object sender, RoutedEventArgs e) => Catalog?.Hotkeys.RefreshSectionVisibility();

    private void HotkeyRecordBtn_Click(object sender, RoutedEventArgs e) => Catalog?.Hotkeys.OnRecordButtonClick(sender);

    private void HotkeyClearBtn_Click(object sender, RoutedEventArgs e) => Catalog?.Hotkeys.OnResetButtonClick(sender);

    private void ResetHotkeys_Click(object sender, RoutedEventArgs e) => Catalog?.Hotkeys.ResetToDefaults();

    private void ScheduleFirstRunOnboardingCheck() => Catalog?.Onboarding.ScheduleStartupCheck();

    /// <summary>
    /// When Catalog is absent, Smart TV mode falls back to the radio button or combo index 4.
    /// </summary>
    internal bool IsSmartTvModeSelected() => Catalog?.Onboarding.IsMenuTabSelected() ?? (SmartTvRadio?.IsChecked==true || PlayModeCombo?.SelectedIndex==4);

    internal bool IsPs5ModeSelected()
    {
        if (IsSmartTvModeSelected()) return false;
        // Smart TV mode takes precedence, so a combo index of 1 or 3 counts as PS5 mode only when
        // Smart TV is not selected.
        return PlayModeCombo?.SelectedIndex is 1 or 3;
    }

    internal void ApplyPlayModeFromWizard(bool isPs5Flow, bool displayOnSmartTv = true) => Catalog?.Onboarding.OpenTourSection(isPs5Flow, displayOnSmartTv);

    internal bool IsPsnPresenceConnected() => Profile?.Presence.GetSnapshot().IsConnected ?? false;

    internal string GetPsnPresenceOnlineId() => Profile?.Presence.GetSnapshot().OnlineId ?? string.Empty;

    internal bool IsRemotePlayAccountSameAsMainPsn(string accountIdBase64, out string mainOnlineId)
    {
        // The out value must be assigned even when Profile is null and the call is skipped, so it
        // starts as empty and keeps that value in that case.
        mainOnlineId = string.Empty;
        return Profile?.Presence.TryGetOnlineId(accountIdBase64, out mainOnlineId) ?? false;
    }

    internal bool ShowPsnPresenceFromWizard(Window wizardOwner, bool showAsNudge)
        => Profile?.ShowPsnModal(wizardOwner, showAsNudge) ?? false;

    internal int GetProviderKeyCount(string providerId) => AiService?.Coordinator.GetProviderKeyCount(providerId) ?? 0;

    internal System.Collections.ObjectModel.ObservableCollection<PS5Translator.Windows.Modules.ApiKeysAndRouting.ApiKeyItemVm> GetWizardKeyItems(string providerId)
        => AiService!.Coordinator.GetWizardKeyItems(providerId);

    internal Task<int> RemoveApiKeyFromWizardAsync(PS5Translator.Windows.Modules.ApiKeysAndRouting.ApiKeyItemVm item)
        => AiService is null ? Task.FromResult(0) : AiService.Coordinator.RemoveApiKeyFromWizardAsync(item);

    internal Task<(int Added, int Duplicates)> AddAndSaveApiKeysFromWizardAsync(string providerId, string rawText)
        => AiService is null ? Task.FromResult((0, 0)) : AiService.Coordinator.AddAndSaveApiKeysFromWizardAsync(providerId, rawText);

    internal string GetCurrentPs5Ip() => Ps5IpTextBox?.Text.Trim() ?? string.Empty;

    internal void SetPs5IpFromWizard(string ip)
    {
        // A blank IP leaves the current text as it is, but the pairing summary is refreshed either
        // way.
        if (Ps5IpTextBox != null && !string.IsNullOrWhiteSpace(ip))
            Ps5IpTextBox.Text = ip.Trim();
        UpdatePs5PairingSummaryUi();
    }

    internal string GetCurrentPsnAccountIdBase64() => PsnAccountIdTextBox?.Text.Trim() ?? string.Empty;

    internal void ApplyPsnAccountFromWizard(string numericAccountId, string accountIdBase64)
    {
        // Both fields are overwritten with the given values, including empty ones.
        if (PsnNumericIdTextBox != null) PsnNumericIdTextBox.Text = numericAccountId;
        if (PsnAccountIdTextBox != null) PsnAccountIdTextBox.Text = accountIdBase64;
        UpdatePs5PairingSummaryUi();
    }

    internal bool TryGetPairedPs5Summary(out string summary)
    {
        // The summary is built from the IP text as typed, which can be null when the box does not
        // exist.
        if (Host != null)
            return Host.FrameHost.TryGetPairedPs5Summary(Ps5IpTextBox?.Text, out summary);

        summary = string.Empty;
        return false;
    }
    internal async Task<(bool Ok, string DetailedSummary, string StatusLine)> ImportChiakiConfigFromWizardAsync(string preferredIp)
    {
        // A blank or missing config path returns a failure tuple instead of throwing. The status
        // line includes the path even when it is blank.
        string cfgPath = Ps5RemotePlayConfigReader.ResolveChiakiConfigPath();
        if (string.IsNullOrWhiteSpace(cfgPath) || !File.Exists(cfgPath))
        {
            return (false, "Không thấy file cấu hình Chiaki.", $"❌ Không thấy file cấu hình Chiaki tại {cfgPath}");
        }
        try
        {
            // Any failure while reading, parsing, selecting, encoding or saving lands in the catch
            // below. The UI refresh and dirty flag are skipped in that case.
            byte[] rawBytes = await File.ReadAllBytesAsync(cfgPath);
            var candidates = JsonConfigReader.ParseChiakiConfig(rawBytes);
            Ps5Credentials creds = JsonConfigReader.SelectBestCredentialForIp(candidates, preferredIp);
            byte[] pairedJson = Ps5JsonCredentialCodec.Encode(creds);

            // The credentials are saved before the summary refresh and native bridge status, so
            // both read the newly stored pairing.
            await Ps5ConfigStore.SaveAsync(pairedJson);
            UpdatePs5PairingSummaryUi();
            _stateManager.MarkDirty();
            RefreshNativeBridgeStatus();

            // When the selected credential has no IP, a placeholder is shown in place of the host.
            string hostPart = string.IsNullOrWhiteSpace(creds.Ps5Ip) ? "(máy đã pair trong config)" : creds.Ps5Ip;
            // An empty PsnAccountId array is reported as the 8-byte account still missing. Any
            // non-empty value counts as present.
            string accountState = creds.PsnAccountId.Length > 0 ? "PSN account 8-byte đã có" : "PSN account 8-byte còn trống";
            return (true, $"Đã import config Chiaki → {hostPart}, {accountState}.",
                $"✅ Đã nạp model pairing Chiaki native + permanent credential từ {cfgPath}");
        }
        catch (Exception ex)
        {
            return (false, ex.Message, $"❌ Import Chiaki config thất bại: {ex.Message}");
        }
    }

    internal async Task<(bool Ok, string StatusLine)> PairPs5FromWizardAsync(string hostIp, string accountB64, uint pin)
    {
        if (string.IsNullOrWhiteSpace(hostIp))
            return (false, "Chọn IP PS5 đã tìm thấy trước nhé.");
        // The model hint is passed only when the chosen IP appeared in the last LAN discovery,
        // compared case-insensitively. A manually typed IP gets a null hint, and when several
        // results share the IP the first one is used.
        bool ipFromLan = _lastLanDiscoverResults.Any(d => string.Equals(d.IP, hostIp, StringComparison.OrdinalIgnoreCase));
        string? discoveredPs5ModelHint = ipFromLan
            ? _lastLanDiscoverResults.FirstOrDefault(d => string.Equals(d.IP, hostIp, StringComparison.OrdinalIgnoreCase))?.SummaryOrModel
            : null;
        var outcome = await _ps5WatcherRuntime.PairWithManualPinAsync(
            hostIp,
            accountB64,
            Math.Clamp((int)pin, 0, 99999999),
            discoveredPs5ModelHint: discoveredPs5ModelHint);
        UpdatePs5PairingSummaryUi();
        _stateManager.MarkDirty();
        RefreshNativeBridgeStatus();
        string line = $"✅ Pair PS5 thành công cho {outcome.Credentials.Ps5Ip}";
        return (true, line);
    }

    internal void OpenTvInstallerFromWizard(Window ownerWindow)
    {
        OpenTvInstallerDialog(ownerWindow, null, null);
    }

#region Tour, Help & About
    private void OpenStartupFaq_Click(object sender, RoutedEventArgs e) => Catalog?.Onboarding.ToggleHideStartupFaq();

    private void OpenFeatureShowcase_Click(object sender, RoutedEventArgs e)
        => FeatureTour?.Controller.OpenFeatureShowcase();

    private void OpenQuickSetup_Click(object sender, RoutedEventArgs e) => Catalog?.Onboarding.CompleteSetup();

    private void StartAppTour_Click(object sender, RoutedEventArgs e) => Catalog?.Onboarding.StartTour(0);

    private void TourPrev_Click(object sender, RoutedEventArgs e) => Catalog?.Onboarding.PreviousStep();

    private void TourNext_Click(object sender, RoutedEventArgs e) => Catalog?.Onboarding.NextStep();

    private void TourSkip_Click(object sender, RoutedEventArgs e) => Catalog?.Onboarding.CompleteTour();

    /// <summary>
    /// Marking the click handled stops clicks on the tour scrim from reaching the controls beneath
    /// it.
    /// </summary>
    private void TourScrim_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => e.Handled = true;

    private void MainWindow_PreviewKeyDown(object sender, KeyEventArgs e) => Catalog?.Onboarding.HandleTourKey(e);
    private static void SetRichTextSegments(TextBlock target, params (string Text, string Colour, bool Bold)[] segments)
        => global::App.LiveSession.InlineSegmentWriter.WriteSegments(target, segments);

    private void RefreshNativeBridgeStatus() => Host?.Discovery.RefreshNativeBridgeStatus();

    private Task LoadOrAutoImportPs5CredentialsAsync() => Host?.Discovery.LoadOrAutoImportPs5CredentialsAsync() ?? Task.CompletedTask;

    private string GetEffectivePs5TargetIp() => Host?.Discovery.GetEffectivePs5TargetIp() ?? string.Empty;

    private DiscoveredPsConsole? ResolveKnownConsoleForIp(string ip)
        => Host?.FrameHost.ResolveKnownConsoleForIp(ip);

    internal Task ProbeActivePs5StatusAsync(bool force = false, bool announceToStatusBar = false)
        => Host?.Pairing.ProbeActiveStatusAsync(force, announceToStatusBar) ?? Task.CompletedTask;

    internal void UpdatePs5PairingSummaryUi() => Host?.Discovery.UpdatePairingSummaryUi();

    internal void RefreshSidebarConnectionVisibility() => Host?.Discovery.RefreshSidebarConnectionVisibility();

    internal Task<global::e.FrameSource> CreatePs5RemotePlayFrameSourceAsync(bool headlessTvCompanion, bool autoReconnect = true, CancellationToken ct = default)
    {
        // When Host is missing, a faulted task is returned rather than throwing synchronously, so
        // callers see the error only when they await.
        if (Host == null)
            return Task.FromException<global::e.FrameSource>(new InvalidOperationException("SettingsController not initialized"));
        return Host.Pairing.CreateRemotePlayFrameSourceAsync(headlessTvCompanion, autoReconnect, ct);
    }

    private void SidebarConnectionPanel_MouseLeftButtonUp(object? sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (SidebarConnectionRadio != null) SidebarConnectionRadio.IsChecked = true;
    }

    private async void ProbePs5Now_Click(object sender, RoutedEventArgs e)
    {
        await ProbeActivePs5StatusAsync(force: true, announceToStatusBar: true);
    }

    private void Ps5WizardSubTab_Checked(object sender, RoutedEventArgs e) => Host?.Discovery.NotifyWizardSubTabChecked();

    private void TogglePsnStepBody_Click(object sender, RoutedEventArgs e) => Host?.Discovery.TogglePsnStepBody();

    private void Ps5PairIpMirrorBox_TextChanged(object sender, TextChangedEventArgs e) => Host?.Discovery.MirrorPairIpToWatcher();

    private void Ps5HeaderQuickCombo_SelectionChanged(object sender, SelectionChangedEventArgs e) => Host?.Discovery.OnHeaderQuickComboSelectionChanged();

    private void TogglePs5Wizard_Click(object sender, RoutedEventArgs e) => Host?.Discovery.TogglePs5Wizard();

    private void ToggleManualPsnId_Click(object sender, RoutedEventArgs e) => Host?.Discovery.ToggleManualPsnIdEditor();

    private async void ImportChiakiConfig_Click(object sender, RoutedEventArgs e)
    {
        // Nothing is imported unless the user confirms, and the import targets the effective PS5
        // IP.
        if (!await AppModal.ConfirmAsync(this, "Import Chiaki config",
                "Nạp nguyên model pairing của Chiaki native (host, regist_key, rp_key, PSN online...) để Auto Play hiểu như cơ chế cũ?",
                "Đồng ý import", "Không"))
        {
            return;
        }

        await ImportChiakiConfigFromWizardAsync(GetEffectivePs5TargetIp());
    }

    private async void DiscoverPs5Lan_Click(object sender, RoutedEventArgs e)
    {
        // Each pairing action first passes the access check and returns silently when it is
        // refused.
        if (!EnsurePs5PairingAccessGranted(true)) return;
        await DiscoverPs5AndRefreshAsync();
    }

    private void Ps5DiscoveredCombo_SelectionChanged(object sender, SelectionChangedEventArgs e) => Host?.Discovery.OnLanComboSelectionChanged();

    private void Ps5IpBox_TextChanged(object sender, TextChangedEventArgs e) => Host?.Discovery.OnPs5IpBoxTextChanged();

    private async void ExportPs5Pairing_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsurePs5PairingAccessGranted(true)) return;
        try
        {
            var creds = await Ps5ConfigStore.LoadRequiredAsync();
            Ps5CredentialService.ValidatePairedCredentials(creds);
            var dlg = new SaveFileDialog { Filter = "PS5 config (*.bin)|*.bin|All files|*.*", FileName = "ps5_host.bin" };
            if (dlg.ShowDialog(this) != true) return;
            // This check runs after the user has picked a file but before anything is written, so
            // a failure leaves the chosen file untouched and shows the error box.
            Ps5CredentialsMissingGuard.AssertSufficientForRemotePlay(creds);
            string jsonUtf8 = JsonConfigReader.SerializePs5HostCredentials(creds);

            // Encryption is offered only when a local AES key exists. Without one, the export is
            // always written as plain JSON.
            byte[]? aesKey = AesKeyStore.Load();
            if (aesKey != null && MessageBox.Show(this,
                    "Bạn có muốn mã hoá file export không? (Chỉ mở được lại trên chính máy này)",
                    "Mã hoá file", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                byte[] plain = Encoding.UTF8.GetBytes(jsonUtf8);
                byte[] cipher = AesGcmEnvelopeCrypto.Encrypt(aesKey, plain);
                await File.WriteAllBytesAsync(dlg.FileName, cipher);
                MessageBox.Show(this, $"Đã export (mã hoá AES-GCM) {Path.GetFileName(dlg.FileName)}", "Export OK", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                // WriteAllTextAsync without an encoding argument writes UTF-8 without a BOM. The
                // encrypted branch encodes the same JSON as UTF-8 before encrypting.
                await File.WriteAllTextAsync(dlg.FileName, jsonUtf8);
                MessageBox.Show(this, $"Đã export {Path.GetFileName(dlg.FileName)}", "Export OK", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Export lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void ImportPs5Pairing_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsurePs5PairingAccessGranted(true)) return;
        try
        {
            var dlg = new OpenFileDialog { Filter = "PS5 config (*.bin)|*.bin|All files|*.*" };
            if (dlg.ShowDialog(this) != true) return;
            byte[] data = await File.ReadAllBytesAsync(dlg.FileName);

            Ps5Credentials creds;
            // An encrypted envelope is decrypted in place, so the plaintext bytes are both parsed
            // and saved. Decryption needs a key already stored on this machine, otherwise the
            // import stops with an error.
            if (AesGcmEnvelopeCrypto.LooksEncrypted(data))
            {
                byte[]? key = AesKeyStore.Load();
                if (key == null) throw new InvalidOperationException("File mã hoá AES nhưng máy này chưa có AES key. Hãy pair/connect trước.");
                data = AesGcmEnvelopeCrypto.Decrypt(key, data);
            }

            // The file is parsed before it is saved, so one that fails to parse throws before the
            // stored config is overwritten.
            creds = JsonConfigReader.ParseHostCredentials(data);
            await Ps5ConfigStore.SaveAsync(data);
            UpdatePs5PairingSummaryUi();
            MessageBox.Show(this, $"Đã import config cho {creds.Ps5Ip}. Giờ bấm Connect để chạy.", "Import OK", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Import lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void DiagnosePs5_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsurePs5PairingAccessGranted(true)) return;
        await RunPs5DiagnosticAsync();
    }

    private void ClosePs5Diagnostic_Click(object sender, RoutedEventArgs e) => Host?.Pairing.CloseDiagnostic();

    private async void WakePs5_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsurePs5PairingAccessGranted(true)) return;
        // An empty IP box stops the wake before any library setup or network call.
        if (string.IsNullOrWhiteSpace(Ps5IpTextBox.Text))
        {
            Ps5Log("Nhập IP PS5 trước khi Wake.");
            return;
        }
        // This is called before the handshake so the Chiaki libraries are in place when it runs.
        EnsureChiakiLibraries();
        string ip = Ps5IpTextBox.Text.Trim();
        var wake = await Ps5RemotePlayBoot.HandshakeAsync(ip, default, 3000);
        Ps5Log(wake.Ok
            ? $"✅ Wake/ready OK. State={wake.State}, ctrl={wake.CtrlPort}, video={wake.VideoPort}"
            : wake.Detail);
        if (wake.Ok)
        {
            Ps5RemoteStatusDetailText = $"Wake/ready OK: Chiaki native state={wake.State}.";
            // In PSN Link mode the primary text shows the online ID built from the PSN Link
            // account; in other modes it shows the IP.
            Ps5RemoteStatusPrimaryText = FormatPs5RemoteConnectionMode() == Ps5RemoteConnectionMode.PsnLink
                ? $"PSN Link -> {PsnLinkClient.BuildOnlineId(GetPsnLinkAccountIdBase64())}"
                : $"Wake/ready xong -> {ip}";
            RefreshStatusChrome();
            // A forced probe follows only a successful wake. A failed wake just updates the status
            // text.
            await ProbeActivePs5StatusAsync(force: true, announceToStatusBar: true);
        }
        else
        {
            Ps5RemoteStatusDetailText = wake.Detail;
            Ps5RemoteStatusPrimaryText = FormatPs5RemoteConnectionMode() == Ps5RemoteConnectionMode.PsnLink
                ? $"PSN Link pending: {PsnLinkClient.BuildOnlineId(GetPsnLinkAccountIdBase64())}"
                : $"Wake/ready lỗi -> {ip}";
            RefreshStatusChrome();
        }
    }

    private void OpenSonyOAuth_Click(object sender, RoutedEventArgs e) => Host?.Discovery.OpenSonyOAuth();

    private async void ExchangeSonyOAuth_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsurePs5PairingAccessGranted(true)) return;
        try
        {
            string psnPairInput = OAuthRedirectUrlParser.SanitizeSonyPastedInput(PsnRedirectTextBox.Text);
            // The exchange goes ahead only when the pasted input resolves to a code usable with
            // the stored PKCE verifier. Otherwise the hint explains why and no field changes.
            var exchange = OAuthRedirectUrlParser.ResolvePkceExchangeInput(psnPairInput, _psnOAuthCodeVerifier);
            if (!exchange.CanDirectlyExchange)
            {
                PsnRedirectHintText.Text = exchange.Message;
                Log($"[PSN OAuth] Khong exchange bang refresh token: {exchange.Message}");
                return;
            }

            PsnRedirectHintText.Text = "Đang đổi OAuth code bằng PKCE...";
            Log($"[PSN OAuth] {exchange.Message} → đổi code lấy tokens…");
            // The exchange needs the stored pairing config. If none exists, this throws and is
            // reported by the catch below.
            byte[] cfg = await Ps5ConfigStore.LoadRequiredAsync(default);
            var (numId, b64, json) = await PsnSonyOAuth.ExchangeCodeForIdsAsync(exchange.Code, _psnOAuthCodeVerifier, cfg);
            PsnNumericIdTextBox.Text = numId.ToString();
            PsnAccountIdTextBox.Text = b64;
            UpdatePs5PairingSummaryUi();
            PsnRedirectHintText.Text = "✅ Tokens ready — account_id đã điền";
            // Only the first 24 characters of the account id are logged. Shorter ids, such as a
            // 12-character one, are logged in full.
            Log($"[PSN OAuth] thành công → num_id {numId}, account_id b64 {b64[..Math.Min(24, b64.Length)]}…");
        }
        catch (Exception ex)
        {
            Log($"[PSN OAuth] thất bại: {ex.Message}");
            Ps5Log($"PSN OAuth thất bại: {ex.Message}");
        }
    }

    private async void PairPs5Pin_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsurePs5PairingAccessGranted(true)) return;
        string hostIp = GetEffectivePs5TargetIp();
        string accountB64 = EffectivePairingAccountB64();

        // Empty or non-numeric text gives PIN 0. Parsed values are clamped to 0..99999999 before
        // the cast, so the uint is never built from a negative int. For example, "-5" gives 0 and
        // "123456789" gives 99999999.
        uint pin = (uint)(int.TryParse(Ps5ConsolePinBox.Text.Trim(), out int parsed) ? Math.Clamp(parsed, 0, 99999999) : 0);

        Ps5LastPairStatusText = "Đang pair...";
        // The header refresh is not awaited, so pairing carries on while the header redraws.
        _ = RefreshPs5WizardHeaderAsync();

        // The Chiaki config import always runs before the PIN pair. If it fails, the PIN pair is
        // never attempted: the status, logs and dirty flag are updated and the handler returns.
        var (iOk, iDetail, iStatus) = await ImportChiakiConfigFromWizardAsync(hostIp);
        if (!iOk)
        {
            Ps5LastPairStatusText = "Chưa có credential pair — kiểm tra register_host.bin Chiaki";
            _ = RefreshPs5WizardHeaderAsync();
            Log($"[PS5 pair] {iStatus}");
            Ps5Log(iStatus);
            _stateManager.MarkDirty();
            RefreshNativeBridgeStatus();
            return;
        }

        var (pOk, pStatusLine) = await PairPs5FromWizardAsync(hostIp, accountB64, pin);
        // On failure the status line itself is shown in the header.
        Ps5LastPairStatusText = pOk ? "Pair OK" : pStatusLine;
        _ = RefreshPs5WizardHeaderAsync();
        Log(pStatusLine);
        Ps5Log(pStatusLine);
    }

    private void Ps5ConsolePinBox_TextChanged(object sender, TextChangedEventArgs e) => Host?.Discovery.HandleConsolePinChanged();

    private void PsnOAuthRedirectBox_TextChanged(object sender, TextChangedEventArgs e) => Host?.Discovery.SanitizeOAuthInput(PsnRedirectTextBox, PsnRedirectHintText, isRefreshTokenInput: false);

    private void PsnNumericIdBox_TextChanged(object sender, TextChangedEventArgs e) => Host?.Discovery.SanitizeOAuthInput(PsnNumericIdTextBox, PsnNumericIdHintText, isRefreshTokenInput: false);

    private void PsnAccountIdBox_TextChanged(object sender, TextChangedEventArgs e) => Host?.Discovery.SanitizeOAuthInput(PsnAccountIdTextBox, PsnAccountIdHintText, isRefreshTokenInput: true);

    private void Ps5PairPinBox_TextChanged(object sender, TextChangedEventArgs e) => Host?.Discovery.SanitizeOAuthInput(Ps5PairPinTextBox, Ps5PairPinHintText, isRefreshTokenInput: false);

    private void Ps5StreamSetting_Changed(object sender, RoutedEventArgs e) => Host?.Discovery.OnStreamSettingChanged(true);

    /// <summary>
    /// Live slider moves pass false and drag completion passes true, so the final value of a drag
    /// is handled like a toggle change.
    /// </summary>
    private void Ps5StreamBitrateSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        => Host?.Discovery.OnStreamSettingChanged(false);

    private void Ps5StreamBitrateSlider_DragCompleted(object sender, RoutedEventArgs e)
        => Host?.Discovery.OnStreamSettingChanged(true);

    private void Ps5StreamBitratePreset_Click(object sender, RoutedEventArgs e)
    {
        // Preset buttons carry their bitrate in Tag. A Tag that does not parse as an int is
        // ignored.
        if (sender is FrameworkElement element && int.TryParse(element.Tag?.ToString(), out int kbps))
            Host?.Discovery.OnBitratePresetClick(kbps);
    }

    private void Ps5StreamReset_Click(object sender, RoutedEventArgs e) => Host?.Discovery.ResetAllStreamSettingsToDefaults();

    private async void Ps5StreamApplyReconnect_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsurePs5PairingAccessGranted(true)) return;
        // Stream settings take effect only in a new Chiaki session. Confirming closes the current
        // session and wakes the PS5 again, while declining leaves everything as it is.
        if (!await AppModal.ConfirmAsync(this, "Áp dụng & reconnect",
                "Chiaki native chỉ nhận stream settings khi mở phiên mới. Session hiện tại sẽ đóng và PS5 được đánh thức lại. Tiếp tục?",
                "Reconnect", "Giữ nguyên"))
        {
            return;
        }

        await ReconnectPs5AfterSettingsChangeAsync();
    }
#endregion
#region Current Delegation Methods
    internal void ApplyFullPresetRuntimeRefreshFromHost()
    {
        // Hotkeys are rebound without being persisted, then each runtime area is reapplied and the
        // overlay and SSE state are pushed to the LAN server last.
        ApplyAndRefreshWindowsHotkeys(false);
        UpdateContextualVisibility();
        UpdateInlineSubtitlePreview();
        ApplyOverlaySettings();
        ApplyTtsSettings();
        RefreshVieNeuInstallState();
        ApplyPronounSettings();
        SyncOverlayStyleToLanServer();
        SyncSseStateToLanServer();
    }
    internal void TriggerRemoteCatalogLazyLoadFromStudio()
    {
        // The remote catalog loads lazily, at most until the first load completes, and never while
        // a load is running. The call is not awaited.
        if (Profile != null && !Profile.HasLoadedRemoteCatalogOnce && !Profile.IsRemoteCatalogLoading)
        {
            RefreshRemoteDictionaryCatalogAsync(autoInstall: true);
        }
    }
    internal void TriggerBackgroundAutoUpdateFromStudio()
    {
        // No new background update starts while one is already downloading.
        if (Updates != null && !Updates.IsBackgroundUpdateDownloading)
        {
            RunUpdateCheckAsync(isSilent: true, showUpToDateDialog: false, isBackgroundUpdate: true);
        }
    }
    internal void RefreshLiveLogsThemeFromHost()
    {
        Catalog?.PipelineAndLogs.RefreshLiveLogsThemeFromController();
    }
    private void LoadOrInitializePresets(bool applyActivePresetIfUiSettingsMissing = false)
    {
        PrimaryView?.Controller.InitializePresets(applyActivePresetIfUiSettingsMissing);
    }
    internal GameGlossary LoadGameGlossarySafe(string gameId)
    {
        // When the view is absent, an empty glossary for the same game id is returned so callers
        // never receive null.
        return PrimaryView?.Coordinator.ResolveGlossary(gameId) ?? GameGlossary.Empty(gameId);
    }
    internal void RefreshActiveGameStudioRuntime()
    {
        PrimaryView?.Coordinator.ApplyActiveGame();
    }
    private void OnPronounGuideLearnedInBackground(string gid)
    {
        PrimaryView?.Coordinator.SwitchGame(gid);
    }
    internal void RefreshGameRulesPageCatalog(bool syncToActiveGame)
    {
        PrimaryView?.Coordinator.RebuildGameRules(syncToActiveGame);
    }
    internal void SyncOverviewStyleEditorToGame(string gameId)
    {
        PrimaryView?.Coordinator.LoadGame(gameId);
    }
    internal void RefreshSpeakerChipLabels()
    {
        PrimaryView?.Coordinator.RefreshSpeakerChips();
    }
    internal void PopulateSpeakerVoiceCombo()
    {
        PrimaryView?.Coordinator.PopulateSpeakerVoiceCombo();
    }
    private void InitializeHelpAndAboutHeader()
    {
        PrimaryView?.Controller.UpdateSystemInfoLabels();
    }
    private void EnsureAboutLicensesLoaded()
    {
        PrimaryView?.Controller.LoadFooterTexts();
    }
    internal void OpenExternalUrl(string url)
    {
        PrimaryView?.Controller.LaunchUrl(url);
    }
    internal void UpdateThemeToggleUi()
    {
        PrimaryView?.Controller.RefreshThemeVisuals();
    }
    private void UpdateThemeBackdropAnimationState()
    {
        PrimaryView?.Controller.UpdateBackdropAnimation();
    }
    private void PageThemes_VisualThemeSelected(string visualThemeId)
    {
        PrimaryView?.Controller.ApplyThemeById(visualThemeId);
    }
    private void PageThemes_ThemePackStatusReported(string message, bool isError)
    {
        PrimaryView?.Controller.ShowStatus(message, isError);
    }
    private void PresetMoreMenu_Click(object sender, RoutedEventArgs e)
        => PrimaryView?.Controller.UpdateContextMenuState();

    private async void PresetCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (PrimaryView != null) await PrimaryView.Controller.ApplyPresetAsync();
    }
    private void OpenNewPresetBox_Click(object sender, RoutedEventArgs e)
        => PrimaryView?.Controller.BeginNewPreset();

    private void CancelNewPreset_Click(object sender, RoutedEventArgs e)
        => PrimaryView?.Controller.HideNewPresetBox();

    private void NewPresetNameBox_KeyDown(object sender, KeyEventArgs e)
        => PrimaryView?.Controller.HandleNameBoxKeyDown(e);

    private void ConfirmSaveNewPreset_Click(object sender, RoutedEventArgs e)
        => PrimaryView?.Controller.CommitNewPreset();

    private void OverwritePreset_Click(object sender, RoutedEventArgs e)
        => PrimaryView?.Controller.OverwriteSelectedPreset();

    private void DeletePreset_Click(object sender, RoutedEventArgs e)
        => PrimaryView?.Controller.DeleteSelectedPreset();

    private void OpenGameRulesPage_Click(object sender, RoutedEventArgs e)
    {
        PrimaryView?.Coordinator.SelectDefaultTabs();
    }
    private void RulesGameCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        PrimaryView?.Coordinator.ApplySelectedGameRule();
    }
    private void GameRulesSubTab_Checked(object sender, RoutedEventArgs e)
    {
        PrimaryView?.Coordinator.UpdatePanelVisibility();
    }
    private void RulesStylePresetCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        PrimaryView?.Coordinator.OnPresetChanged();
    }
    private void RulesStylePromptBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        PrimaryView?.Coordinator.OnStyleEdited();
    }
    private void RulesStylePromptBox_LostFocus(object sender, RoutedEventArgs e)
    {
        PrimaryView?.Coordinator.FlushPendingStyle();
    }
    private void ClearStylePrompt_Click(object sender, RoutedEventArgs e)
    {
        PrimaryView?.Coordinator.ResetStyle();
    }
    private void LoadPronounPairsTable_Click(object sender, RoutedEventArgs e)
    {
        PrimaryView?.Coordinator.ShowPairEditor();
    }
    private void CollapsePronounPairsTable_Click(object sender, RoutedEventArgs e)
    {
        PrimaryView?.Coordinator.UpdateEditorVisibility();
    }
    private void PronounPairFilterBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        PrimaryView?.Coordinator.RefreshPairFilter();
    }
    private void SpeakerFilterBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        PrimaryView?.Coordinator.RefreshSpeakerFilter();
    }
    private void GlossaryFilterBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        PrimaryView?.Coordinator.RefreshGlossaryFilter();
    }
    private void SpeakerNameInputBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        PrimaryView?.Coordinator.UpdateSpeakerHint();
    }
    private void SpeakerAliasesInputBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        PrimaryView?.Coordinator.UpdateGlossaryHint();
    }
    private void AddPronounPair_Click(object sender, RoutedEventArgs e)
    {
        PrimaryView?.Coordinator.AddPairRow();
    }
    private void AddBidirectionalPronounPair_Click(object sender, RoutedEventArgs e)
    {
        PrimaryView?.Coordinator.AddDefaultPairs();
    }
    private void RemovePronounPairRow_Click(object sender, RoutedEventArgs e)
    {
        PrimaryView?.Coordinator.RemovePairRow(sender);
    }
    private void ClearLearnedPairs_Click(object sender, RoutedEventArgs e)
    {
        PrimaryView?.Coordinator.RemoveDefaultPairs();
    }
    private void PreviewSelectedSpeakerVoice_Click(object sender, RoutedEventArgs e)
    {
        PrimaryView?.Coordinator.RefreshVoiceOptions();
    }
    private void PreviewSpeakerChipVoice_Click(object sender, RoutedEventArgs e)
    {
        PrimaryView?.Coordinator.PreviewSpeakerVoice(sender);
    }
    private void SelectSpeakerChip_Click(object sender, RoutedEventArgs e)
    {
        PrimaryView?.Coordinator.EditSpeaker(sender);
    }
    private void AddOrUpdateSpeaker_Click(object sender, RoutedEventArgs e)
    {
        PrimaryView?.Coordinator.SaveSpeaker();
    }
    private void RemoveSpeakerChip_Click(object sender, RoutedEventArgs e)
    {
        PrimaryView?.Coordinator.DeleteSpeaker(sender);
    }
    private void ClearLearnedSpeakers_Click(object sender, RoutedEventArgs e)
    {
        PrimaryView?.Coordinator.RemoveDefaultSpeakers();
    }
    private void AddGlossaryRow_Click(object sender, RoutedEventArgs e)
    {
        PrimaryView?.Coordinator.AddGlossaryRow();
    }
    private void RemoveGlossaryRow_Click(object sender, RoutedEventArgs e)
    {
        PrimaryView?.Coordinator.RemoveGlossaryRow(sender);
    }
    private void ClearGlossaryRows_Click(object sender, RoutedEventArgs e)
    {
        PrimaryView?.Coordinator.ClearGlossaryRows();
    }
    private void ImportGlossaryCsv_Click(object sender, RoutedEventArgs e)
    {
        PrimaryView?.Coordinator.ImportGlossary();
    }
    private void ExportGlossaryCsv_Click(object sender, RoutedEventArgs e)
    {
        PrimaryView?.Coordinator.ExportGlossary();
    }
    private void SaveGameRules_Click(object sender, RoutedEventArgs e)
    {
        PrimaryView?.Coordinator.SaveStudio();
    }
    private void ExportGameRulesBundle_Click(object sender, RoutedEventArgs e)
    {
        PrimaryView?.Coordinator.ExportGuide();
    }
    private void ImportGameRulesBundle_Click(object sender, RoutedEventArgs e)
    {
        PrimaryView?.Coordinator.ImportGuide();
    }
    private void ResetGameRulesToTemplate_Click(object sender, RoutedEventArgs e)
    {
        PrimaryView?.Coordinator.ResetGameGuide();
    }
    private void AutoUpdateCheck_Changed(object sender, RoutedEventArgs e)
        => PrimaryView?.Controller.ApplyOptionalSettings();

    private void OpenReleasePage_Click(object sender, RoutedEventArgs e)
        => PrimaryView?.Controller.OpenHelpLink();

    private void OpenOfficialWebsite_Click(object sender, RoutedEventArgs e)
        => PrimaryView?.Controller.OpenDocsLink();

    private void OpenWebGuides_Click(object sender, RoutedEventArgs e)
        => PrimaryView?.Controller.OpenSupportLink();

    private void OpenCommunityLink_Click(object sender, RoutedEventArgs e)
        => PrimaryView?.Controller.OpenLinkFromSender(sender);

    private void CopyCommunityLink_Click(object sender, RoutedEventArgs e)
        => PrimaryView?.Controller.OpenLink(sender);

    private void OpenContactEmail_Click(object sender, RoutedEventArgs e)
        => PrimaryView?.Controller.OpenReleaseNotesLink();

    private void CopyContactEmail_Click(object sender, RoutedEventArgs e)
        => PrimaryView?.Controller.CheckToolAvailability();

    private void OpenProjectGithub_Click(object sender, RoutedEventArgs e)
        => PrimaryView?.Controller.OpenLicenseLink();

    private void OpenAiProviderPortal_Click(object sender, RoutedEventArgs e)
        => PrimaryView?.Controller.OpenLinkFromTag(sender);

    private void ToggleTheme_Click(object sender, RoutedEventArgs e)
        => PrimaryView?.Controller.ToggleThemeMode();
#endregion
#region VieNeu TTS Tiers
    /// <summary>
    /// Without a Translator, the tier key falls back to "medium".
    /// </summary>
    internal string GetSelectedVieNeuQualityTierKey() => Translator?.Pipeline.GetSelectedQualityTierKey() ?? "medium";
    internal void SelectVieNeuQualityTier(string? rawTier) => Translator?.Pipeline.SelectQualityTier(rawTier);

    private void VieNeuTier_Changed(object sender, RoutedEventArgs e) => Translator?.Pipeline.OnTierSelectionChanged();

    private async void UninstallVieNeuNano_Click(object sender, RoutedEventArgs e)
    {
        if (!await AppModal.ConfirmAsync(this, "Gỡ VieNeu Nano",
                "Gỡ bỏ bản VieNeu Nano? Các Voice Clone đã lưu sẽ tự động gợi ý cài lại bản tương ứng (Low/Fast/Medium) khi cần.",
                "Gỡ bỏ", "Thoát"))
        {
            return;
        }

        try
        {
            string dest = VieNeuBrand.LocalNanoDir;
            string python = Path.Combine(VieNeuBrand.NanoOnnxDir, ".venv", "Scripts", "python.exe");
            // The server is stopped before its folder is deleted, because the python it runs lives
            // inside that folder.
            await StopVieNeuServerIfOwnedAsync(python, dest);
            if (Directory.Exists(dest))
            {
                // Deletion runs on a worker thread so the UI stays responsive.
                await Task.Run(() => ShellUtils.NukeDirectory(dest));
            }
            await RefreshVieNeuInstallStateAsync();
        }
        catch (Exception ex)
        {
            VieNeuStatusText.Text = $"Gỡ lỗi: {ex.Message}";
            Log($"[VieNeu] {ex}");
        }
    }

    private async void InstallVieNeuTurbo_Click(object sender, RoutedEventArgs e)
        => await InstallOrSwitchVieNeuAsync(VieNeuBrand.SpeedTurboKey);

    private async void UninstallVieNeuTurbo_Click(object sender, RoutedEventArgs e)
    {
        if (!await AppModal.ConfirmAsync(this, "Gỡ VieNeu Turbo",
                "Gỡ bỏ bản VieNeu Turbo? Các Voice clone lưu từ Turbo sẽ được gợi ý tự động cài lại bản Fast tương thích khi cần.",
                "Gỡ bỏ", "Thoát"))
        {
            return;
        }

        try
        {
            string python = Path.Combine(VieNeuBrand.TurboDir, ".venv", "Scripts", "python.exe");
            await StopVieNeuServerIfOwnedAsync(python, VieNeuBrand.TurboDir);
            await Task.Run(() => ShellUtils.NukeDirectory(VieNeuBrand.TurboDir));
            await RefreshVieNeuInstallStateAsync();
        }
        catch (Exception ex)
        {
            VieNeuStatusText.Text = $"Gỡ lỗi: {ex.Message}";
            Log($"[VieNeu] {ex}");
        }
    }

    private async void UninstallPiper_Click(object sender, RoutedEventArgs e)
    {
        if (!await AppModal.ConfirmAsync(this, "Gỡ Piper TTS",
                "Gỡ bỏ Piper TTS? Chọn một official voice khác hoặc cấu hình RK3588/Android nếu cần dùng engine khác.",
                "Gỡ bỏ", "Thoát"))
        {
            return;
        }

        try
        {
            await Task.Run(() => ShellUtils.NukeDirectory(VieNeuBrand.PiperLocalDir));
            await RefreshVieNeuInstallStateAsync();
        }
        catch (Exception ex)
        {
            VieNeuStatusText.Text = $"Gỡ lỗi: {ex.Message}";
            Log($"[Piper] {ex}");
        }
    }

    private async void AcceptTurboSwitchNano_Click(object sender, RoutedEventArgs e)
    {
        if (!await AppModal.ConfirmAsync(this, "Chuyển sang bản nhẹ?",
                "Chuyển cấu hình runtime từ Turbo sang Nano? Các Voice clone từ Turbo sẽ tự động fallback hoặc yêu cầu tạo lại.",
                "Chuyển sang bản nhẹ", "Giữ Turbo"))
        {
            return;
        }

        // The auto-dismiss timer is cancelled before the alert is hidden so it cannot act on the
        // alert later.
        _turboAutoDismissCts?.Cancel();
        VieNeuTurboIncompatibleAlert.Visibility = Visibility.Collapsed;
        // Switching only resets the configured version to the default. Nothing is uninstalled
        // here.
        App.AppSettings.VieNeuVersion = VieNeuBrand.DefaultVersion;
        UpdateVieNeuSelectionVisuals();
        VieNeuStatusText.Text = "✅ Đã chuyển cấu hình runtime sang bản nhẹ (Nano).";
        await RefreshVieNeuInstallStateAsync();
    }

    private void DismissTurboAlert_Click(object sender, RoutedEventArgs e)
        => Translator?.Pipeline.DismissTurboAlert();

    internal Task StopAllPipelinesAndClearOverlaysForLockAsync()
        => Catalog?.ResetTransientUiAsync() ?? Task.CompletedTask;

    internal void SyncHostAfterGameContextChanged(bool applyStyleEditorAndTts)
    {
        // The pipeline game and ROI are synced first so the studio runtime refresh sees the new
        // game.
        SyncActivePipelineGameAndRoi();
        RefreshActiveGameStudioRuntime();
        // With the style editor and TTS applied, the TV align UI always refreshes and the method
        // returns early. Otherwise the TV align UI refreshes only once the window is loaded.
        if (applyStyleEditorAndTts)
        {
            SyncOverviewStyleEditorToGame(GetActiveGameId());
            ApplyTtsSettings();
            RefreshTvGameAlignUi();
            return;
        }
        if (IsLoaded) RefreshTvGameAlignUi();
    }

    internal bool CanShellPresentAutoUpdateModal()
    {
        // The update modal is never presented while the window is unloaded, hidden or minimized,
        // or while another update modal or the outdated-TV modal is open.
        if (!IsLoaded || !IsVisible || WindowState == WindowState.Minimized)
            return false;
        if (isAutoUpdateModalOpen || (DownloadQueue?.ServerManager.IsOutdatedTvModalOpen ?? false))
            return false;
        return Catalog?.IsBlockedByOpenWindows(OwnedWindows) ?? false;
    }
#endregion
}
