/*
 * Data classes for a JSON delta manifest, read and written with System.Text.Json using the
 * snake_case names in JsonPropertyName. A manifest carries a version, an update time and a list of
 * packs. Each pack describes one database file by game id, file name, SHA-256, size and entry
 * count, with an optional pronouns file and its own hash.
 */
using System.Text.Json.Serialization;

namespace PS5Translator.Core.Dictionary;

/// <summary>
/// Version starts at 1 and Packs starts as an empty list, so a manifest missing those keys still
/// deserializes to usable defaults. UpdatedUtc is kept as a raw string and is not parsed.
/// </summary>
public sealed class DeltaManifestDto
{
    private string _updatedUtc;

    [JsonPropertyName("version")]
    public int Version { get => _version; set => _version = value; }

    [JsonPropertyName("updated_utc")]
    public string UpdatedUtc { get => _updatedUtc; set => _updatedUtc = value; }

    [JsonPropertyName("packs")]
    public List<DeltaPackEntryDto> Packs { get => _packs; set => _packs = value; }

    private int _version = 1;
    private List<DeltaPackEntryDto> _packs = new();
}

/// <summary>
/// GameId, FileName and Sha256 default to empty strings when their keys are absent. Title,
/// PronounsFile, PronounsSha256 and UpdatedUtc stay null.
/// </summary>
public sealed class DeltaPackEntryDto
{
    private string _gameId = string.Empty;

    private string _title;

    private string _fileName = string.Empty;

    private long _sizeBytes;

    private string _sha256 = string.Empty;

    private int _entryCount;

    private string _pronounsFile;

    private string _updatedUtc;

    private string _pronounsSha256;

    [JsonPropertyName("game_id")]
    public string GameId { get => _gameId; set => _gameId = value; }

    [JsonPropertyName("title")]
    public string Title { get => _title; set => _title = value; }

    [JsonPropertyName("file")]
    public string FileName { get => _fileName; set => _fileName = value; }

    [JsonPropertyName("sha256")]
    public string Sha256 { get => _sha256; set => _sha256 = value; }

    [JsonPropertyName("size_bytes")]
    public long SizeBytes { get => _sizeBytes; set => _sizeBytes = value; }

    [JsonPropertyName("entry_count")]
    public int EntryCount { get => _entryCount; set => _entryCount = value; }

    [JsonPropertyName("pronouns_file")]
    public string PronounsFile { get => _pronounsFile; set => _pronounsFile = value; }

    [JsonPropertyName("pronouns_sha256")]
    public string PronounsSha256 { get => _pronounsSha256; set => _pronounsSha256 = value; }

    [JsonPropertyName("updated_utc")]
    public string UpdatedUtc { get => _updatedUtc; set => _updatedUtc = value; }
}
