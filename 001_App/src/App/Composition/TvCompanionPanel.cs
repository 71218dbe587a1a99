/*
 * Runs the local network server (ClientHub) behind the TV section of the main window and keeps
 * that section's controls in step with it. StartServer replaces any previous hub and routes its
 * events through UiDispatcher. It fills the URL box, pairing code and QR image, publishes
 * ServerStatus on the EventBus and starts a background firewall check. RefreshConnectionStatus
 * redraws all status text, the pairing section and the device rows from the hub's device lists.
 * Outdated TV clients are announced once per key and can open a modal prompt that leads to the
 * installer through ConnectToTv. Host behaviour arrives through SetRefreshCallback and
 * SetTvCallbacks, and each of those steps is skipped while its callback is unset.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using QRCoder;
using PS5Translator.Windows.Modules.TvAndLanCompanion;
using PS5Translator.Windows.Services;
using PS5Translator.Core.LanServer;
using DictionaryCatalog;
using Messaging;
using ScreenTranslation;

namespace App.Composition;

/// <summary>
/// Drives the TV section of the main window around one ClientHub at a time. Every method here
/// touches WPF controls, so it must run on the UI thread. Server events are marshalled back through
/// UiDispatcher for that reason.
/// </summary>
public sealed class TvCompanionPanel {
	private readonly EventBus _eventBus;
	private readonly TvSettingsStore _settings;
	private readonly MainWindowCallbacks _callbacks;
	private readonly MainWindowControls _controls;
	/// <summary>
	/// The one live hub, or null when stopped or after a failed start. Methods copy it into a local
	/// before testing IsRunning, so the test and the later use see the same instance even if the
	/// field is cleared in between.
	/// </summary>
	private ClientHub? _server;
	/// <summary>
	/// Holds the last startup error message. When it is non-empty, ShowPairingUnavailable renders
	/// its error layout instead of the idle hint. It is cleared by a successful start and by
	/// ShutdownServerAsync.
	/// </summary>
	private string? _lastTvStatusText;
	/// <summary>
	/// True only while ShowOutdatedTvPrompt is running inside TryConnectTv. RegisterTvDevice and
	/// TryConnectTv test it so a second prompt cannot open on top of the first.
	/// </summary>
	private bool _isOutdatedTvModalOpen;
	/// <summary>
	/// Keys built by RegisterTvDevice. RefreshConnectionStatus empties the set once the hub reports
	/// no outdated clients, so a device that reconnects later is announced again.
	/// </summary>
	private readonly HashSet<string> _announcedTvDevices = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

	public TvCompanionPanel(
		EventBus eventBus,
		TvSettingsStore settings,
		MainWindowCallbacks callbacks,
		MainWindowControls controls) {
		_eventBus = eventBus;
		_settings = settings;
		_callbacks = callbacks;
		_controls = controls;
	}

	public ClientHub? ActiveServer => _server;
	public bool IsOutdatedTvModalOpen => _isOutdatedTvModalOpen;
	/// <summary>
	/// Counts every device the hub reports, including those that IsNotWebOs drops from the status
	/// text and rows. Returns 0 when there is no hub.
	/// </summary>
	public int ConnectedDeviceCount => _server?.GetConnectedTvDevices().Count ?? 0;

	/// <summary>
	/// Set by SetRefreshCallback. Invoked after each successful start and before each subtitle
	/// broadcast.
	/// </summary>
	private Action? _isOutdatedTvModalOpenSync;
	private Action<ConnectedTvDeviceInfo>? _showOutdatedTvModal;
	private Action? _requestRefreshTvDevices;
	/// <summary>
	/// Never called here; it is handed unchanged to ShowTvInstallerWindow in ConnectToTv.
	/// </summary>
	private Func<string, string, Action<string>, System.Threading.CancellationToken, Task>? _performTvOtaUpdate;
	private Action? _ensureTvOtaCleanupRunning;

	/// <summary>
	/// Raised on the UI thread when the hub reports a layout change. The arguments are the device
	/// IP, font size, bottom margin and visibility, and null values pass through unchanged.
	/// </summary>
	internal Action<string, int?, double?, bool?>? remoteLayoutCallback;

	internal void SetRefreshCallback(Action callback) {
		_isOutdatedTvModalOpenSync = callback;
	}

	internal void SetTvCallbacks(
		Action<ConnectedTvDeviceInfo> showOutdatedTvModal,
		Action requestRefreshTvDevices,
		Func<string, string, Action<string>, System.Threading.CancellationToken, Task> performTvOtaUpdate,
		Action ensureTvOtaCleanupRunning) {
		_showOutdatedTvModal = showOutdatedTvModal;
		_requestRefreshTvDevices = requestRefreshTvDevices;
		_performTvOtaUpdate = performTvOtaUpdate;
		_ensureTvOtaCleanupRunning = ensureTvOtaCleanupRunning;
	}

	/// <summary>
	/// Checking is one-way: false leaves the radio as it is and never unchecks it.
	/// </summary>
	public void SetRadioChecked(bool isChecked) {
		if (!isChecked)
			return;

		if (_controls.TvModeRadio != null)
			_controls.TvModeRadio.IsChecked = true;
	}

	/// <summary>
	/// Shows the placeholder over the PIN box only while the box is empty. Nothing happens if
	/// either control is missing.
	/// </summary>
	public void UpdateHelpTextVisibility() {
		if (_controls.LanPinPlaceholderText != null && _controls.LanPinBox != null)
			_controls.LanPinPlaceholderText.Visibility = string.IsNullOrEmpty(_controls.LanPinBox.Text) ? Visibility.Visible : Visibility.Collapsed;
	}

	/// <summary>
	/// The enabled setting is saved even when the server is already running, so the intent survives
	/// a restart. The port comes from LanPortBox (default 8787) and the pin from LanPinBox.
	/// </summary>
	public void StartServerIfNeeded() {
		// The setting is written before the early return, so calling this on a running hub still
		// records the enabled state.
		_settings.SetLanServerEnabled(true);
		var server = _server;
		if (server != null && server.IsRunning)
			return;
		var port = TvSettingsStore.ParsePort(_controls.LanPortBox?.Text);
		StartServer(port, _controls.LanPinBox?.Text);
	}

	/// <summary>
	/// Runs OTA cleanup first and ignores any exception from it. Then it clears the field and waits
	/// at most 600 ms for disposal. It changes no setting or control and publishes no ServerStatus,
	/// unlike ShutdownServerAsync.
	/// </summary>
	public async Task StopServerAsync() {
		try {
			_ensureTvOtaCleanupRunning?.Invoke();
		} catch {
		}
		var server = _server;
		_server = null;
		if (server == null)
			return;
		try {
			// WhenAny finishes with whichever task completes first, so a slow dispose keeps
			// running after this method returns. A fault in the returned dispose task is not
			// rethrown here; the catch only covers DisposeAsync throwing before it returns a task.
			await Task.WhenAny(server.DisposeAsync().AsTask(), Task.Delay(600)).ConfigureAwait(false);
		} catch {
		}
	}

	/// <summary>
	/// Either catch leaves _server null. AddressAlreadyInUse and AccessDenied get the port-conflict
	/// display, which names the owning process where possible. Any other exception gets the generic
	/// failure display with its message.
	/// </summary>
	public void StartServer(int port, string? userPin) {
		try {
			StartServerCore(port, userPin);
		} catch (SocketException exception) when (
			exception.SocketErrorCode == SocketError.AddressAlreadyInUse ||
			exception.SocketErrorCode == SocketError.AccessDenied) {
			DisplayPortUnavailableForPersistentServer(port);
		} catch (Exception exception) {
			DisplayServerStartupFailure(port, exception.Message);
		}
	}

	private void StartServerCore(int port, string? userPin) {
		// The field is cleared before the old hub is disposed. The old hub is disposed on the
		// thread pool without being awaited, and its exceptions are discarded, so a new hub can be
		// created at once.
		var previousServer = _server;
		_server = null;
		if (previousServer != null) {
			Task.Run(async () => {
				try {
					await previousServer.DisposeAsync().ConfigureAwait(false);
				} catch {
				}
			});
		}
		// A null address is passed to ClientHub. The PIN is trimmed, and a blank or
		// whitespace-only PIN becomes null.
		var server = new ClientHub(port, (IPAddress?)null, string.IsNullOrWhiteSpace(userPin) ? null : userPin.Trim());
		// BeginInvoke queues the redraw without waiting, so the hub's thread is not blocked by UI
		// work.
		server.OnClientCountChanged += () => _callbacks.UiDispatcher.BeginInvoke(new Action(RefreshConnectionStatus));
		server.OnTvClientConnected += device => _showOutdatedTvModal?.Invoke(device);
		// Outdated clients go to RegisterTvDevice on the UI thread, which de-duplicates them and
		// may prompt.
		server.OnOutdatedTvConnected += device => _callbacks.UiDispatcher.BeginInvoke(new Action(() => RegisterTvDevice(device)));
		// InvokeAsync runs the toggle on the UI thread and yields a task of a task; Unwrap
		// flattens it so the error can be awaited. Success means a null error; for example, an
		// error "x" yields (false, "x").
		server.OnRemoteToggleRequested = async () => {
			var (_, error) = await _callbacks.UiDispatcher.InvokeAsync(() => _callbacks.ToggleTranslationPipeline()).Task.Unwrap();
			return (error == null, error);
		};
		// Same pattern as the toggle: the analysis runs on the UI thread and receives the hub's
		// cancellation token.
		server.OnRemoteAnalyzeRequested = cancellationToken => _callbacks.UiDispatcher.InvokeAsync(() => _callbacks.ExecuteRemoteMenuAnalyze(cancellationToken)).Task.Unwrap();
		// The exit code is ignored; every close hides all overlays.
		server.OnRemoteShotClosed = exitCode => _callbacks.UiDispatcher.BeginInvoke(_callbacks.HideAllOverlays);
		server.OnRemoteTvLayoutUpdated = (deviceIp, fontSize, bottomMargin, visible) => _callbacks.UiDispatcher.BeginInvoke(new Action(() => remoteLayoutCallback?.Invoke(deviceIp, fontSize, bottomMargin, visible)));
		// Each diagnostic line is logged behind a fixed looked-up prefix.
		server.OnTvDiagnostic = text => _callbacks.UiDispatcher.BeginInvoke(new Action(() => _callbacks.LogStatus(EmbeddedResourceStore.Lookup(1657, 46083, 5, -232176693) + text)));
		// Start runs before the field is assigned. If Start throws, _server stays null and
		// StartServer's catch shows the failure.
		server.Start();
		_server = server;
		// Clears any earlier startup error so the pairing section leaves its error layout.
		_lastTvStatusText = null;
		_callbacks.BindLanServer(server);
		_isOutdatedTvModalOpenSync?.Invoke();

		// If the server reports no base URL, one is built from the port, so the URL box and QR
		// code always get a value.
		var endpointBaseUrl = server.GetAccessUrls(false).FirstOrDefault()
			?? $"{EmbeddedResourceStore.Lookup(1584, 44099, 17, -1136829791)}{server.Port}{EmbeddedResourceStore.Lookup(899, 28189, 1, -1678402203)}";
		var pairingCode = server.ConfiguredPin;
		if (_controls.LanUrlBox != null)
			_controls.LanUrlBox.Text = endpointBaseUrl;
		if (_controls.PairingCodeBox != null)
			_controls.PairingCodeBox.Text = pairingCode;
		// The QR code encodes the same URL that is placed in the URL box.
		RenderQrCode(endpointBaseUrl);
		RefreshConnectionStatus();
		_callbacks.SetTvModuleStatus(EmbeddedResourceStore.Lookup(1585, 44116, 45, -1751838337) + endpointBaseUrl, TvModuleStatusTone.Success);
		// The published status carries the actual port and the same base URL.
		_eventBus.Publish(new ServerStatus(true, server.Port, endpointBaseUrl));
		// The firewall check runs in the background and is not awaited. Its exceptions are caught
		// inside CheckFirewallAsync.
		_ = CheckFirewallAsync(server.Port);
	}

	/// <summary>
	/// Builds a message that names the owning process when one is found. The detail text mentions
	/// both the port and the next port; for 8787 these are 8787 and 8788. The same text goes to the
	/// log, the status text, the module status and a notification.
	/// </summary>
	private void DisplayPortUnavailableForPersistentServer(int port) {
		_server = null;
		// This call is synchronous. ReadToEnd returns only when the child process closes its
		// output, and WaitForExit then waits up to 1500 ms more.
		var portOwner = FindPortOwner(port);
		var statusMessage = !string.IsNullOrEmpty(portOwner)
			? $"{EmbeddedResourceStore.Lookup(1586, 44161, 11, -1680730849)}{port}{EmbeddedResourceStore.Lookup(1587, 44172, 26, -1862945897)}{portOwner}{EmbeddedResourceStore.Lookup(1588, 44198, 1, -162968373)}"
			: $"{EmbeddedResourceStore.Lookup(1586, 44161, 11, -1680730849)}{port}{EmbeddedResourceStore.Lookup(1589, 44199, 39, -892252127)}";
		var statusDetail = $"{EmbeddedResourceStore.Lookup(1590, 44238, 45, -1249960461)}{port}{EmbeddedResourceStore.Lookup(1591, 44283, 44, -1967249095)}{port + 1}{EmbeddedResourceStore.Lookup(1592, 44327, 85, -1153208213)}";
		// Stored before RefreshConnectionStatus so the pairing section redraws in its error
		// layout.
		_lastTvStatusText = statusMessage;
		SetRadioChecked(true);
		_callbacks.LogStatus(EmbeddedResourceStore.Lookup(1593, 44412, 31, -81667547) + statusMessage);
		RefreshConnectionStatus();
		// RefreshConnectionStatus has just set the dot for a stopped hub. Setting the error brush
		// afterwards makes the error brush the one that stays.
		_controls.TvStatusDot?.SetResourceReference(Shape.FillProperty, EmbeddedResourceStore.Lookup(38, 1115, 11, -1509443303));
		if (_controls.TvStatusText != null)
			_controls.TvStatusText.Text = statusMessage;
		_callbacks.SetTvModuleStatus(statusMessage + EmbeddedResourceStore.Lookup(332, 11123, 1, -235296251) + statusDetail, TvModuleStatusTone.Error);
		_eventBus.Publish(new ServerStatus(false, port, string.Empty));
		// The notification is queued rather than shown inline, so it appears after the status
		// updates above have run.
		_callbacks.UiDispatcher.BeginInvoke(new Action(() => _callbacks.ShowNotification(statusMessage, statusDetail)));
	}

	/// <summary>
	/// The stored text combines the port and the exception message and is used by the pairing
	/// section. The dot is set after the refresh for the same ordering reason as in the
	/// port-conflict path.
	/// </summary>
	private void DisplayServerStartupFailure(int port, string reason) {
		_server = null;
		_lastTvStatusText = $"{EmbeddedResourceStore.Lookup(1595, 44480, 28, -908788035)}{port}{EmbeddedResourceStore.Lookup(565, 17778, 2, -1619680093)}{reason}";
		RefreshConnectionStatus();
		_controls.TvStatusDot?.SetResourceReference(Shape.FillProperty, EmbeddedResourceStore.Lookup(38, 1115, 11, -1509443303));
		_callbacks.SetTvModuleStatus(EmbeddedResourceStore.Lookup(1594, 44443, 37, -94825785) + reason, TvModuleStatusTone.Error);
		_eventBus.Publish(new ServerStatus(false, port, string.Empty));
	}

	/// <summary>
	/// Runs an external command whose file name and arguments are looked up, then scans its output.
	/// Any failure returns an empty string, and the caller then uses its shorter message.
	/// </summary>
	private static string FindPortOwner(int port) {
		try {
			var startInfo = new ProcessStartInfo {
				FileName = EmbeddedResourceStore.Lookup(1596, 44508, 7, -158144253),
				Arguments = EmbeddedResourceStore.Lookup(1597, 44515, 11, -1627071123),
				UseShellExecute = false,
				CreateNoWindow = true,
				RedirectStandardOutput = true
			};
			// Process.Start can return null; that case is treated as no owner found.
			using var process = Process.Start(startInfo);
			if (process == null)
				return string.Empty;
			var output = process.StandardOutput.ReadToEnd();
			process.WaitForExit(1500);
			// The current process id is passed in so this application is never reported as the
			// owner of its own port.
			return ParsePortOwner(output, port, Environment.ProcessId);
		} catch {
			return string.Empty;
		}
	}

	/// <summary>
	/// A line matches only when it starts with one looked-up prefix, contains another looked-up
	/// marker, and splits into at least five columns. The second column must end with one looked-up
	/// character followed by the port, so for port 8787 it must end in that character and 8787.
	/// </summary>
	private static string ParsePortOwner(string output, int port, int ownProcessId) {
		var portSuffix = $"{EmbeddedResourceStore.Lookup(115, 3238, 1, -1352535483)}{port}";
		var lines = output.Split('\n', StringSplitOptions.None);
		for (int index = 0; index < lines.Length; index++) {
			var line = lines[index].Trim();
			if (!line.StartsWith(EmbeddedResourceStore.Lookup(1599, 44535, 3, -1022851263), StringComparison.OrdinalIgnoreCase))
				continue;
			if (!line.Contains(EmbeddedResourceStore.Lookup(1598, 44526, 9, -1239299213), StringComparison.OrdinalIgnoreCase))
				continue;
			var columns = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
			if (columns.Length < 5)
				continue;
			if (!columns[1].EndsWith(portSuffix, StringComparison.Ordinal))
				continue;
			// Zero, non-numeric and own-process ids are skipped and scanning continues. The first
			// line that passes every check decides the result.
			if (int.TryParse(columns[columns.Length - 1], out var processId) && processId > 0 && processId != ownProcessId)
				return DescribeProcess(processId);
		}
		return string.Empty;
	}

	/// <summary>
	/// Combines the process name and id. GetProcessById throws when the process has already exited,
	/// and the fallback then gives text with only the id.
	/// </summary>
	private static string DescribeProcess(int processId) {
		string description;
		try {
			using var process = Process.GetProcessById(processId);
			description = $"{process.ProcessName}{EmbeddedResourceStore.Lookup(1600, 44538, 6, -1658081873)}{processId}{EmbeddedResourceStore.Lookup(81, 2224, 1, -1878029297)}";
		} catch {
			description = $"{EmbeddedResourceStore.Lookup(1601, 44544, 4, -1884709229)}{processId}";
		}
		return description;
	}

	/// <summary>
	/// Replaces all inlines with one run per segment. Role is a resource key applied through
	/// SetResourceReference, so colours follow theme changes. Empty segments are skipped, so
	/// callers can pass optional parts such as a missing IP as empty strings. A null block does
	/// nothing.
	/// </summary>
	private static void SetOutdatedTvInlineSegments(TextBlock textBlock, params (string Text, string Role, bool Bold)[] segments) {
		if (textBlock == null)
			return;

		textBlock.Inlines.Clear();
		for (int index = 0; index < segments.Length; index++) {
			var (text, role, bold) = segments[index];
			if (string.IsNullOrEmpty(text))
				continue;
			var run = new System.Windows.Documents.Run(text);
			run.SetResourceReference(System.Windows.Documents.TextElement.ForegroundProperty, role);
			if (bold)
				run.FontWeight = System.Windows.FontWeights.SemiBold;
			textBlock.Inlines.Add(run);
		}
	}

	/// <summary>
	/// This is the single redraw path, called after every start, failure and client-count change.
	/// Nothing is redrawn when TvStatusText is missing.
	/// </summary>
	public void RefreshConnectionStatus() {
		if (_controls.TvStatusText == null)
			return;

		var server = _server;
		if (server == null || !server.IsRunning) {
			ShowServerStopped();
			return;
		}
		var allDevices = server.GetConnectedTvDevices();
		// The filtered list drives the status text and device rows. The pairing section below
		// receives the unfiltered list.
		var devices = allDevices.Where(IsNotWebOs).ToArray();
		var outdatedDevices = server.GetDistinctTvClients();
		var hasOutdated = outdatedDevices.Count > 0;
		// Once the hub reports no outdated clients, forgetting the announced keys lets a later
		// outdated connection prompt again.
		if (!hasOutdated && _announcedTvDevices.Count > 0)
			_announcedTvDevices.Clear();
		UpdatePairingSection(allDevices, hasOutdated);
		ShowConnectedDevices(server, devices, outdatedDevices, hasOutdated);
		if (_controls.ConnectButton != null)
			_controls.ConnectButton.Visibility = Visibility.Collapsed;
		_requestRefreshTvDevices?.Invoke();
		_callbacks.RefreshTvOverlay();
	}

	/// <summary>
	/// Restores the idle layout. Status runs, both dots, the tooltip and the status text switch to
	/// their stopped values, device rows are cleared and hidden, and the pairing section falls back
	/// to its unavailable layout.
	/// </summary>
	private void ShowServerStopped() {
		SetOutdatedTvInlineSegments(_controls.TvStatusText,
			(EmbeddedResourceStore.Lookup(1604, 44663, 34, -795667513), EmbeddedResourceStore.Lookup(215, 7002, 12, -1645574057), false),
			(EmbeddedResourceStore.Lookup(1605, 44697, 10, -549930665), EmbeddedResourceStore.Lookup(57, 1933, 12, -1656436049), false),
			(EmbeddedResourceStore.Lookup(1606, 44707, 16, -1428488705), EmbeddedResourceStore.Lookup(55, 1912, 14, -638726575), true),
			(EmbeddedResourceStore.Lookup(1607, 44723, 9, -1735458021), EmbeddedResourceStore.Lookup(57, 1933, 12, -1656436049), false),
			(EmbeddedResourceStore.Lookup(164, 5339, 19, -2113637349), EmbeddedResourceStore.Lookup(70, 2028, 16, -1491788199), true),
			(EmbeddedResourceStore.Lookup(1608, 44732, 28, -378863525), EmbeddedResourceStore.Lookup(57, 1933, 12, -1656436049), false));
		_controls.TvStatusDot?.SetResourceReference(Shape.FillProperty, EmbeddedResourceStore.Lookup(267, 8647, 15, -1681169539));
		_controls.StatusDot?.SetResourceReference(Shape.FillProperty, EmbeddedResourceStore.Lookup(267, 8647, 15, -1681169539));
		if (_controls.StatusText != null)
			_controls.StatusText.Text = EmbeddedResourceStore.Lookup(1603, 44633, 30, -1872374767);
		if (_controls.RootGrid != null)
			_controls.RootGrid.ToolTip = EmbeddedResourceStore.Lookup(1602, 44548, 85, -1840437757);
		if (_controls.TvBorder != null)
			_controls.TvBorder.Visibility = Visibility.Collapsed;
		_controls.TvPanel?.Children.Clear();
		// _server is null or stopped at this point, so UpdatePairingSection takes its unavailable
		// branch.
		UpdatePairingSection(Array.Empty<ConnectedTvDeviceInfo>(), false);
		if (_controls.ConnectButton != null)
			_controls.ConnectButton.Visibility = Visibility.Visible;
		_requestRefreshTvDevices?.Invoke();
		_callbacks.RefreshTvOverlay();
	}

	/// <summary>
	/// Called only with a running hub. The status dot gets the first brush only when at least one
	/// device is shown and none is outdated; otherwise it gets the warning brush.
	/// </summary>
	private void ShowConnectedDevices(ClientHub server, IReadOnlyList<ConnectedTvDeviceInfo> devices, IReadOnlyList<ConnectedTvDeviceInfo> outdatedDevices, bool hasOutdated) {
		var deviceCount = devices.Count;
		var audioDeviceCount = devices.Count(HasAudioAndCurrent);
		_controls.TvStatusDot?.SetResourceReference(Shape.FillProperty, deviceCount > 0 && !hasOutdated
			? EmbeddedResourceStore.Lookup(27, 825, 12, -1435930291)
			: EmbeddedResourceStore.Lookup(215, 7002, 12, -1645574057));

		// The count is of filtered devices. If the only clients are filtered out or outdated but
		// absent from this list, this branch shows the browser URL instructions instead of a
		// warning.
		if (deviceCount == 0) {
			var endpointText = TvSettingsStore.BuildBrowserUrl(server);
			SetOutdatedTvInlineSegments(_controls.TvStatusText,
				(EmbeddedResourceStore.Lookup(1617, 44970, 31, -1034202577), EmbeddedResourceStore.Lookup(70, 2028, 16, -1491788199), true),
				(EmbeddedResourceStore.Lookup(1618, 45001, 1, -234523467) + endpointText + EmbeddedResourceStore.Lookup(81, 2224, 1, -1878029297), EmbeddedResourceStore.Lookup(55, 1912, 14, -638726575), true),
				(EmbeddedResourceStore.Lookup(1605, 44697, 10, -549930665), EmbeddedResourceStore.Lookup(57, 1933, 12, -1656436049), false),
				(EmbeddedResourceStore.Lookup(1619, 45002, 22, -1412312489), EmbeddedResourceStore.Lookup(55, 1912, 14, -638726575), true),
				(EmbeddedResourceStore.Lookup(1620, 45024, 23, -500422857), EmbeddedResourceStore.Lookup(57, 1933, 12, -1656436049), false),
				(EmbeddedResourceStore.Lookup(1621, 45047, 17, -1533637909), EmbeddedResourceStore.Lookup(70, 2028, 16, -1491788199), true),
				(EmbeddedResourceStore.Lookup(266, 8646, 1, -1987535527), EmbeddedResourceStore.Lookup(57, 1933, 12, -1656436049), false));
			if (_controls.RootGrid != null)
				_controls.RootGrid.ToolTip = EmbeddedResourceStore.Lookup(1612, 44821, 37, -1998193267) + endpointText + EmbeddedResourceStore.Lookup(1613, 44858, 51, -1355019571);
			if (_controls.StatusText != null)
				_controls.StatusText.Text = $"{EmbeddedResourceStore.Lookup(1622, 45064, 24, -922263505)}{server.Port}{EmbeddedResourceStore.Lookup(81, 2224, 1, -1878029297)}";
			_controls.StatusDot?.SetResourceReference(Shape.FillProperty, EmbeddedResourceStore.Lookup(215, 7002, 12, -1645574057));
			_controls.TvPanel?.Children.Clear();
			if (_controls.TvBorder != null)
				_controls.TvBorder.Visibility = Visibility.Collapsed;
			return;
		}

		// When any outdated client exists, it is named in the text even if it is not the first
		// filtered device.
		var firstDevice = hasOutdated ? outdatedDevices[0] : devices[0];
		var deviceName = firstDevice.FriendlyOsName;
		var ipText = string.IsNullOrWhiteSpace(firstDevice.Ip)
			? string.Empty
			: EmbeddedResourceStore.Lookup(79, 2219, 2, -1620639653) + firstDevice.Ip + EmbeddedResourceStore.Lookup(81, 2224, 1, -1878029297);

		// Three layouts follow: an outdated client, exactly one device, or several. With 3 devices
		// of which 2 want audio and are current, the multi layout shows 3, then the first name,
		// then 2 more, then the audio count 2.
		if (hasOutdated) {
			SetOutdatedTvInlineSegments(_controls.TvStatusText,
				(EmbeddedResourceStore.Lookup(1609, 44760, 23, -1675450207), EmbeddedResourceStore.Lookup(215, 7002, 12, -1645574057), false),
				(deviceName + ipText, EmbeddedResourceStore.Lookup(55, 1912, 14, -638726575), true),
				(EmbeddedResourceStore.Lookup(1610, 44783, 15, -1491156503) + firstDevice.DisplayVersion + EmbeddedResourceStore.Lookup(1611, 44798, 23, -1563232573), EmbeddedResourceStore.Lookup(57, 1933, 12, -1656436049), false),
				(EmbeddedResourceStore.Lookup(28, 837, 1, -1982723121) + firstDevice.RequiredMinVersion, EmbeddedResourceStore.Lookup(215, 7002, 12, -1645574057), false));
		} else if (deviceCount == 1) {
			SetOutdatedTvInlineSegments(_controls.TvStatusText,
				(EmbeddedResourceStore.Lookup(1614, 44909, 22, -1866445633), EmbeddedResourceStore.Lookup(285, 9196, 16, -693042329), true),
				(deviceName, EmbeddedResourceStore.Lookup(55, 1912, 14, -638726575), true),
				(ipText, EmbeddedResourceStore.Lookup(57, 1933, 12, -1656436049), false),
				(EmbeddedResourceStore.Lookup(104, 2869, 4, -1957639057), EmbeddedResourceStore.Lookup(57, 1933, 12, -1656436049), false),
				(firstDevice.WantsAudio ? EmbeddedResourceStore.Lookup(1616, 44942, 28, -1161966363) : EmbeddedResourceStore.Lookup(1615, 44931, 11, -1178640441), EmbeddedResourceStore.Lookup(70, 2028, 16, -1491788199), true));
		} else {
			SetOutdatedTvInlineSegments(_controls.TvStatusText,
				($"{EmbeddedResourceStore.Lookup(1623, 45088, 21, -2065072019)}{deviceCount}{EmbeddedResourceStore.Lookup(1624, 45109, 5, -371183081)}", EmbeddedResourceStore.Lookup(285, 9196, 16, -693042329), true),
				(deviceName + ipText, EmbeddedResourceStore.Lookup(55, 1912, 14, -638726575), true),
				($"{EmbeddedResourceStore.Lookup(1625, 45114, 2, -701001373)}{deviceCount - 1}{EmbeddedResourceStore.Lookup(1626, 45116, 6, -1453282335)}", EmbeddedResourceStore.Lookup(70, 2028, 16, -1491788199), true),
				(audioDeviceCount <= 0
					? string.Empty
					: $"{EmbeddedResourceStore.Lookup(79, 2219, 2, -1620639653)}{audioDeviceCount}{EmbeddedResourceStore.Lookup(1627, 45122, 22, -593346435)}", EmbeddedResourceStore.Lookup(57, 1933, 12, -1656436049), false));
		}

		// The tooltip lists every shown device, one line each, in the format from DescribeDevice.
		if (_controls.RootGrid != null)
			_controls.RootGrid.ToolTip = string.Join(Environment.NewLine, devices.Select(DescribeDevice));
		if (_controls.StatusText != null) {
			string statusText;
			// The same three cases as the inline text: an outdated client shows its version,
			// several devices show the first name plus the remaining count, and one device shows
			// its name and IP.
			if (hasOutdated)
				statusText = EmbeddedResourceStore.Lookup(1629, 45148, 24, -1717793875) + firstDevice.DisplayVersion + EmbeddedResourceStore.Lookup(81, 2224, 1, -1878029297);
			else if (deviceCount != 1)
				statusText = $"{EmbeddedResourceStore.Lookup(1628, 45144, 4, -2107671941)}{deviceName}{EmbeddedResourceStore.Lookup(1625, 45114, 2, -701001373)}{deviceCount - 1}";
			else
				statusText = EmbeddedResourceStore.Lookup(1628, 45144, 4, -2107671941) + deviceName + ipText;
			_controls.StatusText.Text = statusText;
		}
		PopulateDeviceRows(_controls.TvPanel, _controls.TvBorder, devices);
		_controls.StatusDot?.SetResourceReference(Shape.FillProperty, hasOutdated
			? EmbeddedResourceStore.Lookup(215, 7002, 12, -1645574057)
			: EmbeddedResourceStore.Lookup(27, 825, 12, -1435930291));
	}

	/// <summary>
	/// Tests the hub state again rather than trusting the caller. When stopped, the port shown
	/// comes from the port box.
	/// </summary>
	private void UpdatePairingSection(IReadOnlyList<ConnectedTvDeviceInfo> devices, bool hasOutdated) {
		var server = _server;
		if (server != null && server.IsRunning) {
			ShowPairingDetails(server, devices, hasOutdated);
			return;
		}
		var port = TvSettingsStore.ParsePort(_controls.LanPortBox?.Text);
		ShowPairingUnavailable(port);
	}

	/// <summary>
	/// Has two layouts chosen by _lastTvStatusText: an error layout that shows the port and the
	/// stored error, and an idle layout with fixed hint text. Both disable the copy and connect
	/// buttons, dim the token border to 0.42 and clear the hint rows.
	/// </summary>
	private void ShowPairingUnavailable(int port) {
		var hasStatusText = !string.IsNullOrWhiteSpace(_lastTvStatusText);
		if (_controls.TvPairButton != null)
			_controls.TvPairButton.Visibility = Visibility.Visible;
		if (_controls.TvModeRadio != null) {
			_controls.TvModeRadio.Content = !hasStatusText
				? EmbeddedResourceStore.Lookup(1631, 45180, 43, -1439031133)
				: $"{EmbeddedResourceStore.Lookup(1632, 45223, 38, -814642939)}{port}{EmbeddedResourceStore.Lookup(81, 2224, 1, -1878029297)}";
		}
		_controls.TvPairDot?.SetResourceReference(Shape.FillProperty, hasStatusText
			? EmbeddedResourceStore.Lookup(38, 1115, 11, -1509443303)
			: EmbeddedResourceStore.Lookup(267, 8647, 15, -1681169539));
		if (_controls.TvPairLabel != null) {
			_controls.TvPairLabel.Text = !hasStatusText
				? EmbeddedResourceStore.Lookup(1635, 45425, 22, -1683901393)
				: $"{EmbeddedResourceStore.Lookup(1636, 45447, 14, -2083633037)}{port}";
			_controls.TvPairLabel.SetResourceReference(TextBlock.ForegroundProperty, hasStatusText
				? EmbeddedResourceStore.Lookup(38, 1115, 11, -1509443303)
				: EmbeddedResourceStore.Lookup(57, 1933, 12, -1656436049));
		}
		if (_controls.TvHintLabel != null) {
			_controls.TvHintLabel.Text = hasStatusText
				? EmbeddedResourceStore.Lookup(104, 2869, 4, -1957639057) + _lastTvStatusText
				: EmbeddedResourceStore.Lookup(1633, 45261, 85, -1166182833);
		}
		if (_controls.TvDisconnectButton != null) {
			// Host resources are looked up by key. A missing resource or one of another type
			// leaves the current style or icon in place.
			var style = _callbacks.FindHostResource(EmbeddedResourceStore.Lookup(96, 2751, 18, -1302302759)) as Style;
			if (style != null)
				_controls.TvDisconnectButton.Style = style;
		}
		if (_controls.TvAddressLabel != null)
			_controls.TvAddressLabel.Text = EmbeddedResourceStore.Lookup(1606, 44707, 16, -1428488705);
		if (_controls.TvIconPath != null) {
			var geometry = _callbacks.FindHostResource(EmbeddedResourceStore.Lookup(1630, 45172, 8, -1017120481)) as Geometry;
			if (geometry != null)
				_controls.TvIconPath.Data = geometry;
		}
		// Both boxes get the same text. The copy actions test for a running hub first, so this
		// placeholder is never copied.
		var placeholderText = hasStatusText ? _lastTvStatusText : EmbeddedResourceStore.Lookup(1634, 45346, 79, -953793979);
		if (_controls.PairingCodeBox != null)
			_controls.PairingCodeBox.Text = placeholderText;
		if (_controls.LanUrlBox != null)
			_controls.LanUrlBox.Text = placeholderText;
		if (_controls.CopyObsUrlButton != null)
			_controls.CopyObsUrlButton.IsEnabled = false;
		if (_controls.CopyLanUrlButton != null)
			_controls.CopyLanUrlButton.IsEnabled = false;
		if (_controls.TvConnectButton != null)
			_controls.TvConnectButton.IsEnabled = false;
		if (_controls.TvTokenBorder != null)
			_controls.TvTokenBorder.Opacity = 0.42;
		PopulateDeviceRows(_controls.TvHintPanel, _controls.TvHintBorder, Array.Empty<ConnectedTvDeviceInfo>());
	}

	/// <summary>
	/// Rebuilds the URL the same way as StartServerCore, with the same fallback, so both places
	/// show identical text. Devices here are the unfiltered list.
	/// </summary>
	private void ShowPairingDetails(ClientHub server, IReadOnlyList<ConnectedTvDeviceInfo> devices, bool hasOutdated) {
		var port = server.Port;
		var endpointBaseUrl = server.GetAccessUrls(false).FirstOrDefault()
			?? $"{EmbeddedResourceStore.Lookup(1584, 44099, 17, -1136829791)}{port}{EmbeddedResourceStore.Lookup(899, 28189, 1, -1678402203)}";
		var pairingCode = server.ConfiguredPin;
		if (_controls.TvPairButton != null)
			_controls.TvPairButton.Visibility = Visibility.Collapsed;
		if (_controls.TvModeRadio != null) {
			// The device count is added to the radio label only when at least one device is
			// connected.
			_controls.TvModeRadio.Content = devices.Count <= 0
				? $"{EmbeddedResourceStore.Lookup(1637, 45461, 32, -386420237)}{port}{EmbeddedResourceStore.Lookup(81, 2224, 1, -1878029297)}"
				: $"{EmbeddedResourceStore.Lookup(1637, 45461, 32, -386420237)}{port}{EmbeddedResourceStore.Lookup(104, 2869, 4, -1957639057)}{devices.Count}{EmbeddedResourceStore.Lookup(1638, 45493, 13, -440576793)}";
		}
		_controls.TvPairDot?.SetResourceReference(Shape.FillProperty, hasOutdated
			? EmbeddedResourceStore.Lookup(215, 7002, 12, -1645574057)
			: EmbeddedResourceStore.Lookup(27, 825, 12, -1435930291));
		if (_controls.TvPairLabel != null) {
			_controls.TvPairLabel.Text = $"{EmbeddedResourceStore.Lookup(1639, 45506, 27, -1753212385)}{port}{EmbeddedResourceStore.Lookup(81, 2224, 1, -1878029297)}";
			_controls.TvPairLabel.SetResourceReference(TextBlock.ForegroundProperty, hasOutdated
				? EmbeddedResourceStore.Lookup(215, 7002, 12, -1645574057)
				: EmbeddedResourceStore.Lookup(285, 9196, 16, -693042329));
		}
		if (_controls.TvHintLabel != null) {
			if (devices.Count == 0) {
				_controls.TvHintLabel.Text = EmbeddedResourceStore.Lookup(1640, 45533, 61, -560693973);
			} else {
				var firstDevice = devices[0];
				var ipText = string.IsNullOrWhiteSpace(firstDevice.Ip)
					? string.Empty
					: EmbeddedResourceStore.Lookup(79, 2219, 2, -1620639653) + firstDevice.Ip + EmbeddedResourceStore.Lookup(81, 2224, 1, -1878029297);
				// Several devices give the total, the first device's name and the remaining count.
				// One device gives its name plus the IP text, which is empty when there is no IP.
				_controls.TvHintLabel.Text = devices.Count != 1
					? $"{EmbeddedResourceStore.Lookup(1641, 45594, 22, -835872219)}{devices.Count}{EmbeddedResourceStore.Lookup(1642, 45616, 15, -602718201)}{firstDevice.FriendlyOsName}{EmbeddedResourceStore.Lookup(1625, 45114, 2, -701001373)}{devices.Count - 1}{EmbeddedResourceStore.Lookup(1626, 45116, 6, -1453282335)}"
					: EmbeddedResourceStore.Lookup(1643, 45631, 23, -1834227301) + firstDevice.FriendlyOsName + ipText;
			}
		}
		if (_controls.TvDisconnectButton != null) {
			var style = _callbacks.FindHostResource(EmbeddedResourceStore.Lookup(163, 5322, 17, -914562785)) as Style;
			if (style != null)
				_controls.TvDisconnectButton.Style = style;
		}
		if (_controls.TvAddressLabel != null)
			_controls.TvAddressLabel.Text = EmbeddedResourceStore.Lookup(1644, 45654, 23, -1810055489);
		if (_controls.TvIconPath != null) {
			var geometry = _callbacks.FindHostResource(EmbeddedResourceStore.Lookup(1645, 45677, 8, -110346901)) as Geometry;
			if (geometry != null)
				_controls.TvIconPath.Data = geometry;
		}
		if (_controls.PairingCodeBox != null)
			_controls.PairingCodeBox.Text = pairingCode;
		if (_controls.LanUrlBox != null)
			_controls.LanUrlBox.Text = endpointBaseUrl;
		if (_controls.CopyObsUrlButton != null)
			_controls.CopyObsUrlButton.IsEnabled = true;
		if (_controls.CopyLanUrlButton != null)
			_controls.CopyLanUrlButton.IsEnabled = true;
		if (_controls.TvConnectButton != null)
			_controls.TvConnectButton.IsEnabled = true;
		if (_controls.TvTokenBorder != null)
			_controls.TvTokenBorder.Opacity = 1;
		if (_controls.TvPreviewLabel != null)
			_controls.TvPreviewLabel.Text = TvSettingsStore.BuildPinInstruction(port, server.ConfiguredPin);
		PopulateDeviceRows(_controls.TvHintPanel, _controls.TvHintBorder, devices);
	}

	/// <summary>
	/// Rows are rebuilt from scratch on each call. An empty list collapses the border, and a null
	/// panel or border does nothing.
	/// </summary>
	private void PopulateDeviceRows(Panel panel, Border border, IReadOnlyList<ConnectedTvDeviceInfo> devices) {
		if (panel == null || border == null)
			return;

		panel.Children.Clear();
		if (devices.Count == 0) {
			border.Visibility = Visibility.Collapsed;
			return;
		}
		for (int index = 0; index < devices.Count; index++)
			panel.Children.Add(CreateDeviceRow(devices[index], index > 0));
		border.Visibility = Visibility.Visible;
	}

	/// <summary>
	/// Rows after the first get a 6-pixel top margin. The right-docked part is added before the
	/// info panel, so the info panel, as the last child, fills the remaining width.
	/// </summary>
	private DockPanel CreateDeviceRow(ConnectedTvDeviceInfo device, bool hasPreviousRow) {
		var row = new DockPanel {
			Margin = hasPreviousRow ? new Thickness(0, 6, 0, 0) : new Thickness(0)
		};
		var infoPanel = new StackPanel {
			Orientation = Orientation.Horizontal,
			VerticalAlignment = VerticalAlignment.Center
		};
		var statusDot = new Ellipse {
			Width = 7,
			Height = 7,
			VerticalAlignment = VerticalAlignment.Center,
			Margin = new Thickness(0, 0, 8, 0)
		};
		// Each row's dot reflects only that device's outdated flag.
		statusDot.SetResourceReference(Shape.FillProperty, device.IsOutdated
			? EmbeddedResourceStore.Lookup(215, 7002, 12, -1645574057)
			: EmbeddedResourceStore.Lookup(27, 825, 12, -1435930291));
		infoPanel.Children.Add(statusDot);

		var nameBlock = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
		var nameRun = new Run(device.FriendlyOsName) {
			FontSize = 12,
			FontWeight = FontWeights.SemiBold
		};
		nameRun.SetResourceReference(TextElement.ForegroundProperty, EmbeddedResourceStore.Lookup(55, 1912, 14, -638726575));
		nameBlock.Inlines.Add(nameRun);
		if (!string.IsNullOrWhiteSpace(device.Ip)) {
			// The IP run is added only when the device reports an IP.
			var ipRun = new Run(EmbeddedResourceStore.Lookup(66, 2016, 2, -950258163) + device.Ip) {
				FontSize = 11.5,
				FontFamily = new FontFamily(EmbeddedResourceStore.Lookup(262, 8556, 18, -234265787))
			};
			ipRun.SetResourceReference(TextElement.ForegroundProperty, EmbeddedResourceStore.Lookup(57, 1933, 12, -1656436049));
			nameBlock.Inlines.Add(ipRun);
		}
		infoPanel.Children.Add(nameBlock);

		// Outdated devices get the version pair and a button that opens the installer; current
		// devices get their audio text instead.
		if (device.IsOutdated) {
			var actionPanel = new StackPanel {
				Orientation = Orientation.Horizontal,
				VerticalAlignment = VerticalAlignment.Center
			};
			var versionBlock = new TextBlock {
				Text = EmbeddedResourceStore.Lookup(1647, 45697, 11, -27506469) + device.DisplayVersion + EmbeddedResourceStore.Lookup(1648, 45708, 7, -1907597197) + device.RequiredMinVersion,
				FontSize = 11.5,
				FontWeight = FontWeights.Medium,
				VerticalAlignment = VerticalAlignment.Center,
				Margin = new Thickness(0, 0, 10, 0)
			};
			versionBlock.SetResourceReference(TextBlock.ForegroundProperty, EmbeddedResourceStore.Lookup(215, 7002, 12, -1645574057));
			actionPanel.Children.Add(versionBlock);
			var connectButton = new Button {
				Content = EmbeddedResourceStore.Lookup(1646, 45685, 12, -592246875),
				Height = 24,
				Padding = new Thickness(10, 0, 10, 0),
				FontSize = 11.5,
				VerticalContentAlignment = VerticalAlignment.Center
			};
			// The handler captures this row's device, so a click targets that device's IP and
			// platform even after later refreshes.
			connectButton.Click += (sender, e) => ConnectToTv(device.Ip, device.CanonicalTvPlatform, null);
			actionPanel.Children.Add(connectButton);
			DockPanel.SetDock(actionPanel, Dock.Right);
			row.Children.Add(actionPanel);
		} else {
			var audioBlock = new TextBlock {
				Text = device.WantsAudio ? EmbeddedResourceStore.Lookup(1616, 44942, 28, -1161966363) : EmbeddedResourceStore.Lookup(1615, 44931, 11, -1178640441),
				FontSize = 11.5,
				VerticalAlignment = VerticalAlignment.Center
			};
			audioBlock.SetResourceReference(TextBlock.ForegroundProperty, device.WantsAudio
				? EmbeddedResourceStore.Lookup(285, 9196, 16, -693042329)
				: EmbeddedResourceStore.Lookup(57, 1933, 12, -1656436049));
			DockPanel.SetDock(audioBlock, Dock.Right);
			row.Children.Add(audioBlock);
		}
		row.Children.Add(infoPanel);
		return row;
	}

	/// <summary>
	/// Each IP, platform and version combination is announced once, compared without regard to
	/// case, until the set is cleared. The warning status is always set on the first announcement.
	/// The prompt needs the window loaded and visible, no open prompt and no pending shutdown.
	/// </summary>
	public void RegisterTvDevice(ConnectedTvDeviceInfo device) {
		// The key joins IP, platform and version with one looked-up separator. The same TV
		// reconnecting on a new version produces a new key and is announced again.
		var deviceKey = $"{device.Ip}{EmbeddedResourceStore.Lookup(1254, 35909, 1, -582461733)}{device.CanonicalTvPlatform}{EmbeddedResourceStore.Lookup(1254, 35909, 1, -582461733)}{device.Version}";
		if (!_announcedTvDevices.Add(deviceKey))
			return;
		_callbacks.SetTvModuleStatus(VersionHelper.DescribeDevice(device), TvModuleStatusTone.Warning);
		if (!_callbacks.IsWindowLoaded())
			return;
		if (!_callbacks.IsWindowVisible())
			return;
		if (_isOutdatedTvModalOpen || _callbacks.IsShutdownPending())
			return;
		// TryConnectTv repeats the modal and window checks itself, so it can also be called
		// directly.
		TryConnectTv(device);
	}

	/// <summary>
	/// The flag is set before the prompt and reset in finally, so it clears even if the prompt
	/// throws. Only an accepted prompt opens the installer for that device's IP and platform.
	/// </summary>
	public void TryConnectTv(ConnectedTvDeviceInfo device) {
		if (_isOutdatedTvModalOpen || !_callbacks.IsWindowLoaded() || !_callbacks.IsWindowVisible())
			return;

		_isOutdatedTvModalOpen = true;
		bool accepted;
		try {
			accepted = _callbacks.ShowOutdatedTvPrompt(device, _server);
		} finally {
			_isOutdatedTvModalOpen = false;
		}
		if (accepted)
			ConnectToTv(device.Ip, device.CanonicalTvPlatform, null);
	}

	public void ConnectToTv(string? address = null, string? platform = null, Window? owner = null) {
		// Also saves the server as enabled. If the start fails, the port below falls back to the
		// port box.
		StartServerIfNeeded();
		var port = _server?.Port ?? TvSettingsStore.ParsePort(_controls.LanPortBox?.Text);
		// A non-blank address is trimmed and used; otherwise the last saved TV IP is the target.
		var targetIp = !string.IsNullOrWhiteSpace(address) ? address.Trim() : _settings.LastTvIp;
		var installedIp = _callbacks.ShowTvInstallerWindow(owner, targetIp, port, platform, _performTvOtaUpdate);
		// Only a non-empty result is remembered and refreshes the TV session. A cancelled install
		// leaves both untouched.
		if (!string.IsNullOrWhiteSpace(installedIp)) {
			_settings.SetLastTvIp(installedIp);
			_callbacks.RefreshTvSession();
		}
		// The device list refresh is requested whether or not the install produced an IP.
		_requestRefreshTvDevices?.Invoke();
	}

	/// <summary>
	/// While settings are loading, it only updates the placeholder and the session and never
	/// restarts. With no running hub, nothing happens. A restart happens only when the parsed port
	/// or the trimmed PIN differs from the running hub; for example, " 1234 " matches a configured
	/// "1234" after trimming.
	/// </summary>
	public async Task ApplyPinChangeAsync() {
		if (_callbacks.IsLoadingUiSettings()) {
			UpdateHelpTextVisibility();
			_callbacks.RefreshTvSession();
			return;
		}
		var server = _server;
		if (server == null || !server.IsRunning)
			return;
		var port = TvSettingsStore.ParsePort(_controls.LanPortBox?.Text);
		var pin = (_controls.LanPinBox?.Text ?? string.Empty).Trim();
		if (port == server.Port && string.Equals(pin, server.ConfiguredPin, StringComparison.Ordinal))
			return;
		// Before the window has loaded, the change is not applied to the running hub.
		if (!_callbacks.IsWindowLoaded()) {
			UpdateHelpTextVisibility();
			_callbacks.RefreshTvSession();
			return;
		}
		// The field is cleared before the awaited dispose, so code that runs in between sees a
		// stopped hub. Disposal here is awaited in full, with no time limit.
		_server = null;
		try {
			await server.DisposeAsync();
		} catch {
		}
		StartServer(port, pin);
	}

	/// <summary>
	/// Works as a toggle. A running hub is stopped and disposed, the setting is saved as disabled,
	/// and the UI and EventBus are updated. Otherwise the setting is saved as enabled and a new hub
	/// is started. Exceptions from StopAsync or DisposeAsync propagate to the caller.
	/// </summary>
	public async Task ShutdownServerAsync() {
		var server = _server;
		if (server != null && server.IsRunning) {
			_settings.SetLanServerEnabled(false);
			_server = null;
			await server.StopAsync();
			await server.DisposeAsync();
			_lastTvStatusText = null;
			// The port is read from the disposed hub so the published status names the port that
			// was in use.
			_eventBus.Publish(new ServerStatus(false, server.Port, string.Empty));
			_callbacks.BindLanServer(null);
			_callbacks.RefreshTvSession();
			RefreshConnectionStatus();
			_callbacks.SetTvModuleStatus(EmbeddedResourceStore.Lookup(1666, 46558, 38, -1940322387), TvModuleStatusTone.Neutral);
			return;
		}
		_settings.SetLanServerEnabled(true);
		var port = TvSettingsStore.ParsePort(_controls.LanPortBox?.Text);
		_callbacks.RefreshTvSession();
		StartServer(port, _controls.LanPinBox?.Text);
	}

	/// <summary>
	/// The probe continues off the UI thread because of ConfigureAwait(false), and the result is
	/// marshalled back with InvokeAsync. Any failure is ignored and leaves the firewall button as
	/// it was.
	/// </summary>
	private async Task CheckFirewallAsync(int port) {
		try {
			var checkResult = await FirewallPortProbe.CheckAsync(port, default).ConfigureAwait(false);
			await _callbacks.UiDispatcher.InvokeAsync(() => ShowFirewallResult(port, checkResult));
		} catch {
		}
	}

	/// <summary>
	/// The refresh label and firewall button change only when the probe says an allow rule is
	/// needed; otherwise the button is hidden.
	/// </summary>
	private void ShowFirewallResult(int port, FirewallPortCheckResult checkResult) {
		if (_controls.FixWindowsFirewallButton == null)
			return;

		if (checkResult.NeedsAllowRule) {
			if (_controls.TvRefreshLabel != null)
				_controls.TvRefreshLabel.Text = $"{EmbeddedResourceStore.Lookup(1658, 46088, 22, -1802024151)}{port}{EmbeddedResourceStore.Lookup(81, 2224, 1, -1878029297)}";
			_controls.FixWindowsFirewallButton.Visibility = Visibility.Visible;
		} else {
			_controls.FixWindowsFirewallButton.Visibility = Visibility.Collapsed;
		}
	}

	/// <summary>
	/// Adds an inbound firewall rule for the running port, or for the box port when no hub exists.
	/// The probe's own message becomes the status. On success the button is hidden and the check is
	/// run again to confirm.
	/// </summary>
	public async Task VerifyConnectionAsync() {
		var port = _server?.Port ?? TvSettingsStore.ParsePort(_controls.LanPortBox?.Text);
		_callbacks.SetTvModuleStatus($"{EmbeddedResourceStore.Lookup(1659, 46110, 49, -364639019)}{port}{EmbeddedResourceStore.Lookup(191, 6314, 3, -1985006851)}", TvModuleStatusTone.Info);
		var (succeeded, message) = await FirewallPortProbe.AddInboundRuleAsync(port, default);
		_callbacks.SetTvModuleStatus(message, succeeded ? TvModuleStatusTone.Success : TvModuleStatusTone.Warning);
		if (!succeeded)
			return;
		if (_controls.FixWindowsFirewallButton != null)
			_controls.FixWindowsFirewallButton.Visibility = Visibility.Collapsed;
		_ = CheckFirewallAsync(port);
	}

	/// <summary>
	/// Copies the URL shown in the URL box to the clipboard. It does nothing when the field is
	/// blank. A false result from Clipboard2.SetText is reported as a warning.
	/// </summary>
	public void ValidateManualIp() {
		var server = _server;
		if (server == null || !server.IsRunning) {
			_callbacks.SetTvModuleStatus(EmbeddedResourceStore.Lookup(1649, 45715, 78, -1840972953), TvModuleStatusTone.Warning);
			return;
		}
		if (string.IsNullOrWhiteSpace(_controls.LanUrlBox?.Text))
			return;
		if (Clipboard2.SetText(_controls.LanUrlBox.Text))
			_callbacks.SetTvModuleStatus(EmbeddedResourceStore.Lookup(1650, 45793, 81, -226668281), TvModuleStatusTone.Info);
		else
			_callbacks.SetTvModuleStatus(EmbeddedResourceStore.Lookup(1651, 45874, 85, -1926894655), TvModuleStatusTone.Warning);
	}

	/// <summary>
	/// Same flow as ValidateManualIp, but for the pairing code box. It warns when no hub is running
	/// and does nothing when the code is blank.
	/// </summary>
	public void ValidatePinField() {
		var server = _server;
		if (server == null || !server.IsRunning) {
			_callbacks.SetTvModuleStatus(EmbeddedResourceStore.Lookup(1649, 45715, 78, -1840972953), TvModuleStatusTone.Warning);
			return;
		}
		if (string.IsNullOrWhiteSpace(_controls.PairingCodeBox?.Text))
			return;
		if (Clipboard2.SetText(_controls.PairingCodeBox.Text))
			_callbacks.SetTvModuleStatus(EmbeddedResourceStore.Lookup(1652, 45959, 91, -293644569), TvModuleStatusTone.Info);
		else
			_callbacks.SetTvModuleStatus(EmbeddedResourceStore.Lookup(1651, 45874, 85, -1926894655), TvModuleStatusTone.Warning);
	}

	/// <summary>
	/// Starts the hub if needed, then stops early when it is still not running, when only outdated
	/// clients are connected, or when broadcasts are suppressed. In the outdated case it prompts
	/// for the first outdated client instead of sending.
	/// </summary>
	public async Task BroadcastSubtitlesAsync() {
		var current = _server;
		if (current == null || !current.IsRunning)
			StartServerIfNeeded();
		var server = _server;
		if (server == null || !server.IsRunning) {
			_callbacks.SetTvModuleStatus(EmbeddedResourceStore.Lookup(1660, 46159, 55, -1320627385), TvModuleStatusTone.Warning);
			return;
		}
		// The prompt path is taken only when there are outdated clients and no compatible ones.
		// With at least one compatible client, broadcasting continues.
		if (server.HasOutdatedTvConnected && server.CompatibleClientCount == 0) {
			var outdatedDevice = server.GetDistinctTvClients()[0];
			_callbacks.SetTvModuleStatus(VersionHelper.DescribeDevice(outdatedDevice), TvModuleStatusTone.Warning);
			TryConnectTv(outdatedDevice);
			return;
		}
		_isOutdatedTvModalOpenSync?.Invoke();
		if (server.SuppressSubtitleBroadcast) {
			_callbacks.SetTvModuleStatus(EmbeddedResourceStore.Lookup(1661, 46214, 193, -2136032571), TvModuleStatusTone.Warning);
			return;
		}
		// Play mode index 4 switches which selectors supply the sample flag and index. A missing
		// selector falls back to index 1.
		var useAlternateSelectors = (_controls.PlayModeCombo?.SelectedIndex ?? 0) == 4;
		// The flag is true only when the chosen selector's index is exactly 1. A missing selector
		// compares null with 1 and gives false.
		var sampleFlag = useAlternateSelectors
			? _controls.TvSubModeCombo?.SelectedIndex == 1
			: _controls.OverlayDisplayModeCombo?.SelectedIndex == 1;
		var sampleIndex = useAlternateSelectors
			? (_controls.TvScrollModeCombo?.SelectedIndex ?? 1)
			: (_controls.SubtitleScrollModeCombo?.SelectedIndex ?? 1);
		// The settings store supplies the batch, built from the flag and index chosen above.
		var messages = _settings.TakeSubtitleBatch(sampleFlag, sampleIndex);
		// Messages are sent one at a time, in order, with 35 ms between them and no pause after
		// the last; 3 messages mean two pauses, 70 ms in total.
		for (int index = 0; index < messages.Count; index++) {
			await server.BroadcastSubtitle(messages[index], default);
			if (index < messages.Count - 1)
				await Task.Delay(35);
		}
		RefreshConnectionStatus();
		// Zero or one message uses the single-message text; more messages insert the count twice
		// into the plural text.
		var resultText = messages.Count <= 1
			? EmbeddedResourceStore.Lookup(1662, 46407, 63, -99488161)
			: $"{EmbeddedResourceStore.Lookup(1663, 46470, 11, -13031077)}{messages.Count}{EmbeddedResourceStore.Lookup(1664, 46481, 70, -1181169329)}{messages.Count}{EmbeddedResourceStore.Lookup(1665, 46551, 7, -1092095347)}";
		_callbacks.SetTvModuleStatus(resultText, TvModuleStatusTone.Success);
	}

	/// <summary>
	/// Encodes the text at error-correction level M as a PNG with 8 pixels per module. Nothing
	/// happens if the preview image control is missing.
	/// </summary>
	public void RenderQrCode(string text) {
		if (_controls.TvPreviewImage == null)
			return;

		using var generator = new QRCodeGenerator();
		using var qrData = generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.M, false, false, QRCodeGenerator.EciMode.Default, -1);
		using var stream = new MemoryStream(new PngByteQRCode(qrData).GetGraphic(8, true));
		var image = new BitmapImage();
		image.BeginInit();
		// OnLoad reads the whole stream during EndInit, so the image no longer needs the stream,
		// which the using statement disposes when the method ends.
		image.CacheOption = BitmapCacheOption.OnLoad;
		image.StreamSource = stream;
		image.EndInit();
		// Freezing makes the bitmap read-only, so it can be shared without further changes.
		image.Freeze();
		_controls.TvPreviewImage.Source = image;
	}

	/// <summary>
	/// Drops devices whose Os equals a looked-up name, ignoring case. Those devices still count in
	/// ConnectedDeviceCount and in the pairing section.
	/// </summary>
	private static bool IsNotWebOs(ConnectedTvDeviceInfo device) {
		return !device.Os.Equals(EmbeddedResourceStore.Lookup(1653, 46050, 3, -1716082269), StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// Used for the audio count in the multi-device text; outdated devices are never counted even
	/// if they want audio.
	/// </summary>
	private static bool HasAudioAndCurrent(ConnectedTvDeviceInfo device) {
		return device.WantsAudio && !device.IsOutdated;
	}

	/// <summary>
	/// Builds one tooltip line. A current device shows its audio choice, an outdated device shows
	/// its version and the required minimum, and the IP part is omitted when there is no IP.
	/// </summary>
	private static string DescribeDevice(ConnectedTvDeviceInfo device) {
		var ipText = string.IsNullOrWhiteSpace(device.Ip)
			? ""
			: EmbeddedResourceStore.Lookup(79, 2219, 2, -1620639653) + device.Ip + EmbeddedResourceStore.Lookup(81, 2224, 1, -1878029297);
		if (!device.IsOutdated) {
			var audioText = device.WantsAudio ? EmbeddedResourceStore.Lookup(1616, 44942, 28, -1161966363) : EmbeddedResourceStore.Lookup(1615, 44931, 11, -1178640441);
			return $"{EmbeddedResourceStore.Lookup(1654, 46053, 4, -295806249)}{device.FriendlyOsName}{ipText}{EmbeddedResourceStore.Lookup(501, 16637, 5, -546086401)}{audioText}";
		}
		return $"{EmbeddedResourceStore.Lookup(1654, 46053, 4, -295806249)}{device.FriendlyOsName}{ipText}{EmbeddedResourceStore.Lookup(1655, 46057, 16, -1919249779)}{device.DisplayVersion}{EmbeddedResourceStore.Lookup(1656, 46073, 10, -551224377)}{device.RequiredMinVersion}";
	}
}
