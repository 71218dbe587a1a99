/*
 * Holds the data shapes for dictionary packs. RemoteDictionaryPack describes one downloadable pack
 * with its version, size, entry count and SHA-256 hash, plus an optional pronouns file with its
 * own URL and hash. RemoteDictionaryCatalogFetchResult bundles a list of such packs with a success
 * flag, a message and an optional catalog timestamp. InstalledDictionaryPackRecord holds what is
 * kept about an installed pack, with snake_case JSON names fixing the stored keys.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace PS5Translator.Core.Dictionary;

/// <summary>
/// The three pronouns members default to null, so a pack without a pronouns file can be built from
/// the first ten arguments alone.
/// </summary>
public sealed record RemoteDictionaryPack(
    string GameId,
    string DisplayName,
    string FileName,
    string DownloadUrl,
    string Version,
    long SizeBytes,
    int EntryCount,
    string Sha256,
    DateTimeOffset UpdatedUtc,
    string Changelog,
    string? PronounsFileName = null,
    string? PronounsDownloadUrl = null,
    string? PronounsSha256 = null);

public sealed record RemoteDictionaryCatalogFetchResult(
    bool Success,
    IReadOnlyList<RemoteDictionaryPack> Packs,
    string Message,
    DateTimeOffset? CatalogUpdatedUtc = null);

/// <summary>
/// Each property reads and writes its backing field with no checks, so any value is stored exactly
/// as given.
/// </summary>
public sealed class InstalledDictionaryPackRecord
{
    [JsonPropertyName("game_id")]
    public string GameId
    {
        get
        {
            return _gameId;
        }
        set
        {
            _gameId = value;
        }
    }

    [JsonPropertyName("file_name")]
    public string FileName
    {
        get
        {
            return _fileName;
        }
        set
        {
            _fileName = value;
        }
    }

    [JsonPropertyName("file_path")]
    public string FilePath
    {
        get
        {
            return _filePath;
        }
        set
        {
            _filePath = value;
        }
    }

    [JsonPropertyName("version")]
    public string Version
    {
        get
        {
            return _version;
        }
        set
        {
            _version = value;
        }
    }

    [JsonPropertyName("sha256")]
    public string Sha256
    {
        get
        {
            return _sha256;
        }
        set
        {
            _sha256 = value;
        }
    }

    [JsonPropertyName("size_bytes")]
    public long SizeBytes
    {
        get
        {
            return _sizeBytes;
        }
        set
        {
            _sizeBytes = value;
        }
    }

    /// <summary>
    /// Nullable, so when the JSON has no remote_updated_utc this stays null instead of holding a
    /// default date.
    /// </summary>
    [JsonPropertyName("remote_updated_utc")]
    public DateTimeOffset? RemoteUpdatedUtc
    {
        get
        {
            return _remoteUpdatedUtc;
        }
        set
        {
            _remoteUpdatedUtc = value;
        }
    }

    [JsonPropertyName("installed_utc")]
    public DateTimeOffset InstalledUtc
    {
        get
        {
            return _installedUtc;
        }
        set
        {
            _installedUtc = value;
        }
    }

    [JsonPropertyName("pronouns_file_path")]
    public string? PronounsFilePath
    {
        get
        {
            return _pronounsFilePath;
        }
        set
        {
            _pronounsFilePath = value;
        }
    }

    /// <summary>
    /// These four start as empty strings, so a record whose JSON lacks their keys returns empty
    /// text rather than null.
    /// </summary>
    private string _gameId = string.Empty;
    private string _fileName = string.Empty;
    private string _filePath = string.Empty;
    private string _version = string.Empty;
    private string _sha256;
    private long _sizeBytes;
    private DateTimeOffset? _remoteUpdatedUtc;
    /// <summary>
    /// A new instance takes the current UTC time, and an installed_utc value read from JSON then
    /// replaces it through the setter.
    /// </summary>
    private DateTimeOffset _installedUtc = DateTimeOffset.UtcNow;
    private string? _pronounsFilePath;
}
