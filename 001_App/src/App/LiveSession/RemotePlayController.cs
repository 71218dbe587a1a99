/*
 * Drives console discovery, diagnosis, registration and connection for remote play, and turns the
 * results into status text and panel updates. Public entry points read the host from the UI
 * controls or the panel and ask the pairing manager for candidate addresses and stored
 * credentials. They call RemotePlayDiscovery to discover, probe or register, then hand the results
 * back to the panel, the session manager and the event bus. ConnectAsync chains runtime, vault,
 * target and pairing checks, and stops with an InvalidOperationException at the first one that
 * fails. Session events are handled on the UI dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Shapes;
using App.Composition;
using App.Media;
using Messaging;
using PS5Translator.Core.RemotePlay;
using PS5Translator.Windows.Modules.Ps5Bridge;
using RemotePlay.Sessions;

namespace App.LiveSession;

/// <summary>
/// Stateless apart from the auto-wake guard. All other data lives in the injected collaborators,
/// which these methods share.
/// </summary>
public sealed class RemotePlayController
{
	private readonly EventBus eventBus;

	private readonly PairingManager session;

	private readonly PairingPanel panel;

	private readonly ShellCallbacks shell;

	private readonly ConnectionPageControls controls;

	/// <summary>
	/// Re-entrancy guard for AutoWakeAsync. Each await inside the guarded block yields, so a call
	/// that arrives while discovery is still pending returns at once instead of starting a second
	/// discovery.
	/// </summary>
	private bool autoWakeRunning;

	/// <summary>
	/// Stores the five collaborators in order: the event bus, the pairing manager, the panel, the
	/// shell callbacks and the page controls. Nothing is validated here, and later code
	/// dereferences all of them except the individual controls.
	/// </summary>
	public RemotePlayController(EventBus adbClient, PairingManager pairingService, PairingPanel runtimeService, ShellCallbacks environment, ConnectionPageControls uiAccess)
	{
		eventBus = adbClient;
		session = pairingService;
		panel = runtimeService;
		shell = environment;
		controls = uiAccess;
	}

	/// <summary>
	/// Forced auto-wake with reporting turned on. Both flags are true, so ShouldProbe gets the
	/// force flag and ApplyDiscoveredConsoles later calls ReportProbeResult. The probe button is
	/// disabled for the whole run and re-enabled in finally, even if the call throws.
	/// </summary>
	public async Task RunLockedAsync()
	{
		if (controls.ProbePs5NowButton != null)
		{
			controls.ProbePs5NowButton.IsEnabled = false;
		}
		try
		{
			await AutoWakeAsync(true, true);
		}
		finally
		{
			if (controls.ProbePs5NowButton != null)
			{
				controls.ProbePs5NowButton.IsEnabled = true;
			}
		}
	}

	/// <summary>
	/// Returns without doing anything when a wake is already running or when the active frame
	/// source is a running RemotePlaySession, so a live stream is never disturbed by probing.
	/// </summary>
	public async Task AutoWakeAsync(bool forceNewPairing = false, bool sendPinFirst = false)
	{
		if (autoWakeRunning)
		{
			return;
		}
		RemotePlaySession activeSource = shell.GetActiveFrameSource() as RemotePlaySession;
		if (activeSource != null && activeSource.IsRunning)
		{
			return;
		}
		// The console index comes from the play-mode combo and falls back to 0 when the combo is
		// missing. ShouldProbe gets it along with the host, the current UTC time and the force
		// flag.
		string host = panel.ResolveInputHost();
		int consoleIndex = controls.PlayModeCombo?.SelectedIndex ?? 0;
		if (!session.ShouldProbe(DateTimeOffset.UtcNow, forceNewPairing, host, consoleIndex))
		{
			panel.RefreshAll();
			return;
		}
		// Set only after ShouldProbe accepts, so a refused attempt leaves the guard clear.
		// The finally always resets it, even when discovery throws, so one failure cannot block
		// later auto-wakes.
		autoWakeRunning = true;
		try
		{
			try
			{
				// sendPinFirst is passed on as forceRebootstrap. That flag decides both whether
				// the combo boxes refresh and whether a status message is shown.
				await ApplyDiscoveredAsync(host, sendPinFirst);
			}
			catch
			{
			}
		}
		finally
		{
			autoWakeRunning = false;
		}
	}

	/// <summary>
	/// Narrows discovery to the addresses the session suggests for the forced host, passes 1100 as
	/// the first argument and an uncancellable token, then applies the list. Any exception reaches
	/// AutoWakeAsync, which discards it.
	/// </summary>
	private async Task ApplyDiscoveredAsync(string forcedHost, bool forceRebootstrap)
	{
		List<string> probeHosts = session.GetCandidateIps(forcedHost);
		IReadOnlyList<DiscoveredPsConsole> list = await RemotePlayDiscovery.DiscoverAsync(1100, probeHosts, default(CancellationToken));
		ApplyDiscoveredConsoles(forcedHost, list, forceRebootstrap);
	}

	private void ApplyDiscoveredConsoles(string forcedHost, IReadOnlyList<DiscoveredPsConsole> list, bool forceRebootstrap)
	{
		// Every discovered console is recorded in the panel first, without filling input fields.
		// The session's choice below can then refer to any of them.
		for (int i = 0; i < list.Count; i++)
		{
			panel.ApplyPairingResult(list[i].HostAddr, list[i], fillFields: false);
		}
		string hostToSelect = forcedHost;
		// The session picks the console to select from the whole list and reports through
		// preserveSelection whether the combo boxes need rebuilding. The picked console may be
		// null.
		DiscoveredPsConsole discoveredPsConsole = session.UpdateDiscoveredConsoles(forcedHost, list, out bool preserveSelection);
		if (discoveredPsConsole != null && !string.IsNullOrWhiteSpace(discoveredPsConsole.HostAddr) && !string.Equals(forcedHost, discoveredPsConsole.HostAddr, StringComparison.OrdinalIgnoreCase))
		{
			hostToSelect = discoveredPsConsole.HostAddr;
			panel.SetHostText(hostToSelect);
		}
		panel.ApplyPairingResult(hostToSelect, discoveredPsConsole, fillFields: false);
		// Uses the non-short-circuit OR. Both operands are plain locals, so the result equals ||.
		if (preserveSelection | forceRebootstrap)
		{
			panel.RefreshComboBoxes();
		}
		if (discoveredPsConsole != null)
		{
			// The event bus gets the picked console's address, state and running app, with an
			// empty string in place of a null app name.
			eventBus.Publish(new ConsoleStatus(discoveredPsConsole.HostAddr, discoveredPsConsole.State, discoveredPsConsole.RunningAppName ?? string.Empty));
		}
		panel.RefreshAll();
		if (forceRebootstrap)
		{
			ReportProbeResult(hostToSelect);
		}
	}

	/// <summary>
	/// Reports from the session's LastProbedConsole, not from the discovered list. State value 2
	/// gives a warning with name and address, and 1 gives a success with the display label. Any
	/// other state, or no console at all, falls through to a warning that names the host passed in.
	/// </summary>
	private void ReportProbeResult(string forcedHost)
	{
		DiscoveredPsConsole discoveredPsConsole = session.LastProbedConsole;
		if (discoveredPsConsole != null)
		{
			if (discoveredPsConsole.State == 2)
			{
				shell.ShowStatus(EmbeddedResourceStore.Lookup(2184, 63210, 46, -1919047693) + discoveredPsConsole.HostName + EmbeddedResourceStore.Lookup(79, 2219, 2, -1620639653) + discoveredPsConsole.HostAddr + EmbeddedResourceStore.Lookup(2185, 63256, 44, -714763355), Ps5ModuleStatusTone.Warning);
				return;
			}
			if (discoveredPsConsole.State == 1)
			{
				shell.ShowStatus(EmbeddedResourceStore.Lookup(2186, 63300, 29, -1945201403) + discoveredPsConsole.DisplayLabel, Ps5ModuleStatusTone.Success);
				return;
			}
		}
		shell.ShowStatus(EmbeddedResourceStore.Lookup(2182, 63155, 23, -141953513) + forcedHost + EmbeddedResourceStore.Lookup(2183, 63178, 32, -1163763407), Ps5ModuleStatusTone.Warning);
	}

	/// <summary>
	/// Manual LAN discovery with a larger first argument (2000 against 1100 for auto-wake). The
	/// discover button stays disabled until finally. Exceptions become an error status showing
	/// their message instead of propagating.
	/// </summary>
	public async Task RefreshDiscoveryAsync()
	{
		if (controls.DiscoverPs5LanButton != null)
		{
			controls.DiscoverPs5LanButton.IsEnabled = false;
		}
		shell.ShowStatus(EmbeddedResourceStore.Lookup(2206, 64442, 62, -889054113), Ps5ModuleStatusTone.Info);
		try
		{
			try
			{
				// A missing box or null text becomes an empty forced host. The text is trimmed so
				// stray spaces do not defeat the candidate lookup.
				string forcedHost = controls.Ps5IpBox?.Text?.Trim() ?? string.Empty;
				List<string> probeHosts = session.GetCandidateIps(forcedHost);
				IReadOnlyList<DiscoveredPsConsole> approvedConsoles = await RemotePlayDiscovery.DiscoverAsync(2000, probeHosts, default(CancellationToken));
				ApplyApprovedConsoles(approvedConsoles, forcedHost);
			}
			catch (Exception ex)
			{
				shell.ShowStatus(EmbeddedResourceStore.Lookup(324, 10697, 17, -749818387) + ex.Message, Ps5ModuleStatusTone.Error);
			}
		}
		finally
		{
			if (controls.DiscoverPs5LanButton != null)
			{
				controls.DiscoverPs5LanButton.IsEnabled = true;
			}
		}
	}

	/// <summary>
	/// Replaces the session's discovered set with the approved list. On an empty list it only
	/// rebuilds the combos and warns, leaving the host box untouched.
	/// </summary>
	private void ApplyApprovedConsoles(IReadOnlyList<DiscoveredPsConsole> approvedConsoles, string forcedHost)
	{
		session.SetDiscoveredConsoles(approvedConsoles);
		if (approvedConsoles.Count == 0)
		{
			panel.RefreshComboBoxes();
			shell.ShowStatus(EmbeddedResourceStore.Lookup(2187, 63329, 138, -1774861637), Ps5ModuleStatusTone.Warning);
			return;
		}
		for (int i = 0; i < approvedConsoles.Count; i++)
		{
			panel.ApplyPairingResult(approvedConsoles[i].HostAddr, approvedConsoles[i], fillFields: false);
		}
		// Fills the host box with the first console only when the user typed nothing, so a typed
		// address is never overwritten.
		if (string.IsNullOrWhiteSpace(forcedHost))
		{
			panel.SetHostText(approvedConsoles[0].HostAddr);
		}
		// Resolves the host again after the possible SetHostText, so the pairing result applies to
		// whatever the box now holds. No console object is passed.
		panel.ApplyPairingResult(panel.ResolveInputHost(), null, fillFields: false);
		panel.RefreshComboBoxes();
		panel.RefreshAll();
		// With more than one console the message lists every name and address, joined by a
		// separator. Example: three consoles give the prefix, 3, the middle text, then three
		// entries. With exactly one console it ends with that console's DisplayLabel instead.
		string text = ((approvedConsoles.Count > 1) ? (EmbeddedResourceStore.Lookup(316, 10601, 12, -1004214023) + approvedConsoles.Count + EmbeddedResourceStore.Lookup(2188, 63467, 29, -666752761) + string.Join(EmbeddedResourceStore.Lookup(318, 10632, 2, -1717390859), approvedConsoles.Select((DiscoveredPsConsole item) => item.HostName + EmbeddedResourceStore.Lookup(79, 2219, 2, -1620639653) + item.HostAddr + EmbeddedResourceStore.Lookup(81, 2224, 1, -1878029297)))) : (EmbeddedResourceStore.Lookup(316, 10601, 12, -1004214023) + approvedConsoles.Count + EmbeddedResourceStore.Lookup(2188, 63467, 29, -666752761) + approvedConsoles[0].DisplayLabel));
		shell.ShowStatus(text, Ps5ModuleStatusTone.Success);
	}

	/// <summary>
	/// Registers the console at the typed host using stored credentials. The runtime must be
	/// available, the host non-blank and the credentials must have valid keys, and each failed
	/// check returns early with a warning.
	/// </summary>
	public async Task RegisterConsoleAsync()
	{
		if (!RemotePlayDiscovery.IsRuntimeAvailable(out string error))
		{
			shell.ShowStatus(EmbeddedResourceStore.Lookup(2241, 66295, 32, -434105301) + error, Ps5ModuleStatusTone.Warning);
			return;
		}
		string host = controls.Ps5IpBox?.Text.Trim() ?? string.Empty;
		if (string.IsNullOrWhiteSpace(host))
		{
			shell.ShowStatus(EmbeddedResourceStore.Lookup(2238, 66119, 82, -1353904665), Ps5ModuleStatusTone.Warning);
			return;
		}
		Ps5PairingCredentials credentials = panel.ResolveCredentials(host, null);
		if (credentials == null || !credentials.HasValidKeys)
		{
			shell.ShowStatus(EmbeddedResourceStore.Lookup(2236, 66010, 35, -1236981919) + host + EmbeddedResourceStore.Lookup(2237, 66045, 74, -25196949), Ps5ModuleStatusTone.Warning);
			return;
		}
		byte[] registKey = credentials.GetRegistKeyBytes();
		bool isPs5 = credentials.IsPs5;
		// RegisterConsole is synchronous and returns an int, so it runs on the thread pool to keep
		// the UI responsive. The console type goes in as 1 for a PS5 and 0 otherwise.
		int result = await Task.Run(() => RemotePlayDiscovery.RegisterConsole(host, registKey, isPs5 ? 1 : 0));
		// 0 means success. Any other value is shown in the error message as the result code.
		if (result == 0)
		{
			shell.ShowStatus(EmbeddedResourceStore.Lookup(2239, 66201, 36, -237170203) + host + EmbeddedResourceStore.Lookup(2240, 66237, 58, -928281903), Ps5ModuleStatusTone.Success);
		}
		else
		{
			shell.ShowStatus(EmbeddedResourceStore.Lookup(2234, 65951, 47, -1083895487) + host + EmbeddedResourceStore.Lookup(2235, 65998, 12, -76274133) + result + EmbeddedResourceStore.Lookup(590, 18179, 2, -331990979), Ps5ModuleStatusTone.Error);
		}
	}

	/// <summary>
	/// Diagnostic run that collects four checks (ping, runtime, stored pairing, live probe), draws
	/// them as rows, logs a one-line summary and sets the overall status. The diagnose button is
	/// disabled until finally.
	/// </summary>
	public async Task RunConnectFlowAsync()
	{
		if (controls.DiagnosePs5Button != null)
		{
			controls.DiagnosePs5Button.IsEnabled = false;
		}
		shell.ShowStatus(EmbeddedResourceStore.Lookup(2214, 64972, 101, -1309411233), Ps5ModuleStatusTone.Info);
		try
		{
			try
			{
				string host = panel.ResolveInputHost();
				(bool pingOk, ComboEntryText pingLine) = await PingHostAsync(host);
				(bool runtimeOk, ComboEntryText runtimeLine) = CheckRuntime();
				try
				{
					// Vault refresh failures are ignored here, so diagnosis goes on with whatever
					// credentials are already loaded. ConnectAsync, in contrast, lets them
					// propagate.
					await session.RefreshVaultAsync(default(CancellationToken));
				}
				catch
				{
				}
				Ps5PairingCredentials credentials = panel.ResolveCredentials(host, null);
				bool approved = credentials != null && credentials.HasValidKeys;
				ComboEntryText pairingLine = BuildPairingRow(host, credentials, approved);
				(bool canContinue, bool pairingReady, ComboEntryText probeLine) = await PairHostAsync(host, credentials, approved);
				List<ComboEntryText> lines = new List<ComboEntryText>(4) { pingLine, runtimeLine, pairingLine, probeLine };
				// Uses non-short-circuit AND. Every check has already run, so this only combines
				// the four results, and any one false makes the run a warning.
				bool allOk = pingOk & runtimeOk & pairingReady & canContinue;
				ShowStatusRows(lines, allOk);
				// Each summary entry is label, separator, detail, and the entries are joined in
				// the order ping, runtime, pairing, probe.
				string summary = string.Join(EmbeddedResourceStore.Lookup(1485, 40640, 3, -1261253097), lines.Select((ComboEntryText line) => line.Label + EmbeddedResourceStore.Lookup(565, 17778, 2, -1619680093) + line.Detail));
				shell.ShowMessage(EmbeddedResourceStore.Lookup(2215, 65073, 20, -1204407551) + summary);
				shell.ShowStatus(allOk ? EmbeddedResourceStore.Lookup(2217, 65185, 71, -1215941375) : EmbeddedResourceStore.Lookup(2216, 65093, 92, -1787094773), allOk ? Ps5ModuleStatusTone.Success : Ps5ModuleStatusTone.Warning);
			}
			catch (Exception ex)
			{
				shell.ShowStatus(EmbeddedResourceStore.Lookup(2218, 65256, 25, -349487201) + ex.Message, Ps5ModuleStatusTone.Error);
			}
		}
		finally
		{
			if (controls.DiagnosePs5Button != null)
			{
				controls.DiagnosePs5Button.IsEnabled = true;
			}
		}
	}

	/// <summary>
	/// A blank host fails without pinging. Otherwise the ping waits up to 1500 ms, and the row is
	/// OK only for IPStatus.Success. Non-success replies include the reply status in the detail,
	/// and a thrown exception, for example from an unresolvable name, becomes a failed row carrying
	/// the exception message.
	/// </summary>
	private static async Task<(bool Ok, ComboEntryText Line)> PingHostAsync(string host)
	{
		if (string.IsNullOrWhiteSpace(host))
		{
			return (false, new ComboEntryText(EmbeddedResourceStore.Lookup(2219, 65281, 18, -826668903), EmbeddedResourceStore.Lookup(2220, 65299, 33, -1107814037), EmbeddedResourceStore.Lookup(215, 7002, 12, -1645574057)));
		}
		try
		{
			using Ping ping = new Ping();
			PingReply reply = await ping.SendPingAsync(host, 1500);
			bool ok = reply.Status == IPStatus.Success;
			string detail = ok ? (host + EmbeddedResourceStore.Lookup(2222, 65353, 15, -669418973) + reply.RoundtripTime + EmbeddedResourceStore.Lookup(2223, 65368, 4, -980482241)) : (EmbeddedResourceStore.Lookup(2221, 65332, 21, -550808563) + host + EmbeddedResourceStore.Lookup(79, 2219, 2, -1620639653) + reply.Status + EmbeddedResourceStore.Lookup(81, 2224, 1, -1878029297));
			return (ok, new ComboEntryText(EmbeddedResourceStore.Lookup(2219, 65281, 18, -826668903), detail, ok ? EmbeddedResourceStore.Lookup(27, 825, 12, -1435930291) : EmbeddedResourceStore.Lookup(38, 1115, 11, -1509443303)));
		}
		catch (Exception ex)
		{
			return (false, new ComboEntryText(EmbeddedResourceStore.Lookup(2219, 65281, 18, -826668903), EmbeddedResourceStore.Lookup(2224, 65372, 11, -2091788631) + host + EmbeddedResourceStore.Lookup(565, 17778, 2, -1619680093) + ex.Message, EmbeddedResourceStore.Lookup(38, 1115, 11, -1509443303)));
		}
	}

	/// <summary>
	/// Synchronous check. On failure the row detail is the runtime's own error text, not a fixed
	/// message.
	/// </summary>
	private static (bool Ok, ComboEntryText Line) CheckRuntime()
	{
		bool flag = RemotePlayDiscovery.IsRuntimeAvailable(out string error);
		return (Ok: flag, Line: new ComboEntryText(EmbeddedResourceStore.Lookup(2189, 63496, 36, -534174269), flag ? EmbeddedResourceStore.Lookup(2190, 63532, 50, -1642294281) : error, flag ? EmbeddedResourceStore.Lookup(27, 825, 12, -1435930291) : EmbeddedResourceStore.Lookup(38, 1115, 11, -1509443303)));
	}

	/// <summary>
	/// Builds the row from the vault size. Not approved means a message naming the host and the
	/// count, or a general message when the vault is empty. Approved means the host name and
	/// console type, with the count appended only when the vault holds more than one entry.
	/// </summary>
	private ComboEntryText BuildPairingRow(string host, Ps5PairingCredentials creds, bool approved)
	{
		int count = session.PairedVault.Count;
		string text;
		if (!approved || creds == null)
		{
			text = ((count > 0) ? (EmbeddedResourceStore.Lookup(2077, 59312, 24, -1796293033) + host + EmbeddedResourceStore.Lookup(2192, 63682, 13, -248263641) + count + EmbeddedResourceStore.Lookup(2193, 63695, 66, -304472883)) : EmbeddedResourceStore.Lookup(2191, 63582, 100, -1378993809));
		}
		else
		{
			text = EmbeddedResourceStore.Lookup(2194, 63761, 11, -1117080401) + creds.HostName + EmbeddedResourceStore.Lookup(79, 2219, 2, -1620639653) + (creds.IsPs5 ? EmbeddedResourceStore.Lookup(320, 10637, 3, -320640609) : EmbeddedResourceStore.Lookup(319, 10634, 3, -1987596981)) + EmbeddedResourceStore.Lookup(81, 2224, 1, -1878029297) + ((count > 1) ? (EmbeddedResourceStore.Lookup(2195, 63772, 11, -36972925) + count + EmbeddedResourceStore.Lookup(2196, 63783, 15, -659209113)) : "");
		}
		return new ComboEntryText(EmbeddedResourceStore.Lookup(2197, 63798, 24, -1953111453), text, approved ? EmbeddedResourceStore.Lookup(27, 825, 12, -1435930291) : EmbeddedResourceStore.Lookup(215, 7002, 12, -1645574057));
	}

	/// <summary>
	/// Probes the host live and returns whether connecting can proceed, whether pairing is ready,
	/// and the row to show. A blank host or no probe answer stops progress. When no credentials are
	/// known, the probe assumes a PS5.
	/// </summary>
	private async Task<(bool CanContinue, bool PairingReady, ComboEntryText Line)> PairHostAsync(string host, Ps5PairingCredentials creds, bool paired)
	{
		if (string.IsNullOrWhiteSpace(host))
		{
			return (false, paired, new ComboEntryText(EmbeddedResourceStore.Lookup(2207, 64504, 37, -1165369999), EmbeddedResourceStore.Lookup(2208, 64541, 30, -92719151), EmbeddedResourceStore.Lookup(215, 7002, 12, -1645574057)));
		}
		DiscoveredPsConsole console = await RemotePlayDiscovery.ProbeAsync(host, creds?.IsPs5 ?? true, 1200, default(CancellationToken));
		if (console == null)
		{
			return (false, paired, new ComboEntryText(EmbeddedResourceStore.Lookup(2207, 64504, 37, -1165369999), EmbeddedResourceStore.Lookup(2209, 64571, 111, -848353227), EmbeddedResourceStore.Lookup(38, 1115, 11, -1509443303)));
		}
		// Credentials matched with the probed console's data take priority over the ones passed
		// in, and upgrade pairing to ready when their keys are valid.
		Ps5PairingCredentials stored = panel.ResolveCredentials(host, console);
		if (stored != null && stored.HasValidKeys)
		{
			creds = stored;
			paired = true;
		}
		string consoleMac = Ps5PairingCredentials.NormalizeMacHex(console.HostId);
		string credentialsMac = creds?.NormalizedMacHex ?? string.Empty;
		// A mismatch blocks only when both MACs are known and differ, ignoring case. If either
		// side is empty, the check passes.
		if (!string.IsNullOrEmpty(consoleMac) && !string.IsNullOrEmpty(credentialsMac) && !string.Equals(consoleMac, credentialsMac, StringComparison.OrdinalIgnoreCase))
		{
			return (false, paired, new ComboEntryText(EmbeddedResourceStore.Lookup(2207, 64504, 37, -1165369999), console.HostName + EmbeddedResourceStore.Lookup(79, 2219, 2, -1620639653) + console.StateLabel + EmbeddedResourceStore.Lookup(2210, 64682, 75, -1629699991), EmbeddedResourceStore.Lookup(215, 7002, 12, -1645574057)));
		}
		// State value 2 still allows continuing but gives a different detail text. Every other
		// state gets the plain OK row.
		if (console.State == 2)
		{
			return (true, paired, new ComboEntryText(EmbeddedResourceStore.Lookup(2207, 64504, 37, -1165369999), console.HostName + EmbeddedResourceStore.Lookup(79, 2219, 2, -1620639653) + console.StateLabel + EmbeddedResourceStore.Lookup(2211, 64757, 58, -1731050157), EmbeddedResourceStore.Lookup(215, 7002, 12, -1645574057)));
		}
		return (true, paired, new ComboEntryText(EmbeddedResourceStore.Lookup(2207, 64504, 37, -1165369999), console.HostName + EmbeddedResourceStore.Lookup(79, 2219, 2, -1620639653) + console.StateLabel + EmbeddedResourceStore.Lookup(81, 2224, 1, -1878029297), EmbeddedResourceStore.Lookup(27, 825, 12, -1435930291)));
	}

	/// <summary>
	/// Draws nothing unless both the border and the row panel exist. Old rows are cleared first, so
	/// repeated runs replace rows instead of adding to them.
	/// </summary>
	private void ShowStatusRows(IReadOnlyList<ComboEntryText> lines, bool hasPrimaryOk)
	{
		if (controls.HostErrorBorder == null || controls.PairingPanel == null)
		{
			return;
		}
		controls.PairingPanel.Children.Clear();
		if (controls.HostErrorText != null)
		{
			controls.HostErrorText.Text = (hasPrimaryOk ? EmbeddedResourceStore.Lookup(2199, 63884, 57, -1005320363) : EmbeddedResourceStore.Lookup(2198, 63822, 62, -458662533));
		}
		for (int i = 0; i < lines.Count; i++)
		{
			ComboEntryText line = lines[i];
			// Each row is a two-column grid: an auto-width dot and a text column taking the
			// remaining width. Rows after the first get a top margin of 5.
			Grid row = new Grid
			{
				Margin = new Thickness(0.0, (i == 0) ? 0 : 5, 0.0, 0.0)
			};
			row.ColumnDefinitions.Add(new ColumnDefinition
			{
				Width = GridLength.Auto
			});
			row.ColumnDefinitions.Add(new ColumnDefinition
			{
				Width = new GridLength(1.0, GridUnitType.Star)
			});
			Ellipse dot = new Ellipse
			{
				Width = 7.0,
				Height = 7.0,
				VerticalAlignment = VerticalAlignment.Top,
				Margin = new Thickness(0.0, 5.0, 8.0, 0.0)
			};
			// SetResourceReference binds the fill dynamically, so the dot follows later changes to
			// that resource key, such as a theme swap.
			dot.SetResourceReference(Shape.FillProperty, line.DotBrushKey);
			Grid.SetColumn(dot, 0);
			TextBlock text = new TextBlock
			{
				FontSize = 12.0,
				TextWrapping = TextWrapping.Wrap
			};
			Run labelRun = new Run(line.Label + EmbeddedResourceStore.Lookup(565, 17778, 2, -1619680093));
			labelRun.FontWeight = FontWeights.SemiBold;
			labelRun.SetResourceReference(TextElement.ForegroundProperty, EmbeddedResourceStore.Lookup(55, 1912, 14, -638726575));
			Run detailRun = new Run(line.Detail);
			detailRun.SetResourceReference(TextElement.ForegroundProperty, EmbeddedResourceStore.Lookup(70, 2028, 16, -1491788199));
			text.Inlines.Add(labelRun);
			text.Inlines.Add(detailRun);
			Grid.SetColumn(text, 1);
			row.Children.Add(dot);
			row.Children.Add(text);
			controls.PairingPanel.Children.Add(row);
		}
		// The border is shown only after every row is built. HideStatusRows is its counterpart.
		controls.HostErrorBorder.Visibility = Visibility.Visible;
	}

	public void HideStatusRows()
	{
		if (controls.HostErrorBorder != null)
		{
			controls.HostErrorBorder.Visibility = Visibility.Collapsed;
		}
	}

	/// <summary>
	/// Connection sequence: runtime check, vault refresh, paired-account check against the PSN box,
	/// target resolution, pairing checks, then activation of credentials and session creation.
	/// Every failed check throws InvalidOperationException, and some also set the status icon
	/// first. The returned session already has its event handlers attached.
	/// </summary>
	public async Task<RemotePlaySession> ConnectAsync(bool allowSdkProbe, bool closeExistingSession = true, CancellationToken cancellationToken = default(CancellationToken))
	{
		if (!RemotePlayDiscovery.IsRuntimeAvailable(out string error))
		{
			throw new InvalidOperationException(EmbeddedResourceStore.Lookup(2203, 64166, 52, -1936119445) + error + EmbeddedResourceStore.Lookup(2204, 64218, 61, -851039377));
		}
		await session.RefreshVaultAsync(cancellationToken);
		if (!session.HasPairedAccount(controls.PsnAccountIdTextBox?.Text))
		{
			panel.SetStatusIcon(true);
			throw new InvalidOperationException(EmbeddedResourceStore.Lookup(2205, 64279, 163, -1653845331));
		}
		(string host, Ps5PairingCredentials credentials) = await ResolveTargetAsync(cancellationToken);
		credentials = await ResolvePairingAsync(host, credentials, cancellationToken);
		// The validated credentials become active before the options are built, so later lookups
		// through ActiveCredentials see them.
		session.SetActiveCredentials(credentials);
		// The stream profile is passed only when SDK probing is off; otherwise null is passed.
		Ps5SessionOptions options = PairingManager.CreateSessionOptions(host, credentials, controls.Ps5ConsolePinBox?.Text, allowSdkProbe, closeExistingSession, allowSdkProbe ? null : shell.GetStreamProfile());
		// closeExistingSession is passed as AttachClient's second argument, so it decides whether
		// the fatal-disconnect handler is attached.
		return AttachClient(new RemotePlaySession(options), closeExistingSession);
	}

	/// <summary>
	/// Fallback order for an empty host box: credentials matched to the empty host, then the active
	/// credentials, then the first vault entry, whose HostIp becomes the host. Only if that still
	/// leaves no host does discovery run.
	/// </summary>
	private async Task<(string Host, Ps5PairingCredentials Creds)> ResolveTargetAsync(CancellationToken cancellationToken)
	{
		string host = controls.Ps5IpBox?.Text?.Trim() ?? string.Empty;
		Ps5PairingCredentials credentials = panel.ResolveCredentials(host, null);
		if (string.IsNullOrWhiteSpace(host))
		{
			if (credentials == null)
			{
				credentials = session.ActiveCredentials ?? session.PairedVault.FirstOrDefault();
			}
			host = credentials?.HostIp ?? string.Empty;
		}
		if (string.IsNullOrWhiteSpace(host))
		{
			shell.ShowStatus(EmbeddedResourceStore.Lookup(2212, 64815, 59, -2034579871), Ps5ModuleStatusTone.Info);
			// Discovery runs with no candidate list and the first argument 1800, honouring the
			// caller's token.
			IReadOnlyList<DiscoveredPsConsole> consoles = await RemotePlayDiscovery.DiscoverAsync(1800, null, cancellationToken);
			bool preferPs5 = credentials?.IsPs5 ?? true;
			// Picks the first console that has vault credentials, then the first of the preferred
			// type (PS5 when no credentials are known), then any console.
			DiscoveredPsConsole console = consoles.FirstOrDefault((DiscoveredPsConsole item) => PairingVaultService.ResolveCredentials(session.PairedVault, item.HostAddr, item, null) != null) ?? consoles.FirstOrDefault((DiscoveredPsConsole item) => item.IsPs5 == preferPs5) ?? consoles.FirstOrDefault();
			if (console != null && !string.IsNullOrWhiteSpace(console.HostAddr))
			{
				host = console.HostAddr;
				if (controls.Ps5IpBox != null)
				{
					controls.Ps5IpBox.Text = host;
				}
				credentials = PairingVaultService.ResolveCredentials(session.PairedVault, host, console, null) ?? credentials;
				if (credentials != null)
				{
					// The record copy keeps the stored keys but points them at the discovered
					// address, and takes the console's name when it has one. Activation failures
					// are discarded, so the copy is still returned.
					credentials = credentials with
					{
						HostIp = host,
						HostName = (string.IsNullOrWhiteSpace(console.HostName) ? credentials.HostName : console.HostName)
					};
					try
					{
						await session.ActivateCredentialsAsync(credentials, cancellationToken);
					}
					catch
					{
					}
				}
			}
		}
		// Throws only when neither the box, the credentials nor discovery gave an address.
		if (string.IsNullOrWhiteSpace(host))
		{
			panel.SetStatusIcon(true);
			throw new InvalidOperationException(EmbeddedResourceStore.Lookup(2213, 64874, 98, -1698537157));
		}
		return (host, credentials);
	}

	/// <summary>
	/// Without a probe answer every console check is skipped and only the final key check applies.
	/// With an answer, state value 2 throws at once. Stored credentials matched to the console
	/// replace the passed ones, and are re-pointed when the IP or name differ.
	/// </summary>
	private async Task<Ps5PairingCredentials> ResolvePairingAsync(string host, Ps5PairingCredentials creds, CancellationToken cancellationToken)
	{
		DiscoveredPsConsole console = await RemotePlayDiscovery.ProbeAsync(host, creds?.IsPs5 ?? true, 1100, cancellationToken);
		if (console != null)
		{
			if (console.State == 2)
			{
				throw new InvalidOperationException(EmbeddedResourceStore.Lookup(2108, 60104, 5, -2080006089) + console.HostName + EmbeddedResourceStore.Lookup(79, 2219, 2, -1620639653) + host + EmbeddedResourceStore.Lookup(2225, 65383, 149, -967009585));
			}
			Ps5PairingCredentials stored = panel.ResolveCredentials(host, console);
			if (stored != null && stored.HasValidKeys)
			{
				creds = stored;
				// The name must match exactly and case-sensitively, and only when the console
				// reports a name. The IP comparison ignores case and surrounding spaces on the
				// stored side.
				bool hostMatches = string.Equals(creds.HostIp?.Trim(), host, StringComparison.OrdinalIgnoreCase) && (string.IsNullOrWhiteSpace(console.HostName) || string.Equals(creds.HostName, console.HostName, StringComparison.Ordinal));
				if (!hostMatches)
				{
					creds = creds with
					{
						HostIp = host,
						HostName = (string.IsNullOrWhiteSpace(console.HostName) ? creds.HostName : console.HostName)
					};
					try
					{
						await session.ActivateCredentialsAsync(creds, cancellationToken);
					}
					catch
					{
					}
				}
			}
			else
			{
				// Only reached when no stored credentials with valid keys matched. Missing
				// credentials throw, and credentials whose MAC differs from the console's throw
				// when both MACs are known.
				if (creds == null)
				{
					panel.SetStatusIcon(true);
					throw new InvalidOperationException(EmbeddedResourceStore.Lookup(2108, 60104, 5, -2080006089) + console.HostName + EmbeddedResourceStore.Lookup(79, 2219, 2, -1620639653) + host + EmbeddedResourceStore.Lookup(2226, 65532, 158, -1423891343));
				}
				string consoleMac = Ps5PairingCredentials.NormalizeMacHex(console.HostId);
				string credentialsMac = creds.NormalizedMacHex;
				if (!string.IsNullOrEmpty(consoleMac) && !string.IsNullOrEmpty(credentialsMac) && !string.Equals(consoleMac, credentialsMac, StringComparison.OrdinalIgnoreCase))
				{
					panel.SetStatusIcon(true);
					throw new InvalidOperationException(EmbeddedResourceStore.Lookup(2227, 65690, 3, -910143671) + host + EmbeddedResourceStore.Lookup(2228, 65693, 10, -1977255411) + console.HostName + EmbeddedResourceStore.Lookup(2229, 65703, 67, -844027993) + console.HostName + EmbeddedResourceStore.Lookup(2230, 65770, 14, -1012528247) + creds.HostName + EmbeddedResourceStore.Lookup(2231, 65784, 31, -2056824093));
				}
			}
		}
		// Final guard for every path, including a null probe result. The credentials returned
		// always have valid keys.
		if (creds == null || !creds.HasValidKeys)
		{
			panel.SetStatusIcon(true);
			throw new InvalidOperationException(EmbeddedResourceStore.Lookup(2232, 65815, 35, -1863563479) + host + EmbeddedResourceStore.Lookup(2233, 65850, 101, -794064599));
		}
		return creds;
	}

	/// <summary>
	/// Subscribes the status, PIN and menu-combo handlers every time. The fatal-disconnect handler
	/// is added only when the flag is true.
	/// </summary>
	private RemotePlaySession AttachClient(RemotePlaySession client, bool allowSdkProbe)
	{
		client.OnStatusChanged += OnStatusChanged;
		client.OnPinRequested += OnPinRequested;
		client.OnL3R3MenuComboPressed += OnMenuComboPressed;
		if (allowSdkProbe)
		{
			client.OnFatalDisconnected += OnFatalDisconnected;
		}
		return client;
	}

	private void OnMenuComboPressed()
	{
		// BeginInvoke queues the menu action on the UI thread without waiting, so the session's
		// thread is not blocked.
		shell.UiDispatcher.BeginInvoke(shell.RunFullScreenMenuTranslate);
	}

	/// <summary>
	/// Logs the message with a prefix, shows it as a warning or info status, and refreshes the
	/// panel and TV overlay, all queued on the UI dispatcher.
	/// </summary>
	private void OnStatusChanged(string message, bool isError)
	{
		shell.UiDispatcher.BeginInvoke(new Action(delegate
		{
			shell.ShowMessage(EmbeddedResourceStore.Lookup(2200, 63941, 13, -164924287) + message);
			shell.ShowStatus(message, isError ? Ps5ModuleStatusTone.Warning : Ps5ModuleStatusTone.Info);
			panel.RefreshAll();
			shell.RefreshTvOverlay();
		}));
	}

	/// <summary>
	/// Turns the disconnect reason into a FatalDisconnectMessage on the event bus, published from
	/// the UI thread.
	/// </summary>
	private void OnFatalDisconnected(string reason)
	{
		shell.UiDispatcher.BeginInvoke(new Action(delegate
		{
			eventBus.Publish(new FatalDisconnectMessage(reason));
		}));
	}

	/// <summary>
	/// Asks for a PIN, turns off auto-probe and sets the status icon. With the fallback flag it
	/// also switches the sidebar to the connection radio, then focuses the PIN box if it exists.
	/// </summary>
	private void OnPinRequested(bool fallbackToLocalLogin)
	{
		shell.UiDispatcher.BeginInvoke(new Action(delegate
		{
			shell.ShowStatus(fallbackToLocalLogin ? EmbeddedResourceStore.Lookup(2202, 64063, 103, -1274158407) : EmbeddedResourceStore.Lookup(2201, 63954, 109, -1770166979), Ps5ModuleStatusTone.Warning);
			panel.SetAutoProbe(false);
			panel.SetStatusIcon(true);
			if (fallbackToLocalLogin && controls.SidebarConnectionRadio != null)
			{
				controls.SidebarConnectionRadio.IsChecked = true;
			}
			controls.Ps5ConsolePinBox?.Focus();
		}));
	}
}
