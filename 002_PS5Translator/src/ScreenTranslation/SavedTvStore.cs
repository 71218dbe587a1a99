using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using DictionaryCatalog;
using PS5Translator.Core.LanServer;

namespace ScreenTranslation;

/// <summary>
/// The saved TVs, the selected one and the auto-launch choice. TV records hold pairing secrets
/// (tokens, client keys, certificates), so they are kept in the secret store when one is given;
/// without one they live only in memory.
/// </summary>
public sealed class SavedTvStore
{
    private const string StorageKey = "tv.saved-devices";

    private readonly ITranslationClient? _secrets;
    private readonly object _lock = new();
    private readonly SemaphoreSlim _saveGate = new(1, 1);
    private readonly List<TvDevice> _devices = new();
    private string _selectedId = string.Empty;
    private bool _autoLaunchOnStart;

    public SavedTvStore(ITranslationClient? secretStore = null)
    {
        _secrets = secretStore;
        Load();
    }

    public bool HasAnySavedTv
    {
        get { lock (_lock) return _devices.Count > 0; }
    }

    public bool AutoLaunchOnStart
    {
        get { lock (_lock) return _autoLaunchOnStart; }
    }

    public IReadOnlyList<TvDevice> GetSavedTvs()
    {
        lock (_lock) return _devices.ToArray();
    }

    public TvDevice? FindById(string? id)
    {
        if (string.IsNullOrWhiteSpace(id)) return null;
        lock (_lock) return _devices.FirstOrDefault(d => string.Equals(d.Id, id.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The selected TV; without one (or when it is gone), the one seen most recently.</summary>
    public TvDevice? GetDefault()
    {
        lock (_lock)
        {
            return _devices.FirstOrDefault(d => string.Equals(d.Id, _selectedId, StringComparison.OrdinalIgnoreCase))
                ?? _devices.OrderByDescending(d => d.LastSeenUnixMs).FirstOrDefault();
        }
    }

    public void SetSelectedId(string? id)
    {
        lock (_lock) _selectedId = id?.Trim() ?? string.Empty;
        Save();
    }

    public void SetAutoLaunchOnStart(bool enabled)
    {
        lock (_lock) _autoLaunchOnStart = enabled;
        Save();
    }

    /// <summary>Adds the TV or replaces the record with the same id; makeActive also selects it.</summary>
    public TvDevice Upsert(TvDevice device, bool makeActive)
    {
        ArgumentNullException.ThrowIfNull(device);
        lock (_lock)
        {
            var index = _devices.FindIndex(d => string.Equals(d.Id, device.Id, StringComparison.OrdinalIgnoreCase));
            if (index >= 0)
                _devices[index] = device;
            else
                _devices.Add(device);
            if (makeActive || _selectedId.Length == 0)
                _selectedId = device.Id;
        }
        Save();
        return device;
    }

    /// <summary>
    /// Records a TV whose companion page just connected. A saved TV is matched by MAC first, then by
    /// address and platform, and gets the new address, MAC and name; otherwise a new record is made.
    /// Null for a TV without address or with an unknown platform.
    /// </summary>
    public TvDevice? RegisterConnected(ConnectedTvDeviceInfo tv, string? mac, string? friendlyName)
    {
        if (tv is null || string.IsNullOrWhiteSpace(tv.Ip)) return null;
        var platform = TvDevice.NormalizeKey(tv.CanonicalTvPlatform);
        if (platform.Length == 0) return null;

        var normalizedMac = MagicPacket.NormalizeMac(mac) ?? string.Empty;
        var ip = tv.Ip.Trim();
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var hdmiPort = tv.HdmiPort ?? 1;

        TvDevice? existing;
        lock (_lock)
        {
            existing = (normalizedMac.Length > 0
                    ? _devices.FirstOrDefault(d => string.Equals(d.MacAddress, normalizedMac, StringComparison.OrdinalIgnoreCase))
                    : null)
                ?? _devices.FirstOrDefault(d => string.Equals(d.LastIp, ip, StringComparison.OrdinalIgnoreCase) && d.Platform == platform);
        }

        var device = existing is not null
            ? existing.WithOverrides(friendlyName, platform, ip, normalizedMac, null, tv.HdmiPort, null, null, null, null, true, now, null)
            : new TvDevice("tv-" + Guid.NewGuid().ToString("N").Substring(0, 12),
                string.IsNullOrWhiteSpace(friendlyName) ? tv.FriendlyOsName : friendlyName.Trim(),
                platform, ip, normalizedMac, string.Empty, hdmiPort,
                string.Empty, string.Empty, string.Empty, string.Empty, true, now, 0L);
        return Upsert(device, false);
    }

    private sealed class Document
    {
        public string SelectedId { get; set; } = string.Empty;
        public bool AutoLaunchOnStart { get; set; }
        public List<TvDevice> Devices { get; set; } = new();
    }

    private void Load()
    {
        if (_secrets is null) return;
        try
        {
            // Run off the caller's context, so a UI thread waiting here cannot deadlock the store.
            var json = Task.Run(() => _secrets.Translate(StorageKey)).GetAwaiter().GetResult();
            if (string.IsNullOrWhiteSpace(json)) return;
            var doc = JsonSerializer.Deserialize<Document>(json);
            if (doc is null) return;
            lock (_lock)
            {
                _devices.Clear();
                _devices.AddRange(doc.Devices.Where(d => d is not null && !string.IsNullOrWhiteSpace(d.Id)));
                _selectedId = doc.SelectedId ?? string.Empty;
                _autoLaunchOnStart = doc.AutoLaunchOnStart;
            }
        }
        catch
        {
            // An unreadable record starts the list empty rather than blocking the TV panel.
        }
    }

    private void Save()
    {
        if (_secrets is null) return;
        _ = Task.Run(async () =>
        {
            await _saveGate.WaitAsync().ConfigureAwait(false);
            try
            {
                // Serialized inside the gate, so whichever save runs last writes the newest state.
                string json;
                lock (_lock)
                {
                    json = JsonSerializer.Serialize(new Document
                    {
                        SelectedId = _selectedId,
                        AutoLaunchOnStart = _autoLaunchOnStart,
                        Devices = _devices.ToList(),
                    });
                }
                await _secrets.Convert(StorageKey, json).ConfigureAwait(false);
            }
            catch
            {
            }
            finally
            {
                _saveGate.Release();
            }
        });
    }
}
