using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using DictionaryCatalog;

namespace PS5Translator.Core.RemotePlay;

/// <summary>
/// Keeps the paired consoles as one <see cref="Ps5PairingVault"/> JSON document in the secret
/// store. Consoles are matched by identity (keys, MAC, then IP), so re-pairing a console replaces
/// its entry instead of adding a second one.
/// </summary>
public sealed class PairingVaultService
{
    private const string VaultSecretName = "ps5_pairing_vault";
    private const int SchemaVersion = 1;

    private readonly ITranslationClient _secretStore;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public PairingVaultService(ITranslationClient secretStore)
    {
        ArgumentNullException.ThrowIfNull(secretStore);
        _secretStore = secretStore;
    }

    /// <summary>
    /// Compares two Base64 account IDs by their decoded bytes, so padding or line breaks do not
    /// matter; text that is not Base64 is compared as trimmed text. Blank values never match.
    /// </summary>
    public static bool Base64Equals(string? left, string? right)
    {
        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
        {
            return false;
        }

        var a = TryDecode(left);
        var b = TryDecode(right);
        if (a != null && b != null)
        {
            return a.AsSpan().SequenceEqual(b);
        }

        return string.Equals(left.Trim(), right.Trim(), StringComparison.Ordinal);
    }

    /// <summary>
    /// Picks the vault entry for a target: one with valid keys that matches the target address (or
    /// the console's host ID), then one matching the console's own address. With neither a target
    /// nor a console, the entry matching the active credentials, else the first valid entry.
    /// </summary>
    public static Ps5PairingCredentials? ResolveCredentials(IReadOnlyList<Ps5PairingCredentials> vault, string? target, DiscoveredPsConsole? console, Ps5PairingCredentials? active)
    {
        var valid = vault.Where(c => c != null && c.HasValidKeys).ToList();
        if (valid.Count == 0)
        {
            return null;
        }

        var ip = target?.Trim() ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(ip) || console != null)
        {
            var byTarget = valid.FirstOrDefault(c => c.MatchesTarget(ip, console?.HostId));
            if (byTarget != null || console == null)
            {
                return byTarget;
            }

            return valid.FirstOrDefault(c => c.MatchesTarget(console.HostAddr, console.HostId));
        }

        return valid.FirstOrDefault(c => c.MatchesIdentity(active)) ?? valid[0];
    }

    /// <summary>
    /// Returns a new list: each incoming entry replaces the existing entry with the same identity
    /// in place, or is appended. Neither input list is changed.
    /// </summary>
    public static List<Ps5PairingCredentials> MergeCredentialLists(IReadOnlyList<Ps5PairingCredentials> existing, IReadOnlyList<Ps5PairingCredentials> incoming)
    {
        var merged = existing.Where(c => c != null).ToList();
        foreach (var credentials in incoming)
        {
            if (credentials == null)
            {
                continue;
            }

            var index = merged.FindIndex(c => c.MatchesIdentity(credentials));
            if (index >= 0)
            {
                merged[index] = credentials;
            }
            else
            {
                merged.Add(credentials);
            }
        }

        return merged;
    }

    /// <summary>Merges one console into the vault and makes it the active one.</summary>
    public async Task SaveCredentialsAsync(Ps5PairingCredentials credentials, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(credentials);
        await MergeVaultAsync(new[] { credentials }, credentials, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Merges the consoles into the stored vault and saves it. The preferred entry becomes active;
    /// without one the stored active entry stays.
    /// </summary>
    public async Task<Ps5PairingVaultSnapshot> MergeVaultAsync(IEnumerable<Ps5PairingCredentials> credentialsSet, Ps5PairingCredentials? preferredActive = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(credentialsSet);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var vault = await ReadVaultAsync(cancellationToken).ConfigureAwait(false);
            var consoles = MergeCredentialLists(vault.Consoles ?? new List<Ps5PairingCredentials>(), credentialsSet.ToList());
            var activeKey = preferredActive?.IdentityKey ?? vault.ActiveIdentityKey;
            var updated = new Ps5PairingVault(SchemaVersion, activeKey, consoles);
            await _secretStore.Convert(VaultSecretName, JsonSerializer.Serialize(updated), cancellationToken).ConfigureAwait(false);
            return ToSnapshot(updated, null);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<Ps5PairingVaultSnapshot> LoadSnapshotAsync(CancellationToken cancellationToken = default)
    {
        return await LoadSnapshotForHostAsync(null, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Loads the vault; a non-blank source (an identity key or a host address) picks the active
    /// entry, else the stored active entry is used.
    /// </summary>
    public async Task<Ps5PairingVaultSnapshot> LoadSnapshotForHostAsync(string? source, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var vault = await ReadVaultAsync(cancellationToken).ConfigureAwait(false);
            return ToSnapshot(vault, source);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task ClearVaultAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await _secretStore.Prepare(VaultSecretName, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>A missing or unreadable document reads as an empty vault.</summary>
    private async Task<Ps5PairingVault> ReadVaultAsync(CancellationToken cancellationToken)
    {
        var json = await _secretStore.Translate(VaultSecretName, cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(json))
        {
            return new Ps5PairingVault(SchemaVersion, null, new List<Ps5PairingCredentials>());
        }

        try
        {
            return JsonSerializer.Deserialize<Ps5PairingVault>(json) ?? new Ps5PairingVault(SchemaVersion, null, new List<Ps5PairingCredentials>());
        }
        catch (JsonException)
        {
            return new Ps5PairingVault(SchemaVersion, null, new List<Ps5PairingCredentials>());
        }
    }

    private static Ps5PairingVaultSnapshot ToSnapshot(Ps5PairingVault vault, string? source)
    {
        var consoles = (vault.Consoles ?? new List<Ps5PairingCredentials>()).Where(c => c != null).ToList();
        Ps5PairingCredentials? active = null;
        if (!string.IsNullOrWhiteSpace(source))
        {
            var key = source.Trim();
            active = consoles.FirstOrDefault(c => string.Equals(c.IdentityKey, key, StringComparison.OrdinalIgnoreCase))
                ?? consoles.FirstOrDefault(c => c.MatchesTarget(key));
        }

        if (active == null && !string.IsNullOrWhiteSpace(vault.ActiveIdentityKey))
        {
            active = consoles.FirstOrDefault(c => string.Equals(c.IdentityKey, vault.ActiveIdentityKey, StringComparison.OrdinalIgnoreCase));
        }

        return new Ps5PairingVaultSnapshot(active, consoles);
    }

    private static byte[]? TryDecode(string value)
    {
        try
        {
            return System.Convert.FromBase64String(value.Trim());
        }
        catch (FormatException)
        {
            return null;
        }
    }
}
