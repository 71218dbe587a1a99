/*
 * Finds, pairs, wakes and launches the app on saved TVs across three platform keys, and writes
 * every learned detail back through SavedTvStore. Records enter the store through
 * ResolveDeviceAsync, ProbeDeviceAsync, PairDeviceAsync or CreateDeviceRecord. ConnectTvAsync then
 * probes the TV's ports. If the TV is unreachable, it sends a wake packet and rescans for a
 * changed address before handing off to a per-platform launch method, which saves any newly issued
 * token, key or MAC. One pairing session is shared under _sessionLock: RestoreSessionAsync opens
 * it, RenewCertificateAsync pairs through it with a code and then reconnects, and
 * ReleaseSessionAsync disposes it.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using App;
using DictionaryCatalog;
using PronounGuides;
using PS5Translator.Core.LanServer;
using Support;

namespace ScreenTranslation
{
	public sealed class TvPairingService
	{
		/// <summary>
		/// Shared by description fetches, network scans and the launch calls; this class never
		/// disposes it.
		/// </summary>
		private readonly HttpClient _httpClient;

		private readonly SavedTvStore _vault;

		/// <summary>
		/// Takes the TV's IP and returns a cached PEM or null; LaunchLgAsync passes the result on
		/// to PairingClient.PairAsync.
		/// </summary>
		private readonly Func<string, string> _loadCachedWebOsSshPem;

		/// <summary>
		/// Every caller wraps the returned RSA in a using block, so each instance is disposed after
		/// one use.
		/// </summary>
		private readonly Func<RSA> _loadCachedAdbRsaKey;

		/// <summary>
		/// Its result is passed to TvConnector.LaunchAsync as a key directory.
		/// </summary>
		private readonly Func<string> _resolveSdbKeyDir;

		/// <summary>
		/// Guards _session and _sessionDeviceId together, so a reader never sees a session paired
		/// with another device's id.
		/// </summary>
		private readonly object _sessionLock = new object();

		/// <summary>
		/// Set by RestoreSessionAsync and cleared by ReleaseSessionAsync; null whenever no session
		/// is held.
		/// </summary>
		private PairingConnection _session;

		/// <summary>
		/// Id of the stored device that _session was opened for; it is empty when no session is
		/// held.
		/// </summary>
		private string _sessionDeviceId = string.Empty;

		public SavedTvStore Vault => _vault;

		/// <summary>
		/// Only httpClient and vault are required. Each omitted delegate is replaced by one that
		/// returns null, so later code can call the delegates without null checks and treats a null
		/// result as "nothing cached".
		/// </summary>
		public TvPairingService(HttpClient httpClient, SavedTvStore vault, Func<string, string> loadCachedWebOsSshPem = null, Func<RSA> loadCachedAdbRsaKey = null, Func<string> resolveSdbKeyDir = null)
		{
			if (httpClient == null)
			{
				throw new ArgumentNullException(HashHelper.LookupString(2172, 55287, 10, -492276723));
			}
			if (vault == null)
			{
				throw new ArgumentNullException(HashHelper.LookupString(3704, 95272, 5, -593559621));
			}
			_httpClient = httpClient;
			_vault = vault;
			_loadCachedWebOsSshPem = loadCachedWebOsSshPem ?? ((Func<string, string>)((string _) => null));
			_loadCachedAdbRsaKey = loadCachedAdbRsaKey ?? ((Func<RSA>)(() => null));
			_resolveSdbKeyDir = resolveSdbKeyDir ?? ((Func<string>)(() => null));
		}

		/// <summary>
		/// Turns a connected-TV report into a stored record and returns null when tv is null, its
		/// Ip is blank, or its platform normalizes to an empty key. A device description is fetched
		/// only for the first platform key. The MAC comes from the report first, then from that
		/// description, then from an address lookup by IP.
		/// </summary>
		public async Task<TvDevice> ResolveDeviceAsync(ConnectedTvDeviceInfo tv, CancellationToken ct = default(CancellationToken))
		{
			if (tv is null || string.IsNullOrWhiteSpace(tv.Ip))
			{
				return null;
			}
			string platform = TvDevice.NormalizeKey(tv.CanonicalTvPlatform);
			if (platform.Length == 0)
			{
				return null;
			}
			string mac = MagicPacket.NormalizeMac(tv.MacAddress);
			string friendlyName = null;
			string hardwareUid = string.Empty;
			if (platform == HashHelper.LookupString(3629, 94119, 5, -2110347799))
			{
				DeviceIdentity description = await DeviceDiscovery.FetchDescriptionAsync(_httpClient, tv.Ip, ct).ConfigureAwait(false);
				if (description != null)
				{
					friendlyName = description.FriendlyName;
					hardwareUid = description.HardwareUid;
					// The description's MAC only fills a blank, so a MAC already in the report
					// always wins.
					if (string.IsNullOrWhiteSpace(mac) && !string.IsNullOrWhiteSpace(description.MacAddress))
					{
						mac = description.MacAddress;
					}
				}
			}
			if (string.IsNullOrWhiteSpace(mac))
			{
				mac = await DeviceDiscovery.LookupMacAddressAsync(tv.Ip, ct).ConfigureAwait(false);
			}
			// mac may still be empty here if every source failed.
			TvDevice device = _vault.RegisterConnected(tv, mac, friendlyName);
			// The hardware UID is written only when the stored record has none, so an existing UID
			// is never replaced; passing false keeps the current default device unchanged.
			if (device != null && !string.IsNullOrWhiteSpace(hardwareUid) && string.IsNullOrWhiteSpace(device.HardwareUid))
			{
				device = _vault.Upsert(device.WithOverrides(null, null, null, null, hardwareUid, null, null, null, null, null, null, null, null), false);
			}
			return device;
		}

		/// <summary>
		/// Treats the trimmed input as a host. It returns null if no identity resolves there, and
		/// otherwise stores a new record flagged manual and makes it the default.
		/// </summary>
		public async Task<TvDevice> ProbeDeviceAsync(string input, CancellationToken ct = default(CancellationToken))
		{
			string ip = (input ?? string.Empty).Trim();
			// When the input is blank, the default TV is returned without probing.
			if (ip.Length == 0)
			{
				return _vault.GetDefault();
			}
			DeviceIdentity identity = await DeviceDiscovery.ResolveDeviceAsync(_httpClient, ip, ct).ConfigureAwait(false);
			if (identity == null)
			{
				return null;
			}
			// The id is a looked-up prefix plus a formatted GUID, cut to its first 15 characters;
			// PairDeviceAsync and CreateDeviceRecord build ids the same way.
			TvDevice device = new TvDevice((HashHelper.LookupString(3641, 94212, 3, -511365133) + Guid.NewGuid().ToString(HashHelper.LookupString(431, 8696, 1, -1348806665))).Substring(0, 15), identity.FriendlyName, identity.Platform, identity.Ip, identity.MacAddress, identity.HardwareUid, 1, string.Empty, string.Empty, string.Empty, string.Empty, true, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), 0L);
			return _vault.Upsert(device, true);
		}

		/// <summary>
		/// Collects what each platform can report, then always stores a fresh record and makes it
		/// the default. Any exception during collection is caught, so a failed pairing still yields
		/// a record holding whatever was gathered before the failure. An unrecognized platform
		/// makes no network calls and gets empty MAC, UID and credentials.
		/// </summary>
		public async Task<TvDevice> PairDeviceAsync(string platformInput, string ipInput, Action<string> log = null, CancellationToken ct = default(CancellationToken))
		{
			string platform = TvDevice.NormalizeKey(platformInput);
			string ip = (ipInput ?? string.Empty).Trim();
			// This starting name is replaced only when a device reports its own name.
			string displayName = TvDevice.ClassifyPlatform(platform);
			string mac = string.Empty;
			string hardwareUid = string.Empty;
			string samsungToken = string.Empty;
			string lgClientKey = string.Empty;
			try
			{
				if (platform == HashHelper.LookupString(3629, 94119, 5, -2110347799))
				{
					DeviceIdentity description = await DeviceDiscovery.FetchDescriptionAsync(_httpClient, ip, ct).ConfigureAwait(false);
					if (description != null)
					{
						displayName = description.FriendlyName;
						mac = description.MacAddress;
						hardwareUid = description.HardwareUid;
					}
					// Waits up to 3000 ms for a token; an empty or blank result leaves
					// samsungToken empty.
					string token = await TvConnector.ConnectWebSocketAsync(ip, 3000, ct).ConfigureAwait(false);
					if (!string.IsNullOrWhiteSpace(token))
					{
						samsungToken = token;
						log?.Invoke(HashHelper.LookupString(3732, 96457, 79, -1061791041));
					}
				}
				else if (platform == HashHelper.LookupString(3631, 94131, 5, -1152777095))
				{
					// Waits up to 3000 ms for a client key; the MAC lookup below runs whether or
					// not a key arrived.
					string clientKey = await PairingClient.ConnectAndReceiveAsync(ip, 3000, ct).ConfigureAwait(false);
					if (!string.IsNullOrWhiteSpace(clientKey))
					{
						lgClientKey = clientKey;
						log?.Invoke(HashHelper.LookupString(3733, 96536, 70, -2043733031));
					}
					mac = (await DeviceDiscovery.LookupMacAddressAsync(ip, ct).ConfigureAwait(false)) ?? string.Empty;
				}
				else if (platform == HashHelper.LookupString(3626, 94094, 7, -1443291769))
				{
					// When no RSA key is cached, the device query is skipped and only the IP-based
					// MAC lookup below runs.
					using (RSA adbKey = _loadCachedAdbRsaKey())
					{
						if (adbKey != null)
						{
							(string name, string rawMac) = await ConsoleLink.QueryDeviceInfoAsync(ip, 5555, adbKey, ct).ConfigureAwait(false);
							if (!string.IsNullOrWhiteSpace(name))
							{
								displayName = name;
							}
							if (!string.IsNullOrWhiteSpace(rawMac))
							{
								// NormalizeMac can return null, so the value is coalesced to keep
								// mac non-null.
								mac = MagicPacket.NormalizeMac(rawMac) ?? string.Empty;
							}
						}
						// The lookup runs both when the key was missing and when the query
						// returned no MAC.
						if (string.IsNullOrEmpty(mac))
						{
							mac = (await DeviceDiscovery.LookupMacAddressAsync(ip, ct).ConfigureAwait(false)) ?? string.Empty;
						}
					}
				}
			}
			catch
			{
			}
			string id = (HashHelper.LookupString(3641, 94212, 3, -511365133) + Guid.NewGuid().ToString(HashHelper.LookupString(431, 8696, 1, -1348806665))).Substring(0, 15);
			long createdAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
			// For the second platform key only, the dev-mode renewal time starts at now, so
			// LaunchLgAsync's 24-hour check does not renew right after pairing; all other keys
			// store 0.
			long lgDevModeRenewedAt = (platform == HashHelper.LookupString(3631, 94131, 5, -1152777095)) ? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() : 0L;
			TvDevice device = new TvDevice(id, displayName, platform, ip, mac, hardwareUid, 1, samsungToken, lgClientKey, string.Empty, string.Empty, true, createdAt, lgDevModeRenewedAt);
			return _vault.Upsert(device, true);
		}

		public Task<IReadOnlyList<DeviceIdentity>> ScanDevicesAsync(CancellationToken ct = default(CancellationToken))
		{
			// Scans for 1500 ms; FindDeviceIpAsync uses a shorter 1300 ms window for its own
			// rescans.
			return DeviceDiscovery.ScanNetworkAsync(_httpClient, TimeSpan.FromMilliseconds(1500.0), ct);
		}

		/// <summary>
		/// Stores an already discovered identity as a new record without contacting the TV, so it
		/// has no tokens or certificates and a dev-mode time of 0.
		/// </summary>
		public TvDevice CreateDeviceRecord(DeviceIdentity d, bool makeActive = true, bool isManual = false)
		{
			return _vault.Upsert(new TvDevice((HashHelper.LookupString(3641, 94212, 3, -511365133) + Guid.NewGuid().ToString(HashHelper.LookupString(431, 8696, 1, -1348806665))).Substring(0, 15), d.FriendlyName, d.Platform, d.Ip, d.MacAddress, d.HardwareUid, 1, string.Empty, string.Empty, string.Empty, string.Empty, isManual, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), 0L), makeActive);
		}

		/// <summary>
		/// Resolves the target, ensures it answers on one of its platform ports, builds the launch
		/// URL from this machine's LAN address and dispatches to the per-platform launcher. A
		/// non-blank deviceIdOrIp is looked up only with FindById; only a blank value falls back to
		/// the default device.
		/// </summary>
		public async Task<PairingResult> ConnectTvAsync(string deviceIdOrIp, int port, bool forcePair = false, bool remember = true, Action<string> progress = null, CancellationToken ct = default(CancellationToken))
		{
			TvDevice device = !string.IsNullOrWhiteSpace(deviceIdOrIp) ? _vault.FindById(deviceIdOrIp) : _vault.GetDefault();
			if (device == null)
			{
				return new PairingResult(false, false, false, forcePair, string.Empty, HashHelper.LookupString(3724, 96131, 89, -1557678825), null);
			}
			string ip = device.LastIp;
			progress?.Invoke($"{HashHelper.LookupString(3725, 96220, 17, -1003603251)}{device.DisplayName}{HashHelper.LookupString(407, 8259, 2, -1491579713)}{ip}{HashHelper.LookupString(1101, 34896, 4, -1312781865)}");
			// The first probe uses a short 480 ms timeout so a TV that is already on answers
			// quickly.
			bool reachable = await ProbePortsAsync(device.Platform, ip, 480, ct).ConfigureAwait(false);
			if (!reachable)
			{
				bool wakeSent = false;
				if (!string.IsNullOrWhiteSpace(device.MacAddress))
				{
					progress?.Invoke(HashHelper.LookupString(3726, 96237, 20, -1795230547) + device.DisplayName + HashHelper.LookupString(3727, 96257, 26, -1760706507));
					wakeSent = await MagicPacket.SendAsync(device.MacAddress, ip, ct).ConfigureAwait(false);
				}
				// A rescan runs even when no wake packet was sent; if it finds a new IP, that IP
				// is saved without changing the default device.
				string foundIp = await FindDeviceIpAsync(device, ct).ConfigureAwait(false);
				if (!string.IsNullOrWhiteSpace(foundIp) && !string.Equals(foundIp, ip, StringComparison.OrdinalIgnoreCase))
				{
					ip = foundIp;
					device = _vault.Upsert(device.WithOverrides(null, null, ip, null, null, null, null, null, null, null, null, null, null), false);
					reachable = await ProbePortsAsync(device.Platform, ip, 650, ct).ConfigureAwait(false);
				}
				// Extra polling happens only after a wake packet went out: up to 6 rounds, each a
				// 900 ms delay plus a 550 ms probe, about 8.7 s at most.
				if (!reachable && wakeSent)
				{
					for (int attempt = 0; attempt < 6 && !reachable; attempt++)
					{
						await Task.Delay(900, ct).ConfigureAwait(false);
						reachable = await ProbePortsAsync(device.Platform, ip, 550, ct).ConfigureAwait(false);
					}
				}
				if (!reachable)
				{
					// A failure result still carries the device, whose IP may have been updated
					// above.
					return new PairingResult(false, false, false, forcePair, string.Empty, $"{HashHelper.LookupString(3728, 96283, 37, -1819122033)}{device.DisplayName}{HashHelper.LookupString(407, 8259, 2, -1491579713)}{ip}{HashHelper.LookupString(3729, 96320, 71, -1027434925)}", device);
				}
			}
			// Chooses the local address relative to the TV's IP, so the URL points at an interface
			// the TV can reach.
			string lanIp = ClientHub.PickPreferredLanIp(ClientHub.DiscoverLanAddresses(), ip);
			// Any port outside 1..65535 falls back to the default; for example, 0 or 70000 both
			// become SeedBundleBuilder.DefaultPort.
			int effectivePort = (port > 0 && port <= 65535) ? port : SeedBundleBuilder.DefaultPort;
			string launchUrl = $"{HashHelper.LookupString(471, 10091, 7, -1457903311)}{lanIp}{HashHelper.LookupString(453, 9429, 1, -1342252717)}{effectivePort}";
			// The seed URLs are used only by the Android launcher.
			IReadOnlyList<string> seedUrls = SeedBundleBuilder.DiscoverSeedUrls(effectivePort, new SingleItemList<string>(launchUrl));
			progress?.Invoke(forcePair ? (HashHelper.LookupString(3731, 96421, 36, -732477461) + device.DisplayName + HashHelper.LookupString(510, 11654, 3, -1875132993)) : (HashHelper.LookupString(3730, 96391, 30, -756485559) + device.DisplayName + HashHelper.LookupString(510, 11654, 3, -1875132993)));
			string platform = device.Platform;
			// forcePair becomes allowPrompt for the first two launchers, and the Android launcher
			// receives remember in its isRetry parameter.
			if (platform == HashHelper.LookupString(3629, 94119, 5, -2110347799))
			{
				return await LaunchSamsungAsync(device, ip, launchUrl, forcePair, remember, ct).ConfigureAwait(false);
			}
			if (platform == HashHelper.LookupString(3631, 94131, 5, -1152777095))
			{
				return await LaunchLgAsync(device, ip, launchUrl, forcePair, remember, ct).ConfigureAwait(false);
			}
			if (platform == HashHelper.LookupString(3626, 94094, 7, -1443291769))
			{
				return await LaunchAndroidAsync(device, ip, launchUrl, seedUrls, remember, ct).ConfigureAwait(false);
			}
			return new PairingResult(false, false, false, forcePair, string.Empty, HashHelper.LookupString(3722, 96077, 17, -946432779) + device.Platform + HashHelper.LookupString(3723, 96094, 37, -1348146947), device);
		}

		/// <summary>
		/// Replaces any held session with a new one for the device. An unknown id falls back to the
		/// default device, unlike in ConnectTvAsync. The old session is released before connecting,
		/// so at most one session is held. A connection failure is returned as false with the IP
		/// and the exception message, and no session is kept.
		/// </summary>
		public async Task<(bool, string)> RestoreSessionAsync(string deviceId, CancellationToken ct = default(CancellationToken))
		{
			TvDevice device = _vault.FindById(deviceId) ?? _vault.GetDefault();
			if (device == null)
			{
				return (false, HashHelper.LookupString(3705, 95277, 56, -1527340957));
			}
			await ReleaseSessionAsync().ConfigureAwait(false);
			try
			{
				PairingConnection session = await TunnelClient.ConnectAsync(device.LastIp, HashHelper.LookupString(385, 8050, 9, -1671991805), ct).ConfigureAwait(false);
				// The connection is opened outside the lock and only published once it is fully
				// established.
				lock (_sessionLock)
				{
					_session = session;
					_sessionDeviceId = device.Id;
				}
				return (true, HashHelper.LookupString(3706, 95333, 44, -587365111) + device.DisplayName + HashHelper.LookupString(3707, 95377, 57, -429042959));
			}
			catch (Exception ex)
			{
				return (false, HashHelper.LookupString(3708, 95434, 61, -237137049) + device.LastIp + HashHelper.LookupString(3709, 95495, 8, -395828617) + ex.Message);
			}
		}

		/// <summary>
		/// Needs a session from RestoreSessionAsync. If pairing with the code fails, the session is
		/// kept so another code can be tried. On success the session is released, the returned
		/// certificate and key are stored with the device made default, and ConnectTvAsync runs
		/// without forcing a prompt or remembering.
		/// </summary>
		public async Task<PairingResult> RenewCertificateAsync(string pairingCode, int port, CancellationToken ct = default(CancellationToken))
		{
			PairingConnection session;
			string sessionDeviceId;
			// Takes a snapshot under the lock, so a concurrent release cannot clear the fields
			// mid-call; the local copy stays usable.
			lock (_sessionLock)
			{
				session = _session;
				sessionDeviceId = _sessionDeviceId;
			}
			if (session == null)
			{
				return new PairingResult(false, true, false, false, HashHelper.LookupString(3710, 95503, 17, -1879622459), HashHelper.LookupString(3711, 95520, 66, -2103140399), null);
			}
			(bool succeeded, CertificatePair certificates, string message) = await session.PairAsync(pairingCode, ct).ConfigureAwait(false);
			if (!succeeded || certificates == null)
			{
				return new PairingResult(false, true, false, false, HashHelper.LookupString(3710, 95503, 17, -1879622459), message, _vault.FindById(sessionDeviceId));
			}
			await ReleaseSessionAsync().ConfigureAwait(false);
			TvDevice device = _vault.FindById(sessionDeviceId);
			if (device != null)
			{
				device = _vault.Upsert(device.WithOverrides(null, null, null, null, null, null, null, null, certificates.CertPem, certificates.KeyPem, null, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), null), true);
			}
			// If the device record vanished in the meantime, the session's id is still passed, and
			// ConnectTvAsync then reports that it cannot find it.
			return await ConnectTvAsync(device?.Id ?? sessionDeviceId, port, false, false, null, ct).ConfigureAwait(false);
		}

		/// <summary>
		/// Detaches the session under the lock and disposes it outside, since the lock cannot be
		/// held across an await; it does nothing when no session is held.
		/// </summary>
		public async Task ReleaseSessionAsync()
		{
			PairingConnection session;
			lock (_sessionLock)
			{
				session = _session;
				_session = null;
				_sessionDeviceId = string.Empty;
			}
			if (session != null)
			{
				await session.DisposeAsync().ConfigureAwait(false);
			}
		}

		/// <summary>
		/// Launches through TvConnector with the stored token. The token is saved only when a
		/// non-blank one is issued that differs by ordinal comparison, and saving it leaves the
		/// default device unchanged.
		/// </summary>
		private async Task<PairingResult> LaunchSamsungAsync(TvDevice device, string ip, string launchUrl, bool allowPrompt, bool remember, CancellationToken ct)
		{
			AuthResult auth = await TvConnector.LaunchAsync(_httpClient, ip, device.SamsungToken, _resolveSdbKeyDir(), launchUrl, device.HdmiPort, allowPrompt, remember, ct).ConfigureAwait(false);
			TvDevice updated = device;
			if (!string.IsNullOrWhiteSpace(auth.IssuedToken) && !string.Equals(auth.IssuedToken, device.SamsungToken, StringComparison.Ordinal))
			{
				updated = _vault.Upsert(device.WithOverrides(null, null, null, null, null, null, auth.IssuedToken, null, null, null, null, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), null), false);
			}
			return new PairingResult(auth.Succeeded, false, auth.WaitingUserAllow, auth.BrowserFallbackUsed, auth.ChannelUsed, auth.Message, updated);
		}

		/// <summary>
		/// Renews dev mode once at least 86,400,000 ms (24 h) have passed since the last renewal; a
		/// stored 0 therefore always triggers renewal. The record is written only if something
		/// changed: a new client key, a MAC filling a blank one, or a confirmed renewal.
		/// </summary>
		private async Task<PairingResult> LaunchLgAsync(TvDevice device, string ip, string launchUrl, bool allowPrompt, bool remember, CancellationToken ct)
		{
			long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
			bool renewDevMode = now - device.LastLgDevModeRenewUnixMs >= 86400000L;
			string sshPem = _loadCachedWebOsSshPem(ip);
			PronounGuides.PairingResult result = await PairingClient.PairAsync(_httpClient, ip, device.LgClientKey, sshPem, launchUrl, device.HdmiPort, allowPrompt, renewDevMode, remember, ct).ConfigureAwait(false);
			TvDevice updated = device;
			bool changed = false;
			string newClientKey = (!string.IsNullOrWhiteSpace(result.IssuedClientKey) && !string.Equals(result.IssuedClientKey, device.LgClientKey, StringComparison.Ordinal)) ? result.IssuedClientKey : null;
			string newMac = (!string.IsNullOrWhiteSpace(result.DiscoveredMac) && string.IsNullOrWhiteSpace(device.MacAddress)) ? MagicPacket.NormalizeMac(result.DiscoveredMac) : null;
			// The renewal time advances only when the result reports a renewal, so a failed
			// renewal is retried on the next launch.
			long? devModeRenewedAt = result.RenewedDevMode ? now : (long?)null;
			if (newClientKey != null || newMac != null || devModeRenewedAt.HasValue)
			{
				changed = true;
			}
			if (changed)
			{
				// The same now value is passed for both timestamp slots whenever a change is
				// stored.
				updated = _vault.Upsert(device.WithOverrides(null, null, null, newMac, null, null, null, newClientKey, null, null, null, now, devModeRenewedAt), false);
			}
			return new PairingResult(result.Succeeded, false, result.WaitingUserAllow, result.BrowserFallbackUsed, result.ChannelUsed, result.Message, updated);
		}

		/// <summary>
		/// Tries three routes in order. First, a ping with the cached RSA key when port 5555
		/// answers within 650 ms; exceptions there are caught so the next route runs. Second, a
		/// tunnel using the stored certificate. Third, if port 6467 answers, a result that marks
		/// pairing as needed.
		/// </summary>
		private async Task<PairingResult> LaunchAndroidAsync(TvDevice device, string ip, string launchUrl, IReadOnlyList<string> seedUrls, bool isRetry, CancellationToken ct)
		{
			try
			{
				using (RSA adbKey = _loadCachedAdbRsaKey())
				{
					bool adbAvailable = adbKey != null;
					if (adbAvailable)
					{
						adbAvailable = await DeviceDiscovery.ProbeTcpPortAsync(ip, 5555, 650, ct).ConfigureAwait(false);
					}
					if (adbAvailable)
					{
						(bool, string) ping = await ConsoleLink.TryPingAsync(ip, 5555, adbKey, launchUrl, seedUrls, device.HdmiPort, true, false, ct).ConfigureAwait(false);
						if (ping.Item1)
						{
							return new PairingResult(true, false, false, false, HashHelper.LookupString(3712, 95586, 11, -1028086159), $"{HashHelper.LookupString(3713, 95597, 54, -62258361)}{device.HdmiPort}{HashHelper.LookupString(1471, 41640, 7, -256339633)}{device.DisplayName}{HashHelper.LookupString(329, 7222, 1, -1745418583)}", device);
						}
					}
				}
			}
			catch
			{
			}
			if (device.HasAndroidRemoteCert)
			{
				string query = TunnelClient.BuildQueryString(launchUrl, seedUrls, device.HdmiPort, true);
				(bool connected, bool needsPairing, string message) = await TunnelClient.TryConnectAsync(ip, device.AndroidCertPem, device.AndroidKeyPem, query, ct).ConfigureAwait(false);
				if (connected)
				{
					return new PairingResult(true, false, false, false, HashHelper.LookupString(3710, 95503, 17, -1879622459), $"{HashHelper.LookupString(3714, 95651, 48, -1651007353)}{device.HdmiPort}{HashHelper.LookupString(3715, 95699, 30, -1670376797)}{device.DisplayName}{HashHelper.LookupString(329, 7222, 1, -1745418583)}", device);
				}
				// A tunnel failure that does not ask for pairing ends here with the tunnel's own
				// message rather than suggesting pairing.
				if (!needsPairing)
				{
					return new PairingResult(false, false, false, false, HashHelper.LookupString(3710, 95503, 17, -1879622459), message, device);
				}
			}
			// Reached when no certificate is stored or the tunnel asked for pairing; the message
			// differs when isRetry is set.
			if (await DeviceDiscovery.ProbeTcpPortAsync(ip, 6467, 800, ct).ConfigureAwait(false))
			{
				string pairingMessage = isRetry ? (HashHelper.LookupString(3718, 95806, 17, -1942232413) + device.DisplayName + HashHelper.LookupString(3719, 95823, 133, -1256774541)) : (HashHelper.LookupString(3716, 95729, 57, -1212526503) + device.DisplayName + HashHelper.LookupString(3717, 95786, 20, -1683209069));
				// The second constructor flag is set here, as it is in RenewCertificateAsync's
				// failure results.
				return new PairingResult(false, true, false, false, HashHelper.LookupString(3710, 95503, 17, -1879622459), pairingMessage, device);
			}
			return new PairingResult(false, false, false, false, HashHelper.LookupString(3712, 95586, 11, -1028086159), $"{HashHelper.LookupString(3720, 95956, 34, -1463040045)}{device.DisplayName}{HashHelper.LookupString(407, 8259, 2, -1491579713)}{ip}{HashHelper.LookupString(3721, 95990, 87, -137647777)}", device);
		}

		/// <summary>
		/// Rescans the network to find where a known TV now lives. It returns null without scanning
		/// when the record has neither MAC nor hardware UID. Candidates are checked in scan order,
		/// and the first one matching either identifier case-insensitively wins; within a candidate
		/// the UID is checked before the MAC.
		/// </summary>
		private async Task<string> FindDeviceIpAsync(TvDevice device, CancellationToken ct)
		{
			if (string.IsNullOrWhiteSpace(device.MacAddress) && string.IsNullOrWhiteSpace(device.HardwareUid))
			{
				return null;
			}
			IReadOnlyList<DeviceIdentity> found = await DeviceDiscovery.ScanNetworkAsync(_httpClient, TimeSpan.FromMilliseconds(1300.0), ct).ConfigureAwait(false);
			for (int i = 0; i < found.Count; i++)
			{
				DeviceIdentity candidate = found[i];
				if (!string.IsNullOrWhiteSpace(device.HardwareUid) && string.Equals(candidate.HardwareUid, device.HardwareUid, StringComparison.OrdinalIgnoreCase))
				{
					return candidate.Ip;
				}
				if (!string.IsNullOrWhiteSpace(device.MacAddress) && string.Equals(candidate.MacAddress, device.MacAddress, StringComparison.OrdinalIgnoreCase))
				{
					return candidate.Ip;
				}
			}
			return null;
		}

		/// <summary>
		/// Picks three ports from the normalized platform key; an unknown key takes one port from
		/// each known list. All probes run in parallel and every probe is awaited, so the call
		/// lasts about timeoutMs rather than three times it. The result is true if any port
		/// answered.
		/// </summary>
		private static async Task<bool> ProbePortsAsync(string platform, string host, int timeoutMs, CancellationToken ct)
		{
			string key = TvDevice.NormalizeKey(platform);
			int[] ports;
			if (key == HashHelper.LookupString(3626, 94094, 7, -1443291769))
			{
				ports = new int[] { 5555, 6466, 6467 };
			}
			else if (key == HashHelper.LookupString(3629, 94119, 5, -2110347799))
			{
				ports = new int[] { 8002, 8001, 26101 };
			}
			else if (key == HashHelper.LookupString(3631, 94131, 5, -1152777095))
			{
				ports = new int[] { 3001, 3000, 9922 };
			}
			else
			{
				ports = new int[] { 8002, 3001, 6466 };
			}
			Task<bool>[] probes = new Task<bool>[ports.Length];
			for (int i = 0; i < ports.Length; i++)
			{
				probes[i] = DeviceDiscovery.ProbeTcpPortAsync(host, ports[i], timeoutMs, ct);
			}
			bool[] results = await Task.WhenAll(probes).ConfigureAwait(false);
			for (int i = 0; i < results.Length; i++)
			{
				if (results[i])
				{
					return true;
				}
			}
			return false;
		}
	}
}
