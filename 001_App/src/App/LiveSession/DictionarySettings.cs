using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace App.LiveSession;

/// <summary>The dictionary folders the catalogue scans (kept in insertion order, no duplicates).</summary>
public sealed class DictionaryFolderSet
{
    private readonly List<string> _folders = new();

    public void Add(string folder)
    {
        if (string.IsNullOrWhiteSpace(folder))
        {
            return;
        }
        string full = Path.GetFullPath(folder);
        if (!_folders.Contains(full, StringComparer.OrdinalIgnoreCase))
        {
            _folders.Add(full);
        }
    }

    public IReadOnlyList<string> GetAll() => _folders.ToArray();
}

/// <summary>
/// The dictionary settings file: the saved dictionary selection (game id, title, file path) and
/// the dictionary folders.
/// </summary>
public sealed class SettingsStore
{
    private readonly string _path;

    public SettingsStore(string path)
    {
        _path = path;
    }

    private sealed class Document
    {
        public string? GameId { get; set; }
        public string? Title { get; set; }
        public string? FilePath { get; set; }
        public List<string>? DictionaryFolders { get; set; }
    }

    /// <summary>(GameId, Title, FilePath); a missing or unreadable file gives the fallback id and empty texts.</summary>
    public (string, string, string) ReadSelection(string fallbackGameId)
    {
        var doc = Load();
        return (string.IsNullOrWhiteSpace(doc.GameId) ? fallbackGameId : doc.GameId!, doc.Title ?? string.Empty, doc.FilePath ?? string.Empty);
    }

    public void SaveDictionaryFolders(IEnumerable<string> folders)
    {
        var doc = Load();
        doc.DictionaryFolders = folders.ToList();
        Save(doc);
    }

    private Document Load()
    {
        try
        {
            return File.Exists(_path) ? JsonSerializer.Deserialize<Document>(File.ReadAllText(_path)) ?? new Document() : new Document();
        }
        catch
        {
            return new Document();
        }
    }

    private void Save(Document doc)
    {
        string? dir = Path.GetDirectoryName(_path);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }
        File.WriteAllText(_path, JsonSerializer.Serialize(doc));
    }
}
