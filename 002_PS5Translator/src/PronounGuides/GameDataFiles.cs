/*
 * Reads and writes each game's combined Studio config JSON and turns it into glossaries cached per
 * file. It also imports and exports whole-game rules bundles, and converts glossary rows to and
 * from CSV. Game ids pass through NormalizeGameId and then SanitizeFileStem before they become
 * file names, so loading, saving and caching all resolve to the same path. LoadGlossary reuses a
 * cached glossary while the file's write time and length are unchanged. SaveStudioConfig refreshes
 * that same cache entry after writing, so a save followed by a load needs no reread. Missing or
 * blank data falls back to the built-in config from GameLookup, and LoadStudioConfig may write
 * repaired text back to disk.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using DictionaryCatalog;
using PS5Translator.Core.Pronouns;
using PS5Translator.Core.Translation;

namespace PronounGuides;

/// <summary>
/// Per-game Studio config files, whole-game rules bundles and glossary CSV.
/// </summary>
public static class GameDataFiles
{
    /// <summary>
    /// Shared by every read and write here. Case-insensitive names let files with differently cased
    /// keys still bind, and relaxed escaping leaves non-ASCII text unescaped in the saved files.
    /// </summary>
    private static readonly JsonSerializerOptions GameRuleJsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary>
    /// Keyed by full path, ignoring case. An entry is reused only while both the stored write time
    /// and length match the file. A missing file is stamped as MinValue and -1, so its built-in
    /// fallback is cached too, and creating the file later changes the stamp.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (DateTime LastWriteTimeUtc, long Length, GameGlossary Value)> GlossaryFileCache =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Trimmed, lower-cased game id or placeholder when empty.</summary>
    public static string NormalizeGameId(string? gameId)
    {
        // Example: "  MyGame " becomes "mygame"; null, "" or whitespace becomes "unknown".
        if (!string.IsNullOrWhiteSpace(gameId))
        {
            return gameId.Trim().ToLowerInvariant();
        }

        return "unknown";
    }

    /// <summary>Filesystem-safe stem for the game's file name.</summary>
    public static string SanitizeFileStem(string gameId)
    {
        var sb = new StringBuilder(gameId.Length);
        foreach (var c in gameId)
        {
            // char.IsLetterOrDigit accepts Unicode letters, so non-Latin ids keep their
            // characters. Example: "ab c.d" becomes "ab_c_d", with the space and the dot each
            // replaced by one underscore.
            if (char.IsLetterOrDigit(c))
            {
                sb.Append(c);
            }
            else if (c is '-' or '_')
            {
                sb.Append(c);
            }
            else
            {
                sb.Append('_');
            }
        }

        var s = sb.ToString();
        // Every input character appends exactly one character, so this is only empty for an empty
        // input.
        return string.IsNullOrEmpty(s) ? "unknown" : s;
    }

    /// <summary>Path to the combined Studio file of a game inside the given folder (<see cref="PerGameStudioConfig"/> schema).</summary>
    public static string BuildGlossaryPath(string perGameStudioFolder, string gameId)
    {
        // Normalizing first means "Foo Bar" and "foo bar" both map to "foo_bar.json". Distinct ids
        // can share a file, for example "a.b" and "a b" both give "a_b".
        var fn = SanitizeFileStem(NormalizeGameId(gameId));
        return Path.Combine(perGameStudioFolder, fn + ".json");
    }

    /// <summary>Glossary for this title, cached by file time and size. Built-in config is used if the file is missing; empty if no folder.</summary>
    public static GameGlossary? LoadGlossary(string? perGameStudioFolder, string? gameId)
    {
        var id = NormalizeGameId(gameId);
        if (string.IsNullOrWhiteSpace(perGameStudioFolder))
        {
            // No folder means nothing to read, and this result is not cached.
            return GameGlossary.Empty(id);
        }

        // The full path lets different spellings of the same folder share one cache entry.
        var path = Path.GetFullPath(BuildGlossaryPath(perGameStudioFolder, id));
        var fi = new FileInfo(path);
        var lwUtc = fi.Exists ? fi.LastWriteTimeUtc : DateTime.MinValue;
        var len = fi.Exists ? fi.Length : (long)-1;
        // Both stamp parts must equal the file's current state for the cached glossary to be
        // returned.
        if (GlossaryFileCache.TryGetValue(path, out var cached) && cached.LastWriteTimeUtc == lwUtc && cached.Length == len)
        {
            return cached.Value;
        }

        // An existing file goes through LoadStudioConfig, which may also save a repaired copy. A
        // missing file uses only the built-in config.
        var loaded = fi.Exists
            ? LoadStudioConfig(perGameStudioFolder, id).ToGameGlossary()
            : GetStudioConfig(id).ToGameGlossary();
        // The file is checked again after loading because LoadStudioConfig can rewrite it.
        // Stamping with the earlier values would make the next call miss the cache and reload.
        var fi2 = new FileInfo(path);
        var lwUtc2 = fi2.Exists ? fi2.LastWriteTimeUtc : DateTime.MinValue;
        var len2 = fi2.Exists ? fi2.Length : (long)-1;
        GlossaryFileCache[path] = (lwUtc2, len2, loaded);
        return loaded;
    }

    /// <summary>Built-in Studio config for this title, or an empty one.</summary>
    public static PerGameStudioConfig GetStudioConfig(string? gameId)
    {
        var id = NormalizeGameId(gameId);
        // For a title GameLookup doesn't know, a blank config carrying the normalized id is
        // returned, so callers never receive null.
        var studio = GameLookup.GetStudioConfig(id);
        if (studio == null)
        {
            studio = new PerGameStudioConfig();
            studio.GameId = id;
        }

        return studio;
    }

    /// <summary>
    /// Combined Studio from the game's file; built-in config if no folder or file.
    /// A blank style, or one saved as a <b>duplicate</b> of the built-in context prompt, is replaced by the built-in
    /// style when that is not empty (the duplicate case is saved back). An empty glossary falls back to the built-in one.
    /// </summary>
    public static PerGameStudioConfig LoadStudioConfig(string? perGameStudioFolder, string? gameId)
    {
        var id = NormalizeGameId(gameId);
        if (string.IsNullOrWhiteSpace(perGameStudioFolder))
        {
            return GetStudioConfig(id);
        }

        var path = BuildGlossaryPath(perGameStudioFolder, id);
        if (!File.Exists(path))
        {
            return GetStudioConfig(id);
        }

        try
        {
            var json = File.ReadAllText(path, Encoding.UTF8);
            // Any read or parse exception, and a null result, ends in the empty config returned at
            // the bottom.
            var studio = JsonSerializer.Deserialize<PerGameStudioConfig>(json, GameRuleJsonOptions);
            if (studio != null)
            {
                // A game id stored inside the file wins (normalized), but the path used for any
                // write-back still comes from the requested id.
                studio.GameId = string.IsNullOrWhiteSpace(studio.GameId) ? id : NormalizeGameId(studio.GameId);
                if (studio.Glossary == null)
                {
                    studio.Glossary = new List<GameGlossaryEntryDto>();
                }

                PerGameStudioConfig? healed = null;
                var docStyle = GameLookup.GetContextPrompt(studio.GameId);
                // True when the saved style, trimmed, equals the built-in context prompt, trimmed.
                // The built-in style instruction then replaces it.
                var sameAsPollutedMergeHistory =
                    !string.IsNullOrWhiteSpace(docStyle)
                    && string.Equals(studio.StyleInstruction?.Trim(), docStyle.Trim(), StringComparison.Ordinal);

                // A blank style is replaced only in memory. The duplicate case is also written
                // back, so the file stops matching the prompt. If the built-in style is blank too,
                // nothing changes.
                if (string.IsNullOrWhiteSpace(studio.StyleInstruction) || sameAsPollutedMergeHistory)
                {
                    healed = GameLookup.GetStudioConfig(studio.GameId);
                    if (healed != null && !string.IsNullOrWhiteSpace(healed.StyleInstruction))
                    {
                        studio.StyleInstruction = healed.StyleInstruction;

                        if (sameAsPollutedMergeHistory)
                        {
                            try
                            {
                                // Saved under the requested id so the write replaces the file just
                                // read, even when studio.GameId differs.
                                SaveStudioConfig(perGameStudioFolder!, studio, id);
                            }
                            catch
                            {
                                // Best-effort; caller still receives the healed in-memory doc.
                            }
                        }
                    }
                }

                if (studio.Glossary.Count == 0)
                {
                    // Reuses the built-in config fetched for the style step if one was already
                    // looked up.
                    if (healed == null)
                    {
                        healed = GameLookup.GetStudioConfig(studio.GameId);
                    }

                    if (healed != null)
                    {
                        if (healed.Glossary is { Count: > 0 })
                        {
                            studio.Glossary = healed.Glossary;
                        }
                    }
                }

                if (!string.IsNullOrWhiteSpace(studio.StyleInstruction))
                {
                    // Runs after the style fallback, so a built-in style is normalized as well.
                    // Saving on a change writes the whole config, including any glossary taken
                    // from the built-in config above.
                    var scrubbed = PresetCatalog.NormalizePrompt(studio.StyleInstruction);
                    if (!string.Equals(scrubbed, studio.StyleInstruction, StringComparison.Ordinal))
                    {
                        studio.StyleInstruction = scrubbed;
                        try
                        {
                            SaveStudioConfig(perGameStudioFolder!, studio, id);
                        }
                        catch
                        {
                            // Best-effort: opening the file in memory is still useful.
                        }
                    }
                }

                return studio;
            }
        }
        catch
        {
        }

        // Unlike the missing-file case, a file that fails to load yields an empty config rather
        // than the built-in one.
        return new PerGameStudioConfig { GameId = id };
    }

    /// <summary>
    /// Persists combined Studio through a temp file and refreshes the glossary cache. The file is
    /// named after fileGameId when given (the id it was loaded under), else after studio.GameId.
    /// </summary>
    public static void SaveStudioConfig(string? perGameStudioParentFolder, PerGameStudioConfig studio, string? fileGameId = null)
    {
        if (string.IsNullOrWhiteSpace(perGameStudioParentFolder))
        {
            return;
        }

        // Creates the folder on the first save.
        Directory.CreateDirectory(perGameStudioParentFolder);
        var id = NormalizeGameId(studio.GameId);
        studio.GameId = id;
        if (studio.Glossary == null)
        {
            studio.Glossary = new List<GameGlossaryEntryDto>();
        }

        // fileGameId is normalized and sanitized by BuildGlossaryPath just like the config's own
        // id.
        var path = BuildGlossaryPath(perGameStudioParentFolder, fileGameId ?? id);
        var json = JsonSerializer.Serialize(studio, GameRuleJsonOptions);
        // A uniquely named temp file is written first and then moved over the target in one step,
        // so the target is never left half-written by this method and concurrent saves don't share
        // a temp name.
        var tmp = $"{path}.{Guid.NewGuid():N}.tmp";
        File.WriteAllText(tmp, json, new UTF8Encoding(false));
        File.Move(tmp, path, overwrite: true);
        var full = Path.GetFullPath(path);
        var fi = new FileInfo(full);
        // Refreshing the cache lets the next LoadGlossary for this path match the stamp and return
        // this glossary without reading the file. The fallback values apply only if the file is
        // gone by now.
        GlossaryFileCache[full] = (fi.Exists ? fi.LastWriteTimeUtc : DateTime.UtcNow, fi.Exists ? fi.Length : json.Length, studio.ToGameGlossary());
    }

    /// <summary>Builds schema v2 whole-game JSON: Pronoun guide + combined Studio.</summary>
    public static string SerializeRulesBundle(string? gameId, PronounGuideDocument pronouns, PerGameStudioConfig studio)
    {
        var id = NormalizeGameId(gameId);
        // The timestamp uses the "O" round-trip format, an ISO 8601 UTC string.
        var bundle = new GameRulesBundleDto
        {
            SchemaVersion = 2,
            GameId = id,
            ExportedUtc = DateTimeOffset.UtcNow.ToString("O"),
            Pronouns = pronouns,
            Studio = studio
        };
        return JsonSerializer.Serialize(bundle, GameRuleJsonOptions);
    }

    /// <summary>Parses a rules bundle, a plain pronoun guide or a plain Studio config; game ids are set to the expected one. Unknown shapes → <see cref="FormatException"/>.</summary>
    public static (PronounGuideDocument? Pronouns, PerGameStudioConfig? Studio) ParseRulesBundle(string bundleJson, string? expectedGameId)
    {
        if (string.IsNullOrWhiteSpace(bundleJson))
        {
            throw new FormatException("Empty bundle JSON.");
        }

        var norm = NormalizeGameId(expectedGameId);
        using var doc = JsonDocument.Parse(bundleJson);
        var root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
        {
            throw new FormatException("Bundle JSON root must be an object.");
        }

        // The shape is detected in this order: bundle keys, then pronoun-guide keys, then
        // glossary. A root that has both "pronouns" and "glossary" is treated as a bundle.
        // TryGetProperty matches names exactly, so detection is case-sensitive even though
        // deserialization is not.
        if (root.TryGetProperty("pronouns", out _) || root.TryGetProperty("studio", out _))
        {
            var bundle = JsonSerializer.Deserialize<GameRulesBundleDto>(bundleJson, GameRuleJsonOptions);
            if (bundle == null)
            {
                throw new FormatException("Could not parse game rules bundle.");
            }

            // Ids inside the imported JSON are overwritten, so a bundle exported from another
            // title binds to the expected game.
            if (bundle.Pronouns != null)
            {
                bundle.Pronouns.GameId = norm;
            }

            if (bundle.Studio != null)
            {
                bundle.Studio.GameId = norm;
            }

            if (bundle.Studio != null && bundle.Studio.Glossary == null)
            {
                bundle.Studio.Glossary = new List<GameGlossaryEntryDto>();
            }

            // Either part is null when the bundle lacks it.
            return (bundle.Pronouns, bundle.Studio);
        }

        // Plain PronounGuide JSON (no bundle wrapper)
        if (root.TryGetProperty("schema_version", out _) || root.TryGetProperty("character_profiles", out _))
        {
            var pd = JsonSerializer.Deserialize<PronounGuideDocument>(bundleJson, GameRuleJsonOptions);
            if (pd == null)
            {
                throw new FormatException("Could not parse pronoun guide JSON.");
            }

            pd.GameId = norm;
            return (pd, null);
        }

        if (root.TryGetProperty("glossary", out _))
        {
            var st = JsonSerializer.Deserialize<PerGameStudioConfig>(bundleJson, GameRuleJsonOptions);
            if (st == null)
            {
                throw new FormatException("Could not parse combined Studio JSON.");
            }

            st.GameId = norm;
            if (st.Glossary == null)
            {
                st.Glossary = new List<GameGlossaryEntryDto>();
            }

            return (null, st);
        }

        throw new FormatException("Unrecognized bundle or pronoun guide JSON shape.");
    }

    /// <summary>Glossary rows as <c>Source,Target,KeepOriginal</c>.</summary>
    public static string FormatGlossaryCsv(IEnumerable<GameGlossaryEntryDto> entries)
    {
        var sb = new StringBuilder();
        // The header is always written, even when there are no entries.
        sb.AppendLine("source,target,keepOriginal");
        foreach (var e in entries)
        {
            if (string.IsNullOrWhiteSpace(e.Source))
            {
                continue;
            }

            var s = e.Source.Trim();
            // Keep-original rows export an empty target. A row with a blank target is exported
            // with keepOriginal true, matching how ParseGlossaryCsv reads an empty second column.
            // Example: Source " Foo ", Target "", KeepOriginal false gives "Foo,,true".
            var t = e.KeepOriginal ? string.Empty : (e.Target?.Trim() ?? string.Empty);
            var ko = e.KeepOriginal || string.IsNullOrWhiteSpace(t) ? "true" : "false";
            sb.Append(CsvField(s)).Append(',').Append(CsvField(t)).Append(',').Append(ko).AppendLine();
        }

        return sb.ToString();
    }

    /// <summary>Parse <c>source,target,keepOriginal</c> CSV (with or without header line).</summary>
    public static List<GameGlossaryEntryDto> ParseGlossaryCsv(string? csvText)
    {
        var list = new List<GameGlossaryEntryDto>();
        if (string.IsNullOrWhiteSpace(csvText))
        {
            return list;
        }

        // Strips a leading byte-order mark so the header check below sees "source".
        var text = csvText.TrimStart('\uFEFF');
        using var reader = new StringReader(text);
        string? line;
        // Becomes true once the first non-blank row is seen; only that row is tested as a header.
        var isFirstData = false;
        while ((line = reader.ReadLine()) != null)
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            var cols = SplitCsvRow(line);
            if (cols.Count == 0)
            {
                continue;
            }

            var c0 = cols[0].Trim();
            if (string.IsNullOrWhiteSpace(c0))
            {
                continue;
            }

            if (!isFirstData)
            {
                isFirstData = true;
                // Any first row whose first cell starts with "source", in any case, is skipped. A
                // first data row such as "sourcebook,..." is therefore also skipped.
                if (string.Equals(c0, "source", StringComparison.OrdinalIgnoreCase)
                    || c0.StartsWith("source", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
            }

            var c1 = cols.Count > 1 ? cols[1].Trim() : string.Empty;
            var c2 = cols.Count > 2 ? cols[2].Trim() : string.Empty;
            // An empty target forces keep-original; otherwise the third column must be true, 1,
            // yes or y, in any case. Example: "Hero,Held,no" gives Target "Held" and KeepOriginal
            // false; "Hero,,false" gives KeepOriginal true and an empty Target.
            var ko = string.IsNullOrWhiteSpace(c1) || c2.Equals("true", StringComparison.OrdinalIgnoreCase)
                || c2.Equals("1", StringComparison.OrdinalIgnoreCase)
                || c2.Equals("yes", StringComparison.OrdinalIgnoreCase)
                || c2.Equals("y", StringComparison.OrdinalIgnoreCase);
            list.Add(new GameGlossaryEntryDto
            {
                Source = c0,
                Target = ko ? string.Empty : c1,
                KeepOriginal = ko
            });
        }

        return list;
    }

    private static string CsvField(string value)
    {
        // Only fields containing a comma, quote or line break are quoted, with inner quotes
        // doubled. Example: He said "hi" becomes "He said ""hi""".
        if (value.Contains(',') || value.Contains('"') || value.Contains('\n') || value.Contains('\r'))
        {
            return "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
        }

        return value;
    }

    /// <summary>
    /// Commas outside quotes separate fields. A doubled quote inside quotes is one literal quote,
    /// and the enclosing quote characters themselves are dropped. Example: a,"b,c",d splits into a,
    /// b,c and d.
    /// </summary>
    private static List<string> SplitCsvRow(string line)
    {
        var cols = new List<string>();
        var sb = new StringBuilder();
        var inQuotes = false;
        for (var i = 0; i < line.Length; i++)
        {
            var ch = line[i];
            if (inQuotes)
            {
                if (ch == '"')
                {
                    // Looks one character ahead so "" stays inside the quoted field; the index is
                    // advanced past the second quote.
                    if (i + 1 < line.Length && line[i + 1] == '"')
                    {
                        sb.Append('"');
                        i++;
                    }
                    else
                    {
                        inQuotes = false;
                    }
                }
                else
                {
                    sb.Append(ch);
                }
            }
            else
            {
                if (ch == '"')
                {
                    inQuotes = true;
                }
                else if (ch == ',')
                {
                    cols.Add(sb.ToString());
                    sb.Clear();
                }
                else
                {
                    sb.Append(ch);
                }
            }
        }

        // The last field is added after the loop, so a trailing comma yields a final empty field
        // and an empty line yields one empty field.
        cols.Add(sb.ToString());
        return cols;
    }
}
