/*
 * Drives the main window's TV companion panel. It reads saved TVs from a SavedTvStore and
 * connected TV clients from the LAN ClientHub, then renders the selector, status panel and launch
 * button from them. Probing, pairing, PIN pairing and connecting are delegated to a
 * TvPairingService, which is built here with three file-loading delegates. Background work runs on
 * Task.Run and sends UI changes back through the dispatcher. A busy flag set by SetBusyState
 * blocks new reconnect, scan and auto-connect attempts. A suppression flag stops the selector and
 * checkbox handlers from reacting to the changes Refresh makes itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using DictionaryCatalog;
using Messaging;
using PS5Translator.Core.LanServer;
using PS5Translator.Windows.Modules.TvAndLanCompanion;
using ScreenTranslation;

namespace App.Composition;

public sealed class TvCompanionController
{
    private readonly EventBus _eventBus;
    private readonly TvSettingsStore _settings;
    private readonly MainWindowCallbacks _callbacks;
    private readonly MainWindowControls _view;
    private readonly Func<ClientHub?> _getLanServer;
    private readonly Action _ensureRemoteListenerStarted;
    private readonly SavedTvStore _remoteStore;
    private readonly TvPairingService _remoteWorkflow;
    /// <summary>
    /// Cancellation source for the current PairTvAsync run. Each run cancels and replaces it, and
    /// Shutdown cancels and drops it.
    /// </summary>
    private CancellationTokenSource? _remoteProbeCts;
    /// <summary>
    /// Written only by SetBusyState, sometimes from a background thread. While true,
    /// ReconnectLastAsync, ScanForTvsAsync and OnLanInfoChanged return at once.
    /// </summary>
    private bool _remoteRefreshInFlight;
    /// <summary>
    /// True only while Refresh rebuilds the controls, so OnSelectedTvChanged and
    /// OnAutoLaunchToggled ignore changes made by rendering.
    /// </summary>
    private bool _suppressRemoteSelectionEvents;
    /// <summary>
    /// Makes StartDiscovery's probe of the last known IP happen at most once per controller
    /// instance.
    /// </summary>
    private bool _lastTvReconnectAttempted;
    /// <summary>
    /// The user's choice for the status grid while connected. Null means no choice yet, which hides
    /// the grid; it is reset to null whenever the TV is not connected.
    /// </summary>
    private bool? _statusPanelExpanded;

    public TvCompanionController(
        EventBus eventBus,
        ITranslationClient dialogOwner,
        HttpClient httpClient,
        TvSettingsStore settings,
        MainWindowCallbacks callbacks,
        MainWindowControls view,
        Func<ClientHub?> getLanServer,
        Action ensureRemoteListenerStarted)
    {
        _eventBus = eventBus;
        _settings = settings;
        _callbacks = callbacks;
        _view = view;
        _getLanServer = getLanServer;
        _ensureRemoteListenerStarted = ensureRemoteListenerStarted;
        // The store gets the dialog owner and is shared with the pairing service, so saved TVs and
        // the selection are seen by both.
        _remoteStore = new SavedTvStore(dialogOwner);
        // The service gets three delegates: one reads a saved text file per device id, one loads
        // an RSA key from disk, and one gives the key file path.
        _remoteWorkflow = new TvPairingService(
            httpClient,
            _remoteStore,
            LoadSavedText,
            LoadAndroidPrivateKey,
            GetKeyFilePath);

        // Passes OnLanInfoChanged to the bus for LanInfoEvent, so a change in LAN info can start
        // an automatic connect to the default TV.
        _eventBus.Publish<LanInfoEvent>(OnLanInfoChanged);
    }

    public TvPairingService RemoteCoordinator => _remoteWorkflow;

    public void Refresh()
    {
        // Refresh can be called from any thread. Off the UI thread it queues itself on the
        // dispatcher and returns, which lets background tasks call it directly.
        if (!_callbacks.UiDispatcher.CheckAccess())
        {
            _callbacks.UiDispatcher.BeginInvoke(new Action(Refresh));
            return;
        }

        IReadOnlyList<TvDevice> savedTvs = _remoteStore.GetSavedTvs();
        TvDevice? selected = _remoteStore.GetDefault();
        bool hasSelection = selected != null;
        (bool hasTvClient, bool isConnected, bool lanOutdated) = ComputeRemoteUiState();

        // Rendering clears and refills the selector and sets the checkbox, so the flag is raised
        // first. The finally block clears it even if rendering throws.
        _suppressRemoteSelectionEvents = true;
        try
        {
            RenderRemoteUiState(savedTvs, selected, hasSelection, hasTvClient);
            RenderSelectedTarget(selected, hasSelection, isConnected, lanOutdated);
            SetStatusPanelUi(isConnected);
        }
        finally
        {
            _suppressRemoteSelectionEvents = false;
        }
    }

    public void RecordPanelVisibility()
    {
        if (_view.TvStatusGrid == null)
        {
            return;
        }

        // Acts as a toggle: the stored preference is the opposite of the current visibility. A
        // visible grid becomes false and is hidden while connected. While disconnected,
        // SetStatusPanelUi resets the preference and keeps the grid shown, so the toggle has no
        // effect.
        bool visible = _view.TvStatusGrid.Visibility == Visibility.Visible;
        _statusPanelExpanded = !visible;
        bool isConnected = ComputeRemoteUiState().IsConnected;
        SetStatusPanelUi(isConnected);
    }

    public void StartDiscovery()
    {
        // Runs only when no TV is saved and no attempt has been made yet.
        if (_lastTvReconnectAttempted || _remoteStore.HasAnySavedTv)
        {
            return;
        }

        string? lastIp = _settings.LastTvIp;
        if (string.IsNullOrWhiteSpace(lastIp))
        {
            return;
        }

        // Set before the task starts, so a failed probe is still not retried by later calls.
        _lastTvReconnectAttempted = true;
        Task.Run(async () =>
        {
            try
            {
                // No timeout is given here. Exceptions are swallowed, and the UI refreshes only
                // when a device comes back.
                TvDevice? tv = await _remoteWorkflow.ProbeDeviceAsync(lastIp, default).ConfigureAwait(false);
                if (tv != null)
                {
                    Refresh();
                }
            }
            catch
            {
            }
        });
    }

    public void OnDeviceConnected(ConnectedTvDeviceInfo device)
    {
        if (device == null)
        {
            return;
        }

        // Only devices whose Os value passes VersionHelper.ParseBoolFlag are resolved.
        // HasActiveTvConnection applies the same test.
        if (!VersionHelper.ParseBoolFlag(device.Os))
        {
            return;
        }

        Task.Run(async () =>
        {
            try
            {
                TvDevice? tv = await _remoteWorkflow.ResolveDeviceAsync(device, default).ConfigureAwait(false);
                if (tv != null)
                {
                    Refresh();
                }
            }
            catch
            {
            }
        });
    }

    /// <summary>
    /// The TV installer window's post-install step: pairs and saves the TV it installed to.
    /// </summary>
    public async Task ConnectAsync(string platform, string ip, Action<string> progress, CancellationToken token)
    {
        // Every exception, cancellation included, is swallowed. Refresh runs only when pairing
        // completes without throwing.
        try
        {
            await _remoteWorkflow.PairDeviceAsync(platform, ip, progress, token).ConfigureAwait(false);
            Refresh();
        }
        catch
        {
        }
    }

    public async Task ReconnectLastAsync()
    {
        // A connect or pairing run is already in progress, so this call is ignored.
        if (_remoteRefreshInFlight)
        {
            return;
        }

        TvDevice? selected = _remoteStore.GetDefault();
        // With no default TV there is nothing to reconnect to, so the user gets the picker
        // instead.
        if (selected == null)
        {
            await ScanForTvsAsync();
            return;
        }

        // Reconnects to the default TV without forcing a repair.
        await PairTvAsync(selected.Id, false);
    }

    public async Task ScanForTvsAsync()
    {
        if (_remoteRefreshInFlight)
        {
            return;
        }

        // The picker gets discovery and saved-list delegates. It returns no value when closed
        // without a choice.
        var picked = _callbacks.ShowLanTvPickerDialog(DiscoverTvsAsync, GetSavedTvs);
        if (!picked.HasValue)
        {
            return;
        }

        (DeviceIdentity? discovered, TvDevice? saved, bool forceRepair) = picked.Value;
        TvDevice tv;
        // A saved entry takes priority over a discovered one. If neither is set, nothing happens.
        if (saved != null)
        {
            tv = saved;
        }
        else if (discovered != null)
        {
            // A discovered device is turned into a TvDevice record. The third argument is the
            // inverse of forceRepair.
            tv = _remoteWorkflow.CreateDeviceRecord(discovered, true, !forceRepair);
        }
        else
        {
            return;
        }

        // The choice is stored and shown before pairing starts, so the selector already shows the
        // target while the busy state is active.
        _remoteStore.SetSelectedId(tv.Id);
        Refresh();
        await PairTvAsync(tv.Id, forceRepair);
    }

    public void OnSelectedTvChanged()
    {
        if (_suppressRemoteSelectionEvents)
        {
            return;
        }

        // Reads the Tag, which PopulateTargetSelector sets to the TvDevice Id. Items without a
        // non-blank string tag are ignored.
        if (_view.LanguageSelector?.SelectedItem is ComboBoxItem item &&
            item.Tag is string id &&
            !string.IsNullOrWhiteSpace(id))
        {
            _remoteStore.SetSelectedId(id);
            Refresh();
        }
    }

    public void OnAutoLaunchToggled()
    {
        if (_suppressRemoteSelectionEvents || _view.TvAutoLaunchOnStartCheck == null)
        {
            return;
        }

        bool? isChecked = _view.TvAutoLaunchOnStartCheck.IsChecked;
        // An indeterminate (null) check state counts as off.
        bool enabled = isChecked.GetValueOrDefault();
        _remoteStore.SetAutoLaunchOnStart(enabled);
        _callbacks.SetTvModuleStatus(
            enabled
                ? EmbeddedResourceStore.Lookup(1697, 47323, 95, -434923217)
                : EmbeddedResourceStore.Lookup(1696, 47214, 109, -1111899883),
            TvModuleStatusTone.Info);
    }

    public void Shutdown()
    {
        // Cancel is wrapped because it can throw if the source has already been disposed. The
        // field is cleared so a later Shutdown or PairTvAsync skips it.
        try { _remoteProbeCts?.Cancel(); } catch { }
        _remoteProbeCts?.Dispose();
        _remoteProbeCts = null;
        _remoteWorkflow.ReleaseSessionAsync();
    }

    private void OnLanInfoChanged(LanInfoEvent evt)
    {
        // Guards run in order: not busy, auto-launch on, a TV saved, no live TV client, and a
        // default TV present. Failing any one ends the call quietly.
        if (_remoteRefreshInFlight || !_remoteStore.AutoLaunchOnStart)
        {
            return;
        }

        if (!_remoteStore.HasAnySavedTv)
        {
            return;
        }

        if (HasActiveTvConnection())
        {
            return;
        }

        TvDevice? savedTv = _remoteStore.GetDefault();
        if (savedTv == null)
        {
            return;
        }

        int port = evt.LanPort;
        // The event's port is used only if it lies in 1..65535. For example, a LanPort of 0 falls
        // back to ResolveLanPort.
        int lanPort = port > 0 && port <= 65535 ? evt.LanPort : ResolveLanPort();
        Task.Run(async () =>
        {
            try
            {
                await ConnectWithTimeoutAsync(savedTv, lanPort).ConfigureAwait(false);
            }
            catch
            {
            }
        });
    }

    private async Task ConnectWithTimeoutAsync(TvDevice tv, int lanPort)
    {
        // SetBusyState sets the busy flag at once on this thread, and the label text is queued to
        // the UI.
        SetBusyState(true, EmbeddedResourceStore.Lookup(1716, 47896, 11, -620183431) + tv.DisplayName + EmbeddedResourceStore.Lookup(191, 6314, 3, -1985006851));
        try
        {
            // The whole connect attempt is limited to 11 seconds. Exceptions pass to the caller's
            // empty catch, after finally has cleared the busy state.
            using (var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(11)))
            {
                // Called with forceRepair false and the fourth flag false (PairTvAsync passes
                // true). Progress goes to ReportStatus, which marshals to the UI.
                PairingResult result = await _remoteWorkflow
                    .ConnectTvAsync(tv.Id, lanPort, false, false, ReportStatus, timeoutCts.Token)
                    .ConfigureAwait(false);
                // The result is handled on the UI thread. A success sets a Success status; a
                // failure is only written to the log and leaves the module status alone.
                _callbacks.UiDispatcher.BeginInvoke(new Action(() =>
                {
                    if (result.Succeeded)
                    {
                        _callbacks.SetTvModuleStatus(result.Message, TvModuleStatusTone.Success);
                        return;
                    }

                    _callbacks.LogStatus(EmbeddedResourceStore.Lookup(1715, 47879, 17, -180009565) + result.Message);
                }));
            }
        }
        finally
        {
            SetBusyState(false, null);
        }
    }

    private async Task PairTvAsync(string id, bool forceRepair)
    {
        // The listener is started first because ResolveLanPort prefers the running hub's port over
        // the text box.
        _ensureRemoteListenerStarted();
        int lanPort = ResolveLanPort();
        // Any earlier pairing run is cancelled before a new 24-second source is made. That limit
        // covers the whole run, including restoring the PIN session.
        _remoteProbeCts?.Cancel();
        _remoteProbeCts?.Dispose();
        _remoteProbeCts = new CancellationTokenSource(TimeSpan.FromSeconds(24));
        CancellationToken token = _remoteProbeCts.Token;
        // The busy text depends on forceRepair. The non-repair text is the same one
        // DescribeProgress falls back to.
        SetBusyState(true, forceRepair
            ? EmbeddedResourceStore.Lookup(1717, 47907, 28, -991955903)
            : EmbeddedResourceStore.Lookup(1714, 47857, 22, -238489563));

        try
        {
            try
            {
                // Awaited without ConfigureAwait(false), so the code after it resumes on the
                // caller's captured context. The callbacks below are then called directly, without
                // the dispatcher.
                PairingResult result = await _remoteWorkflow.ConnectTvAsync(id, lanPort, forceRepair, true, UpdateConnectionProgress, token);
                // The PIN flow runs only when the result asks for it and carries a device to pair.
                if (result.NeedsAndroidPinPairing && result.Device != null)
                {
                    await PairWithAndroidPinAsync(result.Device, lanPort, token);
                    // The PIN path returns without publishing LaunchStatus. The finally
                    // block still clears the busy state.
                    return;
                }

                _callbacks.SetTvModuleStatus(result.Message, result.Succeeded ? TvModuleStatusTone.Success : TvModuleStatusTone.Warning);
                // Status and LaunchStatus are published for both success and failure; the tone and
                // flag carry the result.
                _eventBus.Publish(new LaunchStatus(false, result.Message, result.Succeeded));
            }
            catch (OperationCanceledException)
            {
                // Timeouts from the 24-second source, or a cancel by a newer run or Shutdown, end
                // up here with a neutral tone.
                _callbacks.SetTvModuleStatus(EmbeddedResourceStore.Lookup(1718, 47935, 39, -2100750061), TvModuleStatusTone.Neutral);
            }
            catch (Exception ex)
            {
                // Any other failure is shown as a warning with the exception message appended.
                _callbacks.SetTvModuleStatus(EmbeddedResourceStore.Lookup(1719, 47974, 35, -1115809551) + ex.Message, TvModuleStatusTone.Warning);
            }
        }
        finally
        {
            SetBusyState(false, null);
        }
    }

    private async Task PairWithAndroidPinAsync(TvDevice tv, int lanPort, CancellationToken token)
    {
        _callbacks.SetTvModuleStatus(
            EmbeddedResourceStore.Lookup(1720, 48009, 45, -657243977) + tv.DisplayName + EmbeddedResourceStore.Lookup(191, 6314, 3, -1985006851),
            TvModuleStatusTone.Info);

        (bool started, string error) = await _remoteWorkflow.RestoreSessionAsync(tv.Id, token);
        // The session must be restored before the PIN dialog opens. If it fails, its error is
        // shown and no dialog appears.
        if (!started)
        {
            _callbacks.SetTvModuleStatus(error, TvModuleStatusTone.Warning);
            return;
        }

        (bool paired, string message) = _callbacks.ShowAndroidPinPairingDialog(tv.DisplayName, async pin =>
        {
            PairingResult result = await _remoteWorkflow.RenewCertificateAsync(pin, lanPort, CancellationToken.None);
            return (result.Succeeded, result.Message);
        });

        // If pairing did not finish, the restored session is released.
        if (!paired)
        {
            await _remoteWorkflow.ReleaseSessionAsync();
        }

        // A blank message leaves the earlier status text in place.
        if (!string.IsNullOrWhiteSpace(message))
        {
            _callbacks.SetTvModuleStatus(message, paired ? TvModuleStatusTone.Success : TvModuleStatusTone.Warning);
        }
    }

    private void SetBusyState(bool busy, string? statusText)
    {
        // The flag changes synchronously on the calling thread, while the control updates are
        // queued.
        _remoteRefreshInFlight = busy;
        _callbacks.UiDispatcher.BeginInvoke(new Action(() =>
        {
            if (_view.LaunchTvAppButton != null)
            {
                _view.LaunchTvAppButton.IsEnabled = !busy;
            }

            // The label changes only when becoming busy with a non-blank text. Clearing relies on
            // the Refresh below.
            if (busy && _view.ConnectionLabel != null && !string.IsNullOrWhiteSpace(statusText))
            {
                _view.ConnectionLabel.Text = statusText;
            }

            if (!busy)
            {
                // Leaving the busy state rebuilds the whole panel, since the connection state may
                // have changed.
                Refresh();
            }
        }));
    }

    private void RenderRemoteUiState(
        IReadOnlyList<TvDevice> savedTvs,
        TvDevice? selected,
        bool hasSelection,
        bool hasTvClient)
    {
        PopulateTargetSelector(savedTvs, selected, hasTvClient);

        if (_view.TvAutoLaunchOnStartCheck != null)
        {
            _view.TvAutoLaunchOnStartCheck.IsChecked = _remoteStore.AutoLaunchOnStart;
        }

        // Example: a selected TV but no TV client shows the status border and content grid, but
        // keeps the content border hidden.
        if (_view.StatusBorder != null)
        {
            _view.StatusBorder.Visibility = hasTvClient || hasSelection
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        if (_view.ContentBorder != null)
        {
            _view.ContentBorder.Visibility = hasTvClient && hasSelection
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        if (_view.ContentGrid != null)
        {
            _view.ContentGrid.Visibility = hasSelection
                ? Visibility.Visible
                : Visibility.Collapsed;
        }
    }

    private void PopulateTargetSelector(IReadOnlyList<TvDevice> readyTargets, TvDevice? selected, bool httpEnabled)
    {
        if (_view.LanguageSelector != null)
        {
            _view.LanguageSelector.Items.Clear();
            // If the selected id is missing from the list, the first item is selected. Ids are
            // matched case-insensitively.
            int selectedIndex = 0;
            for (int i = 0; i < readyTargets.Count; i++)
            {
                TvDevice profile = readyTargets[i];
                _view.LanguageSelector.Items.Add(new ComboBoxItem
                {
                    Content = profile.ShortLabel,
                    Tag = profile.Id,
                });

                if (selected != null && string.Equals(profile.Id, selected.Id, StringComparison.OrdinalIgnoreCase))
                {
                    selectedIndex = i;
                }
            }

            // An empty list leaves the selector with no selection.
            if (readyTargets.Count > 0)
            {
                _view.LanguageSelector.SelectedIndex = selectedIndex;
            }
        }

        // The third parameter receives hasTvClient from Refresh. Two or more TVs show the left and
        // right panels. Exactly one TV, no TV client and a selection show the left panel and the
        // voice panel.
        bool showMultiple = readyTargets.Count >= 2;
        bool showSingle = readyTargets.Count == 1 && !httpEnabled && selected != null;

        if (_view.LeftPanel != null)
        {
            _view.LeftPanel.Visibility = showMultiple || showSingle
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        if (_view.RightPanel != null)
        {
            _view.RightPanel.Visibility = showMultiple
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        if (_view.VoicePanel != null)
        {
            _view.VoicePanel.Visibility = showSingle
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        if (_view.VoiceLabel != null && showSingle)
        {
            // showSingle is true only when selected is non-null, so the dereference cannot fail.
            _view.VoiceLabel.Text = selected!.ShortLabel;
        }
    }

    private void RenderSelectedTarget(TvDevice? selected, bool hasSelection, bool isConnected, bool lanOutdated)
    {
        // The style is applied only if the host resource exists and is a Style.
        Style? readyStyle = _callbacks.FindHostResource(EmbeddedResourceStore.Lookup(96, 2751, 18, -1302302759)) as Style;

        if (_view.OpenLanTvPickerButton != null && readyStyle != null)
        {
            _view.OpenLanTvPickerButton.Style = readyStyle;
        }

        if (_view.OpenTvInstallerButton != null)
        {
            _view.OpenTvInstallerButton.Content = EmbeddedResourceStore.Lookup(1619, 45002, 22, -1412312489);
            if (readyStyle != null)
            {
                _view.OpenTvInstallerButton.Style = readyStyle;
            }
        }

        if (_view.RefreshLabel != null)
        {
            _view.RefreshLabel.Text = hasSelection
                ? EmbeddedResourceStore.Lookup(1699, 47443, 8, -1597377299)
                : EmbeddedResourceStore.Lookup(1698, 47418, 25, -234472421);
        }

        // Without a selection there is nothing to launch, so the button is hidden and nothing more
        // is rendered.
        if (!hasSelection)
        {
            if (_view.LaunchTvAppButton != null)
            {
                _view.LaunchTvAppButton.Visibility = Visibility.Collapsed;
            }

            return;
        }

        // Needs both controls; if either is missing, the rest is skipped.
        if (_view.LaunchTvAppButton == null || _view.ConnectionLabel == null)
        {
            return;
        }

        _view.LaunchTvAppButton.Visibility = Visibility.Visible;

        Style? activeStyle = _callbacks.FindHostResource(EmbeddedResourceStore.Lookup(1703, 47556, 19, -888477769)) as Style;
        if (activeStyle != null)
        {
            _view.LaunchTvAppButton.Style = activeStyle;
        }

        // Connected and not connected get different label text and tooltip, both built around the
        // TV's short label.
        if (isConnected)
        {
            _view.ConnectionLabel.Text = EmbeddedResourceStore.Lookup(1706, 47655, 19, -608511443);
            _view.LaunchTvAppButton.ToolTip = EmbeddedResourceStore.Lookup(1704, 47575, 17, -1782474359) + selected!.ShortLabel +
                EmbeddedResourceStore.Lookup(1705, 47592, 63, -538362287);
            return;
        }

        // Only the not-connected label uses the shortened display name.
        string name = ShortenTvName(selected!.DisplayName, selected.Platform);
        _view.ConnectionLabel.Text = EmbeddedResourceStore.Lookup(1702, 47541, 15, -1033868985) + name;
        _view.LaunchTvAppButton.ToolTip = EmbeddedResourceStore.Lookup(1700, 47451, 48, -492323279) + selected.ShortLabel +
            EmbeddedResourceStore.Lookup(1701, 47499, 42, -845045693);
    }

    private void SetStatusPanelUi(bool isConnected)
    {
        if (_view.ToggleTvOnboardingGuideButton != null)
        {
            _view.ToggleTvOnboardingGuideButton.Visibility = isConnected
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        // Disconnecting drops the user's choice, so the grid is shown now and starts hidden on the
        // next connection.
        if (!isConnected)
        {
            _statusPanelExpanded = null;
        }

        // Example: connected with no choice gives false, so the grid is hidden; disconnected
        // always gives true.
        bool showStatus = !isConnected || _statusPanelExpanded.GetValueOrDefault();

        if (_view.TvStatusGrid != null)
        {
            _view.TvStatusGrid.Visibility = showStatus
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        if (_view.InstallLabel != null)
        {
            _view.InstallLabel.Text = showStatus
                ? EmbeddedResourceStore.Lookup(1708, 47753, 29, -2126278171)
                : EmbeddedResourceStore.Lookup(1707, 47674, 79, -1733482957);
        }
    }

    private (bool HasTvClient, bool IsConnected, bool LanOutdated) ComputeRemoteUiState()
    {
        // No hub, or a stopped hub, means no client, no connection and nothing outdated.
        ClientHub? lanServer = _getLanServer();
        if (lanServer == null || !lanServer.IsRunning)
        {
            return (false, false, false);
        }

        IReadOnlyList<ConnectedTvDeviceInfo> connectedDevices = lanServer.GetConnectedTvDevices();
        bool hasTvClient = false;
        bool lanOutdated = false;

        for (int i = 0; i < connectedDevices.Count; i++)
        {
            ConnectedTvDeviceInfo device = connectedDevices[i];
            // Devices whose Os equals this looked-up value are not counted as TV clients.
            if (device.Os.Equals(EmbeddedResourceStore.Lookup(1653, 46050, 3, -1716082269), StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            hasTvClient = true;
            if (device.IsOutdated)
            {
                lanOutdated = true;
            }
        }

        // Connected only if at least one client counts and none is outdated. For example, two
        // clients with one outdated give (true, false, true).
        return (hasTvClient, hasTvClient && !lanOutdated, lanOutdated);
    }

    private bool HasActiveTvConnection()
    {
        ClientHub? lanServer = _getLanServer();
        if (lanServer == null || !lanServer.IsRunning)
        {
            return false;
        }

        IReadOnlyList<ConnectedTvDeviceInfo> connectedDevices = lanServer.GetConnectedTvDevices();
        for (int i = 0; i < connectedDevices.Count; i++)
        {
            // Unlike ComputeRemoteUiState, one flagged device that is not outdated is enough.
            if (VersionHelper.ParseBoolFlag(connectedDevices[i].Os) && !connectedDevices[i].IsOutdated)
            {
                return true;
            }
        }

        return false;
    }

    private int ResolveLanPort()
    {
        // The hub's port is used whenever a hub object exists, even a stopped one. Otherwise the
        // text box is parsed, and that text may be null.
        return _getLanServer()?.Port ?? TvSettingsStore.ParsePort(_view.LanPortBox?.Text);
    }

    private static string ShortenTvName(string displayName, string platform)
    {
        // A null display name is treated as empty. An empty name falls back to the platform's
        // classification.
        string name = (displayName ?? string.Empty).Trim();
        if (name.Length == 0)
        {
            return TvDevice.ClassifyPlatform(platform);
        }

        // Names longer than 18 characters are cut to 16, trimmed, and given a suffix. A
        // 20-character name becomes 16 characters plus the suffix, while an 18-character name is
        // kept as it is.
        if (name.Length > 18)
        {
            return name.Substring(0, 16).TrimEnd() + EmbeddedResourceStore.Lookup(1709, 47782, 3, -1834310105);
        }

        return name;
    }

    /// <summary>
    /// Substring checks run in order and the first match wins. Anything else maps to the generic
    /// text that PairTvAsync also uses.
    /// </summary>
    private static string DescribeProgress(string message)
    {
        if (message.Contains(EmbeddedResourceStore.Lookup(1710, 47785, 13, -1988431607), StringComparison.OrdinalIgnoreCase))
        {
            return EmbeddedResourceStore.Lookup(1711, 47798, 17, -1925260167);
        }

        if (message.Contains(EmbeddedResourceStore.Lookup(1712, 47815, 14, -513204591), StringComparison.OrdinalIgnoreCase))
        {
            return EmbeddedResourceStore.Lookup(1713, 47829, 28, -765792855);
        }

        return EmbeddedResourceStore.Lookup(1714, 47857, 22, -238489563);
    }

    private static string? LoadSavedText(string id)
    {
        try
        {
            string folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                EmbeddedResourceStore.Lookup(124, 3521, 13, -1200436743),
                EmbeddedResourceStore.Lookup(1404, 37918, 5, -1009748163),
                EmbeddedResourceStore.Lookup(583, 18054, 5, -870965005));
            // Colons become underscores so the id can form a file name; for example "a:b" becomes
            // "a_b".
            string safeId = id.Trim().Replace(':', '_');
            string path = Path.Combine(
                folder,
                EmbeddedResourceStore.Lookup(1547, 42580, 6, -548877681) + safeId + EmbeddedResourceStore.Lookup(1548, 42586, 4, -251396311));
            // A missing file, or any error including a null id, gives null instead of an
            // exception.
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }
        catch
        {
            return null;
        }
    }

    private static RSA? LoadAndroidPrivateKey()
    {
        try
        {
            string path = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                EmbeddedResourceStore.Lookup(124, 3521, 13, -1200436743),
                EmbeddedResourceStore.Lookup(1404, 37918, 5, -1009748163),
                EmbeddedResourceStore.Lookup(585, 18061, 7, -1621062965),
                EmbeddedResourceStore.Lookup(1405, 37923, 11, -1807095033));
            if (!File.Exists(path))
            {
                return null;
            }

            string pem = File.ReadAllText(path);
            // The 2048-bit key made here is replaced by the key imported from the PEM text. A read
            // or parse failure gives null.
            var rsa = RSA.Create(2048);
            rsa.ImportFromPem(pem.AsSpan());
            return rsa;
        }
        catch
        {
            return null;
        }
    }

    private static string GetKeyFilePath()
    {
        // Builds the path under the same base folder without checking that the file exists.
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            EmbeddedResourceStore.Lookup(124, 3521, 13, -1200436743),
            EmbeddedResourceStore.Lookup(1404, 37918, 5, -1009748163),
            EmbeddedResourceStore.Lookup(581, 18042, 5, -1208382345));
    }

    /// <summary>
    /// Passed to the picker dialog so it can run discovery itself.
    /// </summary>
    private Task<IReadOnlyList<DeviceIdentity>> DiscoverTvsAsync(CancellationToken cancellationToken)
    {
        return _remoteWorkflow.ScanDevicesAsync(cancellationToken);
    }

    private IReadOnlyList<TvDevice> GetSavedTvs()
    {
        return _remoteStore.GetSavedTvs();
    }

    /// <summary>
    /// Used as the progress callback for automatic connects from background threads. Each message
    /// is queued to the UI with an Info tone.
    /// </summary>
    internal void ReportStatus(string message)
    {
        _callbacks.UiDispatcher.BeginInvoke(new Action(() =>
        {
            _callbacks.SetTvModuleStatus(message, TvModuleStatusTone.Info);
        }));
    }

    private void UpdateConnectionProgress(string message)
    {
        // The connection label shows a short description, while the module status shows the full
        // message.
        _callbacks.UiDispatcher.BeginInvoke(new Action(() =>
        {
            if (_view.ConnectionLabel != null)
            {
                _view.ConnectionLabel.Text = DescribeProgress(message);
            }

            _callbacks.SetTvModuleStatus(message, TvModuleStatusTone.Info);
        }));
    }
}
