/*
 * Keeps an in-memory picture of paired console credentials and of consoles found on the network,
 * and answers which credentials and which console belong to a typed or probed address. Vault data
 * comes from a PairingVaultService that is created on first use. Each load replaces the vault list
 * with only the entries that have valid keys, then picks the active credentials. Probing goes in a
 * set order: ShouldProbe decides whether a probe may run, then UpdateDiscoveredConsoles,
 * AddProbedConsole or ResetProbe record the result for the lookups to use. The fields are not
 * locked; only the typed address is volatile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DictionaryCatalog;
using PronounGuides;
using PS5Translator.Core.RemotePlay;

namespace App.Media;

public sealed class PairingManager
{
    /// <summary>
    /// Display name used when credentials have no host name, both in labels and when a stored entry
    /// is refreshed from a probe.
    /// </summary>
    private const string UnknownHostName = "Console";

    /// <summary>
    /// Minimum gap between unforced probes in ShouldProbe: after a probe at t=0 s, unforced calls
    /// fail until t=15 s.
    /// </summary>
    private static readonly TimeSpan ProbeInterval = TimeSpan.FromSeconds(15);

    private readonly ITranslationClient _client;

    /// <summary>
    /// Null until GetOrCreateStore first runs; after that every vault operation goes through this
    /// one store.
    /// </summary>
    private PairingVaultService? _vaultService;

    /// <summary>
    /// May hold credentials without valid keys, because SetActiveCredentials and ApplySnapshot do
    /// not check keys.
    /// </summary>
    private Ps5PairingCredentials? _activeCredentials;

    private DiscoveredPsConsole? _lastProbedConsole;

    private bool _hasProbedOnce;

    /// <summary>
    /// Replaced as a whole by each load or merge and never added to in place, so a reference taken
    /// earlier keeps a stable list.
    /// </summary>
    private List<Ps5PairingCredentials> _pairedVault = new List<Ps5PairingCredentials>();

    private IReadOnlyList<DiscoveredPsConsole> _discoveredConsoles = Array.Empty<DiscoveredPsConsole>();

    private string _lastProbedIp = string.Empty;

    /// <summary>
    /// MinValue lets the first unforced probe pass the interval check.
    /// </summary>
    private DateTimeOffset _lastProbeAt = DateTimeOffset.MinValue;

    /// <summary>
    /// volatile so a read on another thread sees the latest value written by SetTypedIp or
    /// ClearVaultAsync.
    /// </summary>
    private volatile string _typedIp = string.Empty;

    public PairingManager(ITranslationClient client)
    {
        ArgumentNullException.ThrowIfNull(client);
        _client = client;
    }

    public Ps5PairingCredentials? ActiveCredentials => _activeCredentials;

    public IReadOnlyList<Ps5PairingCredentials> PairedVault => _pairedVault;

    public IReadOnlyList<DiscoveredPsConsole> DiscoveredConsoles => _discoveredConsoles;

    public DiscoveredPsConsole? LastProbedConsole => _lastProbedConsole;

    public string LastProbedIp => _lastProbedIp;

    public bool HasProbedOnce => _hasProbedOnce;

    public PairingVaultService GetOrCreateStore()
    {
        // Creates the store with the shared client on the first call and returns that same
        // instance afterwards.
        return _vaultService ??= new PairingVaultService(_client);
    }

    public void SetTypedIp(string? typedIp)
    {
        // Stored trimmed, and null becomes empty, so later comparisons never get null from this
        // field.
        _typedIp = typedIp?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Checks the typed value first, then each vault entry, then the active credentials. Blank
    /// input returns false without checking any of them.
    /// </summary>
    public bool HasPairedAccount(string? accountId)
    {
        if (string.IsNullOrWhiteSpace(accountId))
        {
            return false;
        }

        if (PairingVaultService.Base64Equals(_typedIp, accountId))
        {
            return true;
        }

        // Local copy, so replacing _pairedVault during the loop does not change the list being
        // scanned.
        List<Ps5PairingCredentials> vault = _pairedVault;
        for (int i = 0; i < vault.Count; i++)
        {
            if (PairingVaultService.Base64Equals(vault[i].PsnAccountIdBase64, accountId))
            {
                return true;
            }
        }

        Ps5PairingCredentials? active = _activeCredentials;
        if (active != null)
        {
            return PairingVaultService.Base64Equals(active.PsnAccountIdBase64, accountId);
        }

        return false;
    }

    /// <summary>
    /// True if any vault entry or the active credentials have valid keys; ShouldProbe uses this as
    /// one of its gates.
    /// </summary>
    public bool HasAnyValidKeys()
    {
        for (int i = 0; i < _pairedVault.Count; i++)
        {
            Ps5PairingCredentials credentials = _pairedVault[i];
            if (credentials != null && credentials.HasValidKeys)
            {
                return true;
            }
        }

        Ps5PairingCredentials? active = _activeCredentials;
        if (active != null)
        {
            return active.HasValidKeys;
        }

        return false;
    }

    /// <summary>
    /// Non-blank typed text wins. Otherwise the result is the active credentials' trimmed host IP,
    /// or empty when there is none.
    /// </summary>
    public string ResolveHostIp(string? typedIp)
    {
        string trimmed = typedIp?.Trim() ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(trimmed))
        {
            return trimmed;
        }

        return _activeCredentials?.HostIp?.Trim() ?? string.Empty;
    }

    public DiscoveredPsConsole? FindDiscoveredConsole(string? ip)
    {
        string target = ip?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(target))
        {
            return null;
        }

        // Fast path: reuse the last probed console when its recorded address equals the target,
        // ignoring case. Otherwise scan the discovered consoles by trimmed HostAddr.
        if (_lastProbedConsole != null && string.Equals(_lastProbedIp, target, StringComparison.OrdinalIgnoreCase))
        {
            return _lastProbedConsole;
        }

        for (int i = 0; i < _discoveredConsoles.Count; i++)
        {
            DiscoveredPsConsole console = _discoveredConsoles[i];
            if (string.Equals(console.HostAddr?.Trim(), target, StringComparison.OrdinalIgnoreCase))
            {
                return console;
            }
        }

        return null;
    }

    /// <summary>
    /// Order: active credentials with valid keys, returned when there is neither a target nor a
    /// console, or when they match the target or host id. Otherwise the vault resolver decides, and
    /// an empty vault gives null.
    /// </summary>
    public Ps5PairingCredentials? FindCredentials(string? ip, string? typedIp, DiscoveredPsConsole? probed = null)
    {
        // Only a null ip falls back to the typed address. An empty ip is used as is and gives an
        // empty target.
        string target = (ip ?? ResolveHostIp(typedIp)).Trim();
        DiscoveredPsConsole? console = probed ?? FindDiscoveredConsole(target);
        Ps5PairingCredentials? active = _activeCredentials;
        if (active != null && active.HasValidKeys)
        {
            if (string.IsNullOrWhiteSpace(target) && console == null)
            {
                return _activeCredentials;
            }

            if (active.MatchesTarget(target, console?.HostId))
            {
                return _activeCredentials;
            }
        }

        if (_pairedVault.Count > 0)
        {
            return PairingVaultService.ResolveCredentials(_pairedVault, target, console, _activeCredentials);
        }

        return null;
    }

    /// <summary>
    /// Finds credentials and, when the explicit ip or the probe shows a different stored IP or
    /// name, returns an updated copy through regularized. Whatever it finds always becomes active.
    /// </summary>
    public Ps5PairingCredentials? ResolveCredentials(string? ip, string? typedIp, DiscoveredPsConsole? probed, out Ps5PairingCredentials? regularized)
    {
        regularized = null;
        Ps5PairingCredentials? credentials = FindCredentials(ip, typedIp, probed);
        if (credentials == null)
        {
            return null;
        }

        // The typed address is left out here, so a typed value alone never rewrites the stored
        // HostIp.
        string target = (ip ?? probed?.HostAddr ?? string.Empty).Trim();
        bool ipChanged = !string.IsNullOrWhiteSpace(target) && !string.Equals(credentials.HostIp?.Trim(), target, StringComparison.OrdinalIgnoreCase);
        // Names are compared case-sensitively, unlike IPs, so a rename that only changes case
        // still counts as a change.
        bool nameChanged = !string.IsNullOrWhiteSpace(probed?.HostName) && !string.Equals(credentials.HostName?.Trim(), probed!.HostName.Trim(), StringComparison.Ordinal);
        if (ipChanged | nameChanged)
        {
            // Makes a copy that keeps the old IP when the target is blank. The name falls back to
            // the old name, then to UnknownHostName.
            credentials = credentials with
            {
                HostIp = string.IsNullOrWhiteSpace(target) ? credentials.HostIp ?? string.Empty : target,
                HostName = string.IsNullOrWhiteSpace(probed?.HostName) ? credentials.HostName ?? UnknownHostName : probed!.HostName.Trim()
            };
            // The merged list replaces the vault, so later lookups see the refreshed address and
            // name.
            _pairedVault = PairingVaultService.MergeCredentialLists(_pairedVault, new SingleItemList<Ps5PairingCredentials>(credentials));
            regularized = credentials;
        }

        _activeCredentials = credentials;
        return credentials;
    }

    public void SetActiveCredentials(Ps5PairingCredentials? credentials)
    {
        _activeCredentials = credentials;
    }

    /// <summary>
    /// Saves, then reloads the full snapshot so the in-memory vault matches the store. The passed
    /// credentials become active only if the snapshot names no active entry.
    /// </summary>
    public async Task ActivateCredentialsAsync(Ps5PairingCredentials credentials, CancellationToken cancellationToken = default)
    {
        PairingVaultService store = GetOrCreateStore();
        await store.SaveCredentialsAsync(credentials, cancellationToken);
        Ps5PairingVaultSnapshot snapshot = await store.LoadSnapshotAsync(cancellationToken);
        ApplySnapshot(snapshot, credentials);
    }

    public async Task<Ps5PairingVaultSnapshot> SaveVaultAsync(IEnumerable<Ps5PairingCredentials> credentialsSet, Ps5PairingCredentials? preferredActive = null, CancellationToken cancellationToken = default)
    {
        Ps5PairingVaultSnapshot snapshot = await GetOrCreateStore().MergeVaultAsync(credentialsSet, preferredActive, cancellationToken);
        // This argument is evaluated before ApplySnapshot replaces the vault, so the fallback is
        // the first entry of the previous vault.
        ApplySnapshot(snapshot, _pairedVault.FirstOrDefault());
        return snapshot;
    }

    public async Task<Ps5PairingVaultSnapshot> LoadVaultForAccountAsync(Ps5PairingCredentials credentials, string? fallbackIdentity, CancellationToken cancellationToken = default)
    {
        // Uses the fallback identity only when the credentials' IdentityKey is blank.
        string? identity = !string.IsNullOrWhiteSpace(credentials.IdentityKey) ? credentials.IdentityKey : fallbackIdentity;
        return await LoadVaultAsync(identity, cancellationToken);
    }

    public async Task<Ps5PairingVaultSnapshot> LoadVaultAsync(string? source, CancellationToken cancellationToken = default)
    {
        Ps5PairingVaultSnapshot snapshot = await GetOrCreateStore().LoadSnapshotForHostAsync(source, cancellationToken);
        _pairedVault = snapshot.Consoles.Where(c => c != null && c.HasValidKeys).ToList();
        // Taken as is, even when null, so loading for a host can clear the active credentials.
        _activeCredentials = snapshot.Active;
        return snapshot;
    }

    public async Task<Ps5PairingCredentials?> ResolveActiveCredentialsAsync(CancellationToken cancellationToken = default)
    {
        Ps5PairingVaultSnapshot snapshot = await GetOrCreateStore().LoadSnapshotAsync(cancellationToken);
        _pairedVault = snapshot.Consoles.Where(c => c != null && c.HasValidKeys).ToList();
        Ps5PairingCredentials? snapshotActive = snapshot.Active;
        // Prefers the snapshot's active entry if it has valid keys, otherwise the first filtered
        // vault entry.
        Ps5PairingCredentials? resolved = snapshotActive != null && snapshotActive.HasValidKeys ? snapshot.Active : _pairedVault.FirstOrDefault();
        // When nothing resolves, the current active credentials are kept but null is still
        // returned.
        if (resolved != null)
        {
            _activeCredentials = resolved;
        }

        return resolved;
    }

    public async Task ClearVaultAsync(CancellationToken cancellationToken = default)
    {
        // Because of ConfigureAwait(false), the resets below may run on another thread. The typed
        // address is cleared as well.
        await GetOrCreateStore().ClearVaultAsync(cancellationToken).ConfigureAwait(false);
        _pairedVault = new List<Ps5PairingCredentials>();
        _activeCredentials = null;
        _typedIp = string.Empty;
    }

    public async Task RefreshVaultAsync(CancellationToken cancellationToken = default)
    {
        // Does nothing once the vault has entries, so this only fills an empty vault.
        if (_pairedVault.Count > 0)
        {
            return;
        }

        Ps5PairingVaultSnapshot snapshot = await GetOrCreateStore().LoadSnapshotAsync(cancellationToken);
        _pairedVault = snapshot.Consoles.Where(c => c != null && c.HasValidKeys).ToList();
        Ps5PairingCredentials? snapshotActive = snapshot.Active;
        if (snapshotActive != null && snapshotActive.HasValidKeys)
        {
            _activeCredentials = snapshot.Active;
        }
    }

    private void ApplySnapshot(Ps5PairingVaultSnapshot snapshot, Ps5PairingCredentials? fallbackActive)
    {
        _pairedVault = snapshot.Consoles.Where(c => c != null && c.HasValidKeys).ToList();
        // Priority: the snapshot's active entry, then the caller's fallback, then the first
        // filtered vault entry.
        _activeCredentials = snapshot.Active ?? fallbackActive ?? _pairedVault.FirstOrDefault();
    }

    /// <summary>
    /// Returns vault entries with valid keys that match no discovered console by address or host
    /// id. Every vault entry is checked against every console.
    /// </summary>
    public List<Ps5PairingCredentials> GetCredentialsNotDiscovered()
    {
        List<Ps5PairingCredentials> result = new List<Ps5PairingCredentials>();
        for (int i = 0; i < _pairedVault.Count; i++)
        {
            Ps5PairingCredentials credentials = _pairedVault[i];
            if (credentials == null || !credentials.HasValidKeys)
            {
                continue;
            }

            bool discovered = false;
            for (int j = 0; j < _discoveredConsoles.Count; j++)
            {
                if (credentials.MatchesTarget(_discoveredConsoles[j].HostAddr, _discoveredConsoles[j].HostId))
                {
                    discovered = true;
                    break;
                }
            }

            if (!discovered)
            {
                result.Add(credentials);
            }
        }

        return result;
    }

    /// <summary>
    /// When it returns true it also stamps _lastProbeAt, so the call itself starts the next
    /// interval.
    /// </summary>
    public bool ShouldProbe(DateTimeOffset now, bool force, string? typedIp, int currentRecoveryPhase)
    {
        bool hasKeys = HasAnyValidKeys();
        bool inRecovery = currentRecoveryPhase is 3 or 4;
        // No typed address, no keys and no recovery phase (3 or 4) blocks probing even when
        // forced.
        if (string.IsNullOrWhiteSpace(typedIp) && !hasKeys && !inRecovery)
        {
            return false;
        }

        // With a typed address but no keys and no recovery, only a forced call gets past this
        // point.
        if (!force && !inRecovery && !hasKeys)
        {
            return false;
        }

        // Forcing skips the interval; a recovery phase alone does not.
        if (!force && now - _lastProbeAt < ProbeInterval)
        {
            return false;
        }

        _lastProbeAt = now;
        return true;
    }

    /// <summary>
    /// selectionChanged is true when the fingerprint of the console list differs or the chosen
    /// console differs. The method also records the choice as the last probe.
    /// </summary>
    public DiscoveredPsConsole? UpdateDiscoveredConsoles(string? typedIp, IReadOnlyList<DiscoveredPsConsole>? consoles, out bool selectionChanged)
    {
        string target = (typedIp ?? string.Empty).Trim();
        IReadOnlyList<DiscoveredPsConsole> current = consoles ?? Array.Empty<DiscoveredPsConsole>();
        // Fingerprint the old list before _discoveredConsoles is overwritten, so old and new are
        // compared.
        string previousFingerprint = BuildProjectionFingerprint(_discoveredConsoles);
        string currentFingerprint = BuildProjectionFingerprint(current);
        selectionChanged = !string.Equals(previousFingerprint, currentFingerprint, StringComparison.Ordinal);
        _discoveredConsoles = current;
        DiscoveredPsConsole? selected = SelectProbeTarget(target, current);
        if (HasConsoleChanged(_lastProbedConsole, selected))
        {
            selectionChanged = true;
        }

        _lastProbedConsole = selected;
        // With no console selected, the trimmed typed value becomes the recorded address.
        _lastProbedIp = selected?.HostAddr ?? target;
        _hasProbedOnce = true;
        return selected;
    }

    /// <summary>
    /// Priority: exact address match with the typed value, then a console matching credentials
    /// found for that value, then one matching the active credentials, then the first console.
    /// </summary>
    private DiscoveredPsConsole? SelectProbeTarget(string typedIp, IReadOnlyList<DiscoveredPsConsole> consoles)
    {
        if (consoles.Count == 0)
        {
            return null;
        }

        if (!string.IsNullOrWhiteSpace(typedIp))
        {
            for (int i = 0; i < consoles.Count; i++)
            {
                if (string.Equals(consoles[i].HostAddr, typedIp, StringComparison.OrdinalIgnoreCase))
                {
                    return consoles[i];
                }
            }

            // The typed value is passed as ip, so FindCredentials uses it directly. Its console
            // lookup reads the list the caller has just stored.
            Ps5PairingCredentials? credentials = FindCredentials(typedIp, typedIp, null);
            if (credentials != null)
            {
                for (int i = 0; i < consoles.Count; i++)
                {
                    if (credentials.MatchesTarget(consoles[i].HostAddr, consoles[i].HostId))
                    {
                        return consoles[i];
                    }
                }
            }
        }

        Ps5PairingCredentials? active = _activeCredentials;
        if (active != null && active.HasValidKeys)
        {
            for (int i = 0; i < consoles.Count; i++)
            {
                if (active.MatchesTarget(consoles[i].HostAddr, consoles[i].HostId))
                {
                    return consoles[i];
                }
            }
        }

        return consoles[0];
    }

    /// <summary>
    /// Compares address, name, state and running app, but not HostId, which the fingerprint does
    /// include.
    /// </summary>
    private static bool HasConsoleChanged(DiscoveredPsConsole? left, DiscoveredPsConsole? right)
    {
        if (left == null && right == null)
        {
            return false;
        }

        if (left == null || right == null)
        {
            return true;
        }

        if (!string.Equals(left.HostAddr, right.HostAddr, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (!string.Equals(left.HostName, right.HostName, StringComparison.Ordinal))
        {
            return true;
        }

        if (left.State != right.State)
        {
            return true;
        }

        if (!string.Equals(left.RunningAppTitleId, right.RunningAppTitleId, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return !string.Equals(left.RunningAppName, right.RunningAppName, StringComparison.Ordinal);
    }

    /// <summary>
    /// One line per console, joined in list order, so reordering the same consoles counts as a
    /// change. An empty list gives an empty string.
    /// </summary>
    private static string BuildProjectionFingerprint(IReadOnlyList<DiscoveredPsConsole> consoles)
    {
        if (consoles.Count == 0)
        {
            return string.Empty;
        }

        string[] parts = new string[consoles.Count];
        for (int i = 0; i < consoles.Count; i++)
        {
            DiscoveredPsConsole console = consoles[i];
            parts[i] = $"{console.HostAddr}|{console.HostId}|{console.State}|{console.HostName}|{console.RunningAppTitleId}|{console.RunningAppName}";
        }

        return string.Join("\n", parts);
    }

    public void ResetProbe(IReadOnlyList<DiscoveredPsConsole> consoles)
    {
        _lastProbedConsole = null;
        _lastProbedIp = string.Empty;
        // An empty list clears the last probe but leaves the previous discovered consoles in
        // place.
        if (consoles.Count > 0)
        {
            _discoveredConsoles = consoles;
            _lastProbedConsole = consoles[0];
            _lastProbedIp = consoles[0].HostAddr;
        }

        _hasProbedOnce = true;
    }

    /// <summary>
    /// A null probe still records the attempt and returns false. A non-null probe goes first, and
    /// older entries with the same address are dropped, ignoring case.
    /// </summary>
    public bool AddProbedConsole(string probedIp, DiscoveredPsConsole? probed)
    {
        _lastProbedConsole = probed;
        _lastProbedIp = probedIp;
        _hasProbedOnce = true;
        if (probed == null)
        {
            return false;
        }

        List<DiscoveredPsConsole> updated = new List<DiscoveredPsConsole>(_discoveredConsoles.Count + 1) { probed };
        for (int i = 0; i < _discoveredConsoles.Count; i++)
        {
            if (!string.Equals(_discoveredConsoles[i].HostAddr, probed.HostAddr, StringComparison.OrdinalIgnoreCase))
            {
                updated.Add(_discoveredConsoles[i]);
            }
        }

        _discoveredConsoles = updated;
        return true;
    }

    public void SetDiscoveredConsoles(IReadOnlyList<DiscoveredPsConsole> consoles)
    {
        _discoveredConsoles = consoles;
    }

    /// <summary>
    /// Order: typed value, vault host IPs, discovered addresses. Nothing is removed as a duplicate,
    /// so one address can appear several times.
    /// </summary>
    public List<string> GetCandidateIps(string? currentTypedIp)
    {
        List<string> result = new List<string>();
        string typed = currentTypedIp?.Trim() ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(typed))
        {
            result.Add(typed);
        }

        for (int i = 0; i < _pairedVault.Count; i++)
        {
            string hostIp = _pairedVault[i].HostIp;
            if (!string.IsNullOrWhiteSpace(hostIp))
            {
                result.Add(hostIp.Trim());
            }
        }

        for (int i = 0; i < _discoveredConsoles.Count; i++)
        {
            string hostAddr = _discoveredConsoles[i].HostAddr;
            if (!string.IsNullOrWhiteSpace(hostAddr))
            {
                result.Add(hostAddr);
            }
        }

        return result;
    }

    /// <summary>
    /// The active credentials' account id, then the first non-blank vault id, else empty.
    /// </summary>
    public string GetAccountIdOrDefault(Ps5PairingCredentials active)
    {
        if (!string.IsNullOrWhiteSpace(active.PsnAccountIdBase64))
        {
            return active.PsnAccountIdBase64;
        }

        for (int i = 0; i < _pairedVault.Count; i++)
        {
            string accountId = _pairedVault[i].PsnAccountIdBase64;
            if (!string.IsNullOrWhiteSpace(accountId))
            {
                return accountId;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Scans only the vault, ignoring the active credentials, and returns null instead of empty
    /// when nothing is found.
    /// </summary>
    public string? GetFirstAccountId()
    {
        for (int i = 0; i < _pairedVault.Count; i++)
        {
            string accountId = _pairedVault[i].PsnAccountIdBase64;
            if (!string.IsNullOrWhiteSpace(accountId))
            {
                return accountId;
            }
        }

        return null;
    }

    public bool TryGetDisplayLabel(string? currentTypedIp, out string label)
    {
        // Falls back to the first vault entry with valid keys when no credentials match the typed
        // address.
        Ps5PairingCredentials? credentials = FindCredentials(null, currentTypedIp, null)
            ?? _pairedVault.FirstOrDefault(c => c != null && c.HasValidKeys);
        if (credentials == null || !credentials.HasValidKeys)
        {
            label = string.Empty;
            return false;
        }

        string name = string.IsNullOrWhiteSpace(credentials.HostName) ? UnknownHostName : credentials.HostName;
        string text = string.IsNullOrWhiteSpace(credentials.HostIp) ? name : name + " (" + credentials.HostIp + ")";
        // With three vault entries this gives "Name (ip) + 2 other(s)"; one or zero entries give
        // the plain text.
        label = _pairedVault.Count <= 1 ? text : $"{text} + {_pairedVault.Count - 1} other(s)";
        return true;
    }

    public ConsoleSelection? BuildVaultSelection(string? typedIp, string? pinOverride)
    {
        // Candidates are vault entries with valid keys; only when there are none does a keyed
        // active entry stand in.
        List<Ps5PairingCredentials> candidates = _pairedVault.Where(c => c != null && c.HasValidKeys).ToList();
        if (candidates.Count == 0)
        {
            Ps5PairingCredentials? active = _activeCredentials;
            if (active != null && active.HasValidKeys)
            {
                candidates.Add(active);
            }
        }

        if (candidates.Count == 0)
        {
            return null;
        }

        string target = typedIp?.Trim() ?? string.Empty;
        // Matching credentials come first, then the active credentials (not checked for keys),
        // then the first candidate.
        Ps5PairingCredentials selected = FindCredentials(target, target, null) ?? _activeCredentials ?? candidates[0];
        string pin = !string.IsNullOrWhiteSpace(pinOverride) ? pinOverride.Trim() : selected.ConsolePin;
        Ps5PairingCredentials seed = selected with
        {
            HostIp = string.IsNullOrWhiteSpace(target) || !selected.MatchesTarget(target, null) ? selected.HostIp : target,
            ConsolePin = pin
        };
        return new ConsoleSelection(candidates, seed);
    }

    /// <summary>
    /// The list must not be empty: with no match, or with a blank target, index 0 is returned.
    /// </summary>
    public static Ps5PairingCredentials SelectCredentialByIp(IReadOnlyList<Ps5PairingCredentials> credentials, string? currentTypedIp)
    {
        string target = currentTypedIp?.Trim() ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(target))
        {
            for (int i = 0; i < credentials.Count; i++)
            {
                if (credentials[i].MatchesTarget(target, null))
                {
                    return credentials[i];
                }
            }
        }

        return credentials[0];
    }

    public static Ps5SessionOptions CreateSessionOptions(string ip, Ps5PairingCredentials credentials, string? consolePinOverride, bool enableSteamDeckDisplay, bool showHardwareStats, BitrateMapper? directStreamProfile = null)
    {
        // A non-blank override is trimmed and wins over the stored console PIN.
        string pin = !string.IsNullOrWhiteSpace(consolePinOverride) ? consolePinOverride.Trim() : credentials.ConsolePin;
        // The display branch passes fixed values and picks HEVC for a PS5 and H264 otherwise. The
        // other branch takes its size, rate, bitrate and codec from the profile, or from
        // BitrateMapper.Default when none is given.
        if (enableSteamDeckDisplay)
        {
            return new Ps5SessionOptions(ip, credentials.GetRegistKeyBytes(), credentials.GetMorningKeyBytes(), 1920, 1080, 30, 12000, credentials.IsPs5 ? Ps5VideoCodec.Hevc : Ps5VideoCodec.H264, true, true, credentials.IsPs5, pin, showHardwareStats, 4, 25, true, true);
        }

        BitrateMapper profile = directStreamProfile ?? BitrateMapper.Default;
        return new Ps5SessionOptions(ip, credentials.GetRegistKeyBytes(), credentials.GetMorningKeyBytes(), profile.Width, profile.Height, profile.MaxFps, profile.EffectiveBitrateKbps, profile.ResolveCodec(credentials.IsPs5), true, false, credentials.IsPs5, pin, showHardwareStats, 4, 25, profile.AutoDowngrade, profile.EnableIdrOnFecFailure);
    }
}
