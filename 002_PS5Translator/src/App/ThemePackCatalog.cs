/*
 * Builds the list of available UI theme packs and loads, installs and removes them. Packs are zip
 * archives whose theme.json manifest TryBuildSummaryFromJson turns into a ThemePackSummary.
 * Built-in entries come from an embedded registry resource and user packs from *.scheme.json files
 * in one external directory, and a user pack replaces a built-in one with the same id. Every
 * public lookup first passes the requested name through NormalizePackId, so aliases, case and
 * separators resolve to one id. A single lock guards two caches, the summary list and the one most
 * recently loaded full pack; install and remove clear them after changing files, and full loads
 * enforce entry-count, path and size limits while reading each archive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using PS5Translator.Core.Themes;

namespace App;

/// <summary>
/// Theme pack catalog: embedded packs listed in the assembly's registry plus user-installed
/// .scheme.json archives stored in an external directory.
/// </summary>
public sealed class ThemePackCatalog
{
    /// <summary>
    /// File extensions accepted as loadable image assets, compared case-insensitively so "BG.PNG"
    /// counts. Any other file in a pack, apart from the root theme.json and preview.png, is ignored
    /// when the pack is opened.
    /// </summary>
    private static readonly string[] AllowedAssetExtensions = new[] { ".png", ".jpg", ".jpeg", ".webp" };

    private readonly Assembly embeddedAssembly;
    private readonly string externalDirectory;
    /// <summary>
    /// Guards both caches below. Every read and write of summaryCache and loadedCache happens
    /// inside this lock. Archive reading happens outside it, except in GetSummaries.
    /// </summary>
    private readonly object cacheLock = new();
    /// <summary>
    /// Null means the list must be rebuilt on the next GetSummaries call. The cached list instance
    /// itself is handed out to callers.
    /// </summary>
    private List<ThemePackSummary>? summaryCache;
    /// <summary>
    /// Holds only one fully loaded pack, the last one LoadPack read. LoadPack with a default or
    /// empty id clears it, and InstallPack or RemovePack clear it when they touch the same id.
    /// </summary>
    private LoadedThemePack? loadedCache;

    public ThemePackCatalog(Assembly embeddedAssembly, string? userThemesDirOverride = null)
    {
        // A blank override falls back to the per-user default. A non-blank one is made absolute
        // with Path.GetFullPath, so a relative value resolves against the process's current
        // directory at construction time. The directory is not created here; InstallPack creates
        // it on first install.
        ArgumentNullException.ThrowIfNull(embeddedAssembly);
        this.embeddedAssembly = embeddedAssembly;
        this.externalDirectory = string.IsNullOrWhiteSpace(userThemesDirOverride)
            ? GetDefaultThemesDirectory()
            : Path.GetFullPath(userThemesDirOverride);
    }

    /// <summary>User scheme-pack directory path (for developers to show users "put files here").</summary>
    public string UserThemesDirectory => externalDirectory;

    public static string GetDefaultThemesDirectory()
    {
        // Starts from the platform's local application data folder. On macOS it is replaced by
        // Library/Application Support under the user profile, unless the profile path comes back
        // blank, in which case the local folder is kept.
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        if (OperatingSystem.IsMacOS())
        {
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (!string.IsNullOrWhiteSpace(home))
            {
                local = Path.Combine(home, "Library", "Application Support");
            }
        }

        // Only builds the path; nothing here checks that it exists or creates it.
        return Path.Combine(local, "PS5PatchTranslator", "themes");
    }

    /// <summary>Normalize theme ids: empty -> default, known aliases map to their id, anything else is reduced to [a-z0-9_].</summary>
    public static string NormalizePackId(string? raw)
    {
        // Null, empty and whitespace-only input all mean the built-in default look, which callers
        // treat as "no pack".
        if (string.IsNullOrWhiteSpace(raw))
        {
            return "default";
        }

        var trimmed = raw.Trim();
        // Alias matching uses a squashed form with case folded and spaces, underscores and hyphens
        // removed, so " A-I " matches "ai" and "De_fault" matches "default". Anything that is not
        // an alias is sanitized from the trimmed original with its separators kept, e.g.
        // "Dark-Neon Theme" becomes "dark_neon_theme".
        var filtered = trimmed
            .ToLowerInvariant()
            .Replace(" ", string.Empty, StringComparison.Ordinal)
            .Replace("_", string.Empty, StringComparison.Ordinal)
            .Replace("-", string.Empty, StringComparison.Ordinal);
        // The digit aliases 0-5 pick the same ids as the names beside them. The fallback can
        // return an empty string when sanitizing leaves too little, and callers check for that
        // alongside "default".
        return filtered switch
        {
            "" => "default",
            "0" or "default" => "default",
            "1" or "system" => "system",
            "2" or "dict" => "dict",
            "3" or "tm" => "tm",
            "4" or "ai" => "ai",
            "5" or "beta" => "beta",
            _ => Sanitize(trimmed),
        };
    }

    private static string Sanitize(string raw)
    {
        // Keeps only ASCII a-z and 0-9 after lower-casing. Each run of spaces, underscores or
        // hyphens becomes one underscore, and every other character is dropped, so "Ñeon  Blue!"
        // becomes "eon_blue".
        var sb = new StringBuilder(raw.Length);
        var lastUnderscore = false;
        var lower = raw.Trim().ToLowerInvariant();
        foreach (var c in lower)
        {
            if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9'))
            {
                sb.Append(c);
                lastUnderscore = false;
            }
            else if (c == '_' || c == '-' || c == ' ')
            {
                // A separator is written only after some kept character and never twice in a row,
                // so leading separators and runs vanish. A trailing one is removed by the Trim
                // below.
                if (sb.Length > 0 && !lastUnderscore)
                {
                    sb.Append('_');
                    lastUnderscore = true;
                }
            }
        }

        var result = sb.ToString().Trim('_');
        // Ids must be 2 to 48 characters and may not be "default". Input such as "x", or a name
        // made only of symbols, returns empty, which every caller treats as no pack.
        return result.Length is >= 2 and <= 48 && result != "default" ? result : string.Empty;
    }

    /// <summary>Force refresh list cache (used after install/delete operations).</summary>
    public void InvalidateCache()
    {
        // Clears only the summary list. A full pack in loadedCache stays until LoadPack,
        // InstallPack or RemovePack replaces or clears it.
        lock (cacheLock)
        {
            summaryCache = null;
        }
    }

    /// <summary>List theme summaries provided by embedded assets and external directory; user theme with the same id overrides embedded one.</summary>
    public IReadOnlyList<ThemePackSummary> GetSummaries()
    {
        // The whole rebuild runs under the lock, so concurrent callers wait and then share one
        // list. An exception from parsing the registry leaves the cache null and propagates to the
        // caller.
        lock (cacheLock)
        {
            if (summaryCache is not null)
            {
                return summaryCache;
            }

            // Keys compare case-insensitively, so two packs whose ids differ only by case take one
            // slot, and the one written later wins.
            var byId = new Dictionary<string, ThemePackSummary>(StringComparer.OrdinalIgnoreCase);

            var registryBytes = ResourceCrypto.TryLoadEmbedded(embeddedAssembly, "themes/registry.json");
            // A missing resource, or one of two bytes or fewer, is skipped, so the list may hold
            // external packs only.
            if (registryBytes is not null && registryBytes.Length > 2)
            {
                LoadFromRegistry(registryBytes, byId);
            }

            if (Directory.Exists(externalDirectory))
            {
                // Files are visited in case-insensitive path order. Each summary overwrites any
                // earlier entry with the same id, built-in or external, so when two external files
                // declare one id, the one later in that order wins.
                foreach (var file in Directory.EnumerateFiles(externalDirectory, "*.scheme.json")
                    .OrderBy(static p => p, StringComparer.OrdinalIgnoreCase))
                {
                    // Unreadable, oversized or invalid archives yield null and are silently left
                    // out of the list.
                    var summary = TryBuildExternalSummary(file);
                    if (summary is not null)
                    {
                        byId[summary.Id] = summary;
                    }
                }
            }

            // Sort: embedded themes first (IsExternal=false), external themes later. Preserve SortOrder within each group; append Name as tie-breaker.
            var result = byId.Values
                .OrderBy(static t => t.IsExternal ? 1 : 0)
                .ThenBy(static t => t.SortOrder)
                .ThenBy(static t => t.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // The stored list is returned as is to every caller until it is invalidated.
            summaryCache = result;
            return result;
        }
    }

    /// <summary>
    /// Resolves the name through NormalizePackId and searches the cached list. "default" returns
    /// null without touching the list, and an empty normalized id matches nothing because summaries
    /// never have empty ids.
    /// </summary>
    public ThemePackSummary? FindSummary(string? themeName)
    {
        var normalized = NormalizePackId(themeName);
        return normalized == "default" ? null : GetSummaries().FirstOrDefault(t => t.Id.Equals(normalized, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Get preview image bytes by id. External themes read the preview from their archive; other themes use the embedded preview image.</summary>
    public byte[]? ReadPreviewBytes(string? themeName)
    {
        var normalized = NormalizePackId(themeName);
        if (normalized == "default" || string.IsNullOrEmpty(normalized))
        {
            return null;
        }

        var summary = FindSummary(normalized);
        if (summary is null)
        {
            return null;
        }

        // An external pack whose file still exists reads preview.png, then preview.jpg, then
        // preview.webp from its archive. If none of them is there it returns null, without falling
        // back to the embedded image.
        if (summary.IsExternal && !string.IsNullOrWhiteSpace(summary.ExternalFilePath))
        {
            if (File.Exists(summary.ExternalFilePath))
            {
                return ReadFirstPresent(summary.ExternalFilePath, new[] { "preview.png", "preview.jpg", "preview.webp" });
            }
        }

        // Built-in packs, and external ones whose file has vanished since the list was built, look
        // for an embedded PNG named after the id. A missing resource gives null.
        return ResourceCrypto.TryLoadEmbedded(embeddedAssembly, "themes/previews/" + normalized + ".png");
    }

    /// <summary>Load the full theme package (manifest + asset bytes) and cache it. Returns null when no package is found.</summary>
    public LoadedThemePack? LoadPack(string? themeName)
    {
        var normalized = NormalizePackId(themeName);
        if (normalized == "default" || string.IsNullOrEmpty(normalized))
        {
            // Selecting the default look drops the cached pack, so the catalog no longer holds its
            // asset bytes.
            lock (cacheLock)
            {
                loadedCache = null;
            }

            return null;
        }

        lock (cacheLock)
        {
            // Cache hits compare ids case-insensitively. Because the cache holds one pack,
            // switching back and forth between two packs reloads each one every time.
            if (loadedCache is not null && loadedCache.Summary.Id.Equals(normalized, StringComparison.OrdinalIgnoreCase))
            {
                return loadedCache;
            }
        }

        // Reading happens outside the lock, so two concurrent calls may both read the same pack,
        // and the later assignment below is the one kept. Exceptions from a malformed archive are
        // not caught here; they reach the caller and leave the cache as it was.
        var summary = FindSummary(normalized);
        LoadedThemePack? package = null;
        // The external file is used when the summary marks the pack external and the file still
        // exists. Otherwise the embedded scheme resource for the id is tried, even if no summary
        // was found.
        if (summary is { IsExternal: true } && !string.IsNullOrWhiteSpace(summary.ExternalFilePath) && File.Exists(summary.ExternalFilePath))
        {
            using var fs = new FileStream(summary.ExternalFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            package = OpenLoadedPackageFromStream(fs, isExternal: true, sourcePath: summary.ExternalFilePath);
        }
        else
        {
            var schemeBytes = ResourceCrypto.TryLoadEmbedded(embeddedAssembly, "themes/embedded/" + normalized + ".scheme.json");
            // Resources of 32 bytes or fewer are treated as absent, so package stays null and null
            // is returned.
            if (schemeBytes is not null && schemeBytes.Length > 32)
            {
                using var ms = new MemoryStream(schemeBytes, writable: false);
                package = OpenLoadedPackageFromStream(ms, isExternal: false, sourcePath: null);
            }
        }

        // Only a successfully opened pack replaces the cache; a missing pack keeps the previous
        // one.
        if (package is not null)
        {
            lock (cacheLock)
            {
                loadedCache = package;
            }
        }

        return package;
    }

    /// <summary>
    /// Same lookup as LoadPack, but a miss loads the pack and returns it without storing it in
    /// loadedCache. Repeated calls for any pack other than the cached one therefore reread the
    /// archive each time. Default or empty ids return null without clearing the cache.
    /// </summary>
    public LoadedThemePack? GetPackCached(string? themeName)
    {
        var normalized = NormalizePackId(themeName);
        if (normalized == "default" || string.IsNullOrEmpty(normalized))
        {
            return null;
        }

        lock (cacheLock)
        {
            if (loadedCache is not null && loadedCache.Summary.Id.Equals(normalized, StringComparison.OrdinalIgnoreCase))
            {
                return loadedCache;
            }
        }

        var summary = FindSummary(normalized);
        if (summary is { IsExternal: true } && !string.IsNullOrWhiteSpace(summary.ExternalFilePath) && File.Exists(summary.ExternalFilePath))
        {
            using var fs = new FileStream(summary.ExternalFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            return OpenLoadedPackageFromStream(fs, isExternal: true, summary.ExternalFilePath);
        }

        var schemeBytes = ResourceCrypto.TryLoadEmbedded(embeddedAssembly, "themes/embedded/" + normalized + ".scheme.json");
        if (schemeBytes is null || schemeBytes.Length <= 32)
        {
            return null;
        }

        using var ms = new MemoryStream(schemeBytes, writable: false);
        return OpenLoadedPackageFromStream(ms, isExternal: false, null);
    }

    /// <summary>Install the theme package at <paramref name="filePath"/> into the external scheme directory.</summary>
    public ThemePackSummary ImportPack(string? filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            throw new InvalidOperationException("The theme file was not found.");
        }

        var fi = new FileInfo(filePath);
        // Size bounds are checked on the file before it is read into memory: 64 bytes up to 25 MB,
        // which is 26,214,400 bytes, both inclusive.
        if (fi.Length < 64 || fi.Length > 25L * 1024 * 1024)
        {
            throw new InvalidOperationException("The theme package must be between 64 bytes and 25 MB in size.");
        }

        // InstallPack repeats the bound check on the bytes actually read.
        var bytes = File.ReadAllBytes(filePath);
        return InstallPack(bytes);
    }

    /// <summary>Install theme package bytes (for programmatic installation, e.g., from download callback).</summary>
    public ThemePackSummary InstallPack(byte[] packageBytes)
    {
        ArgumentNullException.ThrowIfNull(packageBytes);
        // Same bounds as ImportPack, applied here as well for callers that pass bytes directly.
        if (packageBytes.Length < 64 || packageBytes.Length > 25L * 1024 * 1024)
        {
            throw new InvalidOperationException("The theme package must be between 64 bytes and 25 MB in size.");
        }

        LoadedThemePack loaded;
        {
            // The whole package is opened and parsed before anything is written. Any archive,
            // path, size, manifest or motion-policy error throws here and leaves the themes
            // directory untouched. The memory stream is disposed at the end of this block.
            using var ms = new MemoryStream(packageBytes, writable: false);
            loaded = OpenLoadedPackageFromStream(ms, isExternal: true, sourcePath: null);
        }

        if (loaded is null || string.IsNullOrWhiteSpace(loaded.Summary.Id))
        {
            throw new InvalidOperationException("The theme package manifest does not declare a usable theme id.");
        }

        Directory.CreateDirectory(externalDirectory);
        // The file name comes from the manifest id after NormalizePackId, not from the source file
        // name. Installing a pack whose id is already present therefore replaces that file.
        var dest = Path.Combine(externalDirectory, loaded.Summary.Id + ".scheme.json");
        var tmp = dest + ".tmp";
        // Bytes go to a .tmp sibling first and are then moved over the destination with overwrite,
        // so an existing pack file is replaced by one move rather than rewritten in place.
        File.WriteAllBytes(tmp, packageBytes);
        File.Move(tmp, dest, overwrite: true);

        lock (cacheLock)
        {
            // Both caches may now be stale. The list is rebuilt on next use, and a cached full
            // pack with the same id is dropped so that the next LoadPack reads the new file.
            summaryCache = null;
            if (loadedCache is not null && loadedCache.Summary.Id.Equals(loaded.Summary.Id, StringComparison.OrdinalIgnoreCase))
            {
                loadedCache = null;
            }
        }

        // Rebuilds the list to return the summary with its installed file path. If the id is not
        // found there, the parsed summary is returned instead; its ExternalFilePath is null
        // because it was parsed from memory.
        return FindSummary(loaded.Summary.Id) ?? loaded.Summary;
    }

    /// <summary>Remove an installed theme by id. Only applies to files in the external directory; returns false when there is none.</summary>
    public bool RemovePack(string? themeName)
    {
        var normalized = NormalizePackId(themeName);
        if (normalized == "default" || string.IsNullOrEmpty(normalized))
        {
            return false;
        }

        // Only the file named after the normalized id is looked for. Built-in packs have no such
        // file and return false, and a user file whose name differs from its declared id is not
        // found. Once a file is deleted, an embedded pack with the same id appears in the list
        // again.
        var path = Path.Combine(externalDirectory, normalized + ".scheme.json");
        if (!File.Exists(path))
        {
            return false;
        }

        File.Delete(path);
        lock (cacheLock)
        {
            summaryCache = null;
            if (loadedCache is not null && loadedCache.Summary.Id.Equals(normalized, StringComparison.OrdinalIgnoreCase))
            {
                loadedCache = null;
            }
        }

        return true;
    }

    /// <summary>Returns the trimmed value, or an empty string when it is empty or contains markup or script/style injection fragments.</summary>
    public static string SanitizeMarkupValue(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var trimmed = value.Trim();

        // Any angle bracket, semicolon or brace rejects the whole value rather than stripping the
        // character. E.g. "#fff;x" gives an empty string, while "  #7c5cff " comes back as
        // "#7c5cff".
        if (trimmed.Contains('<') || trimmed.Contains('>') || trimmed.Contains(';')
            || trimmed.Contains('{') || trimmed.Contains('}'))
        {
            return string.Empty;
        }

        // These four fragments are matched case-insensitively anywhere in the text, so "URL(" is
        // rejected too.
        if (trimmed.Contains("javascript:", StringComparison.OrdinalIgnoreCase)
            || trimmed.Contains("url(", StringComparison.OrdinalIgnoreCase)
            || trimmed.Contains("@import", StringComparison.OrdinalIgnoreCase)
            || trimmed.Contains("expression(", StringComparison.OrdinalIgnoreCase))
        {
            return string.Empty;
        }

        return trimmed;
    }

    private static void LoadFromRegistry(byte[] json, Dictionary<string, ThemePackSummary> byId)
    {
        // Invalid JSON throws from Parse and is not caught here. A root without a themes array
        // adds nothing.
        using var doc = JsonDocument.Parse(json);
        if (!doc.RootElement.TryGetProperty("themes", out var items) || items.ValueKind != JsonValueKind.Array)
        {
            return;
        }

        foreach (var el in items.EnumerateArray())
        {
            // Registry entries are built as non-external with no file path, and entries without a
            // usable id or name are skipped. A later entry with the same id replaces an earlier
            // one.
            var s = TryBuildSummaryFromJson(el, isExternal: false, externalFilePath: null);
            if (s is not null)
            {
                byId[s.Id] = s;
            }
        }
    }

    private static ThemePackSummary? TryBuildExternalSummary(string path)
    {
        // Any failure while opening, reading or parsing returns null, so one broken file only
        // drops itself from the list.
        try
        {
            var fi = new FileInfo(path);
            // Applies the same 64-byte to 25 MB bounds that installation checks.
            if (!fi.Exists || fi.Length < 64 || fi.Length > 25L * 1024 * 1024)
            {
                return null;
            }

            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var zip = new ZipArchive(fs, ZipArchiveMode.Read, leaveOpen: false);
            // Listing checks only the entry count and the manifest. Image limits and path rules
            // are enforced when the pack is fully loaded, so a listed pack can still fail to load.
            if (zip.Entries.Count == 0 || zip.Entries.Count > 32)
            {
                return null;
            }

            var manifestEntry = zip.GetEntry("theme.json");
            if (manifestEntry is null)
            {
                return null;
            }

            var totalBytes = 0;
            // The manifest is capped at 512 KB here, half of the 1 MB allowed by a full load.
            var manifestRaw = ReadZipEntry(manifestEntry, 512 * 1024, ref totalBytes);
            if (manifestRaw is null)
            {
                return null;
            }

            // Any of the three preview names in the archive sets HasPreviewImage, overriding
            // whatever the manifest says.
            var hasPreview = zip.GetEntry("preview.png") is not null
                || zip.GetEntry("preview.jpg") is not null
                || zip.GetEntry("preview.webp") is not null;
            using var doc = JsonDocument.Parse(manifestRaw);
            return TryBuildSummaryFromJson(doc.RootElement, isExternal: true, externalFilePath: path, detectedHasPreview: hasPreview);
        }
        catch
        {
            return null;
        }
    }

    private static byte[]? ReadFirstPresent(string path, string[] nameOrder)
    {
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var zip = new ZipArchive(fs, ZipArchiveMode.Read, leaveOpen: false);
            var totalBytes = 0;
            // Names are tried in the given order, and the first entry found is returned, capped at
            // 12 MB. Later names are not tried once one exists, even if reading it fails, and any
            // exception gives null.
            foreach (var nameToTry in nameOrder)
            {
                var entry = zip.GetEntry(nameToTry);
                if (entry is null)
                {
                    continue;
                }

                return ReadZipEntry(entry, 12 * 1024 * 1024, ref totalBytes);
            }
        }
        catch
        {
            return null;
        }

        return null;
    }

    private static LoadedThemePack OpenLoadedPackageFromStream(
        Stream archiveStream,
        bool isExternal,
        string? sourcePath)
    {
        // leaveOpen keeps the caller's stream alive after the archive is disposed; callers own and
        // dispose it.
        using var zip = new ZipArchive(archiveStream, ZipArchiveMode.Read, leaveOpen: true);
        // Allows 1 to 32 entries, counting directory entries. Breaking this throws rather than
        // returning null, as does every check in this method.
        if (zip.Entries.Count == 0 || zip.Entries.Count > 32)
        {
            throw new InvalidOperationException("The theme package must contain between 1 and 32 entries.");
        }

        // Running uncompressed total shared by every ReadZipEntry call on this archive, which
        // enforces the 40 MB overall cap.
        var totalPayload = 0;
        byte[]? manifest = null;
        byte[]? preview = null;
        var assets = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);

        foreach (var entry in zip.Entries)
        {
            // Backslashes become slashes and outer slashes are trimmed, so "\assets\bg.png" is
            // handled as "assets/bg.png". Entries whose Name is empty, such as directory entries,
            // are skipped.
            var full = entry.FullName.Replace('\\', '/').Trim('/');
            if (string.IsNullOrEmpty(full) || entry.Name.Length == 0)
            {
                continue;
            }

            // A name containing "..", a colon or a NUL character anywhere rejects the whole
            // package, even when the entry would otherwise be ignored. "notes..txt" fails as well.
            if (full.Contains("..", StringComparison.Ordinal)
                || full.Contains(':', StringComparison.Ordinal)
                || full.Contains('\0', StringComparison.Ordinal))
            {
                throw new InvalidOperationException("The theme package contains an entry with an unsafe path.");
            }

            // Matching is on the full normalized path, so only a root-level theme.json (any case)
            // is the manifest, capped at 1 MB. A nested one falls through and is ignored, because
            // .json is not an allowed asset extension.
            if (full.Equals("theme.json", StringComparison.OrdinalIgnoreCase))
            {
                manifest = ReadZipEntry(entry, 1024 * 1024, ref totalPayload);
                continue;
            }

            // Only the root preview.png is kept as PreviewImageBytes, with a 2 MB cap. A root
            // preview.jpg or preview.webp falls through and becomes an ordinary asset.
            if (full.Equals("preview.png", StringComparison.OrdinalIgnoreCase))
            {
                preview = ReadZipEntry(entry, 2 * 1024 * 1024, ref totalPayload);
                continue;
            }

            // Assets count only at the root or directly inside an assets folder: "assets/bg.webp"
            // is kept, while "img/bg.webp" and "assets/sub/bg.webp" are skipped.
            var baseName = Path.GetFileName(full);
            var dirPart = full.Contains('/') ? full[..full.LastIndexOf('/')] : string.Empty;
            var isAtRoot = string.IsNullOrEmpty(dirPart)
                || dirPart.Equals("assets", StringComparison.OrdinalIgnoreCase);

            var ext = Path.GetExtension(baseName);
            if (!isAtRoot || !AllowedAssetExtensions.Contains(ext, StringComparer.OrdinalIgnoreCase))
            {
                continue;
            }

            var bytes = ReadZipEntry(entry, 12 * 1024 * 1024, ref totalPayload);
            if (bytes is not null)
            {
                // Assets are keyed by bare file name, case-insensitively. "bg.png" at the root and
                // "assets/BG.png" share one key, and the later entry in archive order wins.
                assets[baseName] = bytes;
            }
        }

        // A missing manifest, or one under 16 bytes, fails the load.
        if (manifest is null || manifest.Length < 16)
        {
            throw new InvalidOperationException("The theme package is missing its manifest.");
        }

        // The manifest text is decoded as UTF-8 and kept verbatim in RawManifestJson.
        var metadataJsonText = Encoding.UTF8.GetString(manifest);
        using var doc = JsonDocument.Parse(metadataJsonText);
        var root = doc.RootElement;

        // HasPreviewImage is derived from the archive contents here, not from the manifest's
        // hasPreviewImage flag.
        var hasPreview = preview is not null || assets.ContainsKey("preview.webp");
        var summary = TryBuildSummaryFromJson(
            root,
            isExternal: isExternal,
            externalFilePath: sourcePath,
            detectedHasPreview: hasPreview)
            ?? throw new InvalidOperationException("The theme manifest does not contain a valid id and name.");

        // The reduced-motion check runs after the summary is built and can still throw, which
        // rejects an otherwise valid package.
        ValidatePackageMediaPolicy(root);

        // These are the defaults used when the manifest has no visual section or omits a field:
        // Ken Burns on, sidebar drift off, backdrop position "50% 50%" and sidebar position "50%
        // 20%".
        string? backdrop = null;
        var backdropKenBurns = false;
        var bgPos = "50% 50%";
        string? sidebar = null;
        var sidebarDrift = false;
        var sidePos = "50% 20%";
        string? topbar = null;
        ThemeWatermarkSpec? wm = null;
        string? partName = null;
        var partColors = new List<string>();
        var vignettes = new Dictionary<string, ThemeVignetteSpec>(StringComparer.OrdinalIgnoreCase);

        // Each visual block is read only when it is a JSON object; blocks of any other kind are
        // ignored and leave the defaults. Asset names are stored as given and are not checked
        // against the assets found in the archive.
        if (root.TryGetProperty("visual", out var visualNode) && visualNode.ValueKind == JsonValueKind.Object)
        {
            if (visualNode.TryGetProperty("backdrop", out var backdropNode) && backdropNode.ValueKind == JsonValueKind.Object)
            {
                backdrop = TryGetString(backdropNode, "asset");
                backdropKenBurns = TryGetBool(backdropNode, "kenBurns", true);
                bgPos = TryGetString(backdropNode, "objectPosition", "50% 50%")!;
            }

            if (visualNode.TryGetProperty("sidebar", out var sidebarNode) && sidebarNode.ValueKind == JsonValueKind.Object)
            {
                sidebar = TryGetString(sidebarNode, "asset");
                sidebarDrift = TryGetBool(sidebarNode, "drift", false);
                sidePos = TryGetString(sidebarNode, "objectPosition", "50% 20%")!;
            }

            if (visualNode.TryGetProperty("topbar", out var topbarNode) && topbarNode.ValueKind == JsonValueKind.Object)
            {
                topbar = TryGetString(topbarNode, "asset");
            }

            if (visualNode.TryGetProperty("watermark", out var wmNode) && wmNode.ValueKind == JsonValueKind.Object)
            {
                // A watermark without a non-blank asset is dropped entirely, even if its other
                // fields are set. Otherwise each missing numeric, colour or flag field takes the
                // default shown.
                var asset = TryGetString(wmNode, "asset");
                if (!string.IsNullOrWhiteSpace(asset))
                {
                    wm = new ThemeWatermarkSpec
                    {
                        Asset = asset,
                        Width = TryGetDouble(wmNode, "width", 104d),
                        Right = TryGetDouble(wmNode, "right", 22d),
                        Bottom = TryGetDouble(wmNode, "bottom", 42d),
                        Opacity = TryGetDouble(wmNode, "opacity", 0.88),
                        GlowColor = TryGetString(wmNode, "glowColor", "#a78bfa")!,
                        GlowOpacity = TryGetDouble(wmNode, "glowOpacity", 0.45),
                        Breathe = TryGetBool(wmNode, "breathe", true),
                    };
                }
            }

            if (visualNode.TryGetProperty("particles", out var partNode) && partNode.ValueKind == JsonValueKind.Object)
            {
                partName = TryGetString(partNode, "preset");
                // Colours are trimmed and blank strings are skipped; they are not validated as
                // colour values here.
                if (partNode.TryGetProperty("colors", out var colArr) && colArr.ValueKind == JsonValueKind.Array)
                {
                    foreach (var item in colArr.EnumerateArray())
                    {
                        var s = item.GetString();
                        if (!string.IsNullOrWhiteSpace(s))
                        {
                            partColors.Add(s.Trim());
                        }
                    }
                }
            }

            if (visualNode.TryGetProperty("vignettes", out var vignetteSlotsNode) && vignetteSlotsNode.ValueKind == JsonValueKind.Object)
            {
                // Each object-valued property under vignettes becomes one slot, keyed
                // case-insensitively by its property name. Slots without a non-blank asset are
                // skipped, and a repeated slot name keeps the last one.
                foreach (var slotProp in vignetteSlotsNode.EnumerateObject())
                {
                    if (slotProp.Value.ValueKind == JsonValueKind.Object)
                    {
                        var asset = TryGetString(slotProp.Value, "asset");
                        if (!string.IsNullOrWhiteSpace(asset))
                        {
                            vignettes[slotProp.Name] = new ThemeVignetteSpec
                            {
                                Slot = slotProp.Name,
                                Asset = asset,
                                Height = TryGetDouble(slotProp.Value, "height", 50d),
                                Opacity = TryGetDouble(slotProp.Value, "opacity", 0.92),
                            };
                        }
                    }
                }
            }
        }

        // The returned pack holds everything in memory (asset bytes, preview bytes, manifest text
        // and parsed layout values), so the archive stream is not needed after this returns.
        return new LoadedThemePack
        {
            Summary = summary,
            RawManifestJson = metadataJsonText,
            BackdropAsset = backdrop,
            BackdropKenBurns = backdropKenBurns,
            BackdropObjectPosition = bgPos,
            SidebarAsset = sidebar,
            SidebarDrift = sidebarDrift,
            SidebarObjectPosition = sidePos,
            TopbarAsset = topbar,
            Watermark = wm,
            ParticlePreset = partName,
            ParticleColors = partColors,
            Vignettes = vignettes,
            Assets = assets,
            PreviewImageBytes = preview,
        };
    }

    private static void ValidatePackageMediaPolicy(JsonElement root)
    {
        // The policy is optional: a missing or non-object reduceMotion means no check. Each of the
        // two sections is likewise checked only if it is present.
        if (!root.TryGetProperty("reduceMotion", out var policy)
            || policy.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        ValidateStaticEndSteps(policy, "backdropAnimationFallback");
        ValidateStaticEndSteps(policy, "sidebarAnimationFallbackSteps");
    }

    private static void ValidateStaticEndSteps(JsonElement policy, string sectionKey)
    {
        if (!policy.TryGetProperty(sectionKey, out var section)
            || section.ValueKind != JsonValueKind.Object
            || !section.TryGetProperty("steps", out var steps)
            || steps.ValueKind != JsonValueKind.Array)
        {
            return;
        }

        // A present steps array must have at least two steps, and the first element of both the
        // first and the last step must be a string starting with "off" in any case. E.g.
        // [["off"],["pan"],["Off-hold"]] passes, while a one-step list or one ending in ["pan"]
        // throws. Middle steps are not inspected.
        var count = steps.GetArrayLength();
        if (count < 2)
        {
            throw new InvalidOperationException("Motion entry '" + sectionKey + "' must list at least two animation steps.");
        }

        var first = steps[0][0].GetString() ?? string.Empty;
        var last = steps[count - 1][0].GetString() ?? string.Empty;
        if (!first.StartsWith("off", StringComparison.OrdinalIgnoreCase)
            || !last.StartsWith("off", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Reduced-motion entry '" + sectionKey + "' must begin and end with a static animation step.");
        }
    }

    private static byte[] ReadZipEntry(ZipArchiveEntry entry, int maxBytes, ref int totalBytes)
    {
        // Counts bytes as they are actually decompressed, so the limits hold regardless of the
        // sizes the archive header declares.
        using var input = entry.Open();
        using var output = new MemoryStream();
        var buffer = new byte[16384];
        var entryBytes = 0;
        int read;
        while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
        {
            entryBytes += read;
            totalBytes += read;
            // Limits are checked after each 16 KB read and before the chunk is copied. They are
            // the per-entry cap from the caller and a 40 MB (41,943,040 bytes) total across every
            // entry read with the same counter. E.g. a manifest capped at 1 MB that inflates to
            // 1,048,577 bytes throws on the read that crosses the cap.
            if (entryBytes > maxBytes || totalBytes > 40 * 1024 * 1024)
            {
                throw new InvalidOperationException("A theme package entry exceeds the allowed uncompressed size.");
            }

            output.Write(buffer, 0, read);
        }

        return output.ToArray();
    }

    private static ThemePackSummary? TryBuildSummaryFromJson(JsonElement el, bool isExternal, string? externalFilePath, bool? detectedHasPreview = null)
    {
        if (el.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        // The manifest id goes through the same normalization as lookups, so "My Theme" is stored
        // as "my_theme". An id that normalizes to empty or default rejects the entry, as does a
        // missing or blank name.
        var id = NormalizePackId(TryGetString(el, "id") ?? string.Empty);
        if (string.IsNullOrEmpty(id) || id == "default")
        {
            return null;
        }

        var name = TryGetString(el, "name") ?? string.Empty;
        if (string.IsNullOrWhiteSpace(name))
        {
            return null;
        }

        // shortName falls back to the full name. Only a surface of "light" (after trimming, any
        // case) selects the light palette; anything else, including no value, counts as dark.
        var @short = TryGetString(el, "shortName") ?? name;
        var lightSurface = (TryGetString(el, "surface") ?? "dark").Trim().ToLowerInvariant() == "light";

        // tagBg may be one colour or a [start, end] pair. Its start also seeds the preview colours
        // that are not given explicitly.
        var (tgs, tge) = TryBadgeStrings(el, "tagBg", "#7c5cff");
        var preview = BuildPreviewSpec(el, lightSurface, tgs);

        // Each tier badge has a light and a dark default, chosen by the surface. tierBadges
        // entries override them tier by tier and field by field.
        var systemBadge = lightSurface
            ? new ThemeTierBadgeSpec
            {
                BgHex = "#e5e7eb",
                FgHex = "#374151",
            }
            : new ThemeTierBadgeSpec
            {
                BgHex = "#3a3f4b",
                FgHex = "#e5e7eb",
            };
        var dictBadge = lightSurface
            ? new ThemeTierBadgeSpec
            {
                BgHex = "#dbeafe",
                FgHex = "#1e40af",
            }
            : new ThemeTierBadgeSpec
            {
                BgHex = "#1e3a5f",
                FgHex = "#93c5fd",
            };
        var tmBadge = lightSurface
            ? new ThemeTierBadgeSpec
            {
                BgHex = "#ede9fe",
                FgHex = "#5b21b6",
            }
            : new ThemeTierBadgeSpec
            {
                BgHex = "#3b2f5c",
                FgHex = "#c4b5fd",
            };
        var aiBadge = lightSurface
            ? new ThemeTierBadgeSpec
            {
                BgHex = "#dcfce7",
                FgHex = "#166534",
            }
            : new ThemeTierBadgeSpec
            {
                BgHex = "#14532d",
                FgHex = "#86efac",
            };

        if (el.TryGetProperty("tierBadges", out var badgesSection) && badgesSection.ValueKind == JsonValueKind.Object)
        {
            systemBadge = ParseTier(badgesSection, "system", systemBadge);
            dictBadge = ParseTier(badgesSection, "dict", dictBadge);
            tmBadge = ParseTier(badgesSection, "tm", tmBadge);
            aiBadge = ParseTier(badgesSection, "ai", aiBadge);
        }

        // sortOrder defaults to 100 and is truncated toward zero by the cast, so 2.9 sorts as 2.
        // HasPreviewImage uses the archive-derived value when one is passed; otherwise, as for
        // registry entries, it reads the manifest's hasPreviewImage flag. Optional texts fall back
        // to generic wording, and the tag falls back to "Built-in" or "Custom skin".
        return new ThemePackSummary
        {
            Id = id,
            Name = name,
            ShortName = @short,
            ActivateMessage = TryGetString(el, "activateMessage") ?? string.Concat("Theme switched to \"", name, "\". Enjoy the new look of the app."),
            Tag = TryGetString(el, "tag")
                              ?? (isExternal ? "Custom skin" : "Built-in"),
            TagStart = tgs,
            TagEnd = tge,
            Description = TryGetString(el, "description")
                          ?? "A visual theme for the translator's user interface.",
            IsLightSurface = lightSurface,
            SortOrder = (int)TryGetDouble(el, "sortOrder", 100d),
            IsExternal = isExternal,
            HasPreviewImage = detectedHasPreview ?? TryGetBool(el, "hasPreviewImage", false),
            ExternalFilePath = externalFilePath,
            Preview = preview,
            SystemBadge = systemBadge,
            DictBadge = dictBadge,
            TmBadge = tmBadge,
            AiBadge = aiBadge,
        };
    }

    private static ThemePreviewSpec BuildPreviewSpec(JsonElement el, bool lightSurface, string tgs)
    {
        // Base colours for the canvas, cards, sidebar and brand bar depend only on the surface.
        var cx = lightSurface ? "#f6f7fb" : "#0f1117";
        var card = lightSurface ? "#ffffffcc" : "#1a1d27cc";
        var sb = lightSurface ? "#ffffffe6" : "#141722e6";
        var brand = lightSurface ? "#5b3fd6" : "#7c5cff";

        // Without a preview object, every accent field takes the tag start colour and gradients
        // collapse to that one colour. Fields not set here keep whatever ThemePreviewSpec
        // initialises them to.
        if (!el.TryGetProperty("preview", out var prevNode) || prevNode.ValueKind != JsonValueKind.Object)
        {
            return new ThemePreviewSpec
            {
                BorderColor = tgs,
                CanvasBg = cx,
                SidebarBg = sb,
                DotColor = tgs,
                BrandBar = brand,
                NavActiveBorder = tgs,
                CtaStart = tgs,
                CtaEnd = tgs,
                CardBg = card,
                InputBorder = tgs,
                ToggleBg = tgs,
                ActiveBadgeStart = tgs,
                ActiveBadgeEnd = tgs,
            };
        }

        // With a preview object, ctaBg falls back to the tag start for both ends, not to the tag
        // end. Its start then becomes the fallback for pills, the active badge and other accents,
        // while borderColor still falls back to the tag start. E.g. tagBg ["#7c5cff","#22c55e"]
        // with ctaBg "#ff0000" gives pills and toggle "#ff0000" but a "#7c5cff" border.
        var (tgsNew, ctaEnd) = TryBadgeStrings(prevNode, "ctaBg", tgs);
        var (pillStart, pillEnd) = TryBadgeStrings(prevNode, "pillBg", tgsNew);
        var (badgeStart, badgeEnd) = TryBadgeStrings(prevNode, "activeBadgeBg", tgsNew);

        return new ThemePreviewSpec
        {
            BorderRadius = TryGetDouble(prevNode, "borderRadius", 6d),
            BorderColor = TryGetString(prevNode, "borderColor", tgs)!,
            CanvasBg = TryGetString(prevNode, "canvasBg", cx)!,
            SidebarBg = TryGetString(prevNode, "sidebarBg", sb)!,
            SidebarBorder = TryGetString(prevNode, "sidebarBorder", "#ffffff14")!,
            DotColor = TryGetString(prevNode, "dotColor", tgsNew)!,
            BrandBar = TryGetString(prevNode, "brandBar", brand)!,
            NavActiveBg = TryGetString(prevNode, "navActiveBg", "#ffffff1a")!,
            NavActiveBorder = TryGetString(prevNode, "navActiveBorder", tgsNew)!,
            NavActiveBar = TryGetString(prevNode, "navActiveBar", brand)!,
            NavIdle1 = TryGetString(prevNode, "navIdle1", "#ffffff26")!,
            NavIdle2 = TryGetString(prevNode, "navIdle2", "#ffffff1f")!,
            StatusDot = TryGetString(prevNode, "statusDot", "#22c55e")!,
            StatusBar = TryGetString(prevNode, "statusBar", "#94a3b8")!,
            CtaStart = tgsNew,
            CtaEnd = ctaEnd,
            CtaBar = TryGetString(prevNode, "ctaBar", "#ffffff")!,
            SecBtnBg = TryGetString(prevNode, "secBtnBg", card)!,
            SecBtn1Border = TryGetString(prevNode, "secBtn1Border", "#ffffff33")!,
            SecBtn2Border = TryGetString(prevNode, "secBtn2Border", "#ffffff33")!,
            CardBg = TryGetString(prevNode, "cardBg", card)!,
            CardBorder = TryGetString(prevNode, "cardBorder", "#ffffff24")!,
            InputBg = TryGetString(prevNode, "inputBg", card)!,
            InputBorder = TryGetString(prevNode, "inputBorder", tgsNew)!,
            ToggleBg = TryGetString(prevNode, "toggleBg", tgsNew)!,
            PillStart = pillStart,
            PillEnd = pillEnd,
            SubRowBg = TryGetString(prevNode, "subRowBg", cx)!,
            SubRowBorder = TryGetString(prevNode, "subRowBorder", "#ffffff1f")!,
            SubAccent = TryGetString(prevNode, "subAccent", tgsNew)!,
            SubText = TryGetString(prevNode, "subText", "#ffffffb3")!,
            ActiveBadgeStart = badgeStart,
            ActiveBadgeEnd = badgeEnd,
            ActiveBadgeFg = TryGetString(prevNode, "activeBadgeFg", "#ffffff")!,
        };
    }

    private static ThemeTierBadgeSpec ParseTier(JsonElement section, string tier, ThemeTierBadgeSpec fallback)
    {
        // A tier entry that is missing or not an object keeps the default badge. Within an object,
        // bg and fg fall back separately, so giving only fg keeps the default background.
        if (!section.TryGetProperty(tier, out var node) || node.ValueKind != JsonValueKind.Object)
        {
            return fallback;
        }

        return new ThemeTierBadgeSpec
        {
            BgHex = TryGetString(node, "bg", fallback.BgHex)!,
            FgHex = TryGetString(node, "fg", fallback.FgHex)!,
        };
    }

    /// <summary>Parse start/end colors from a color field. Supports a string (single color) and an array [start,end] (gradient). If missing, returns fallback twice.</summary>
    private static (string Start, string End) TryBadgeStrings(JsonElement el, string prop, string fallback)
    {
        if (!el.TryGetProperty(prop, out var node))
        {
            return (fallback, fallback);
        }

        if (node.ValueKind == JsonValueKind.String)
        {
            var s = node.GetString() ?? fallback;
            return (s, s);
        }

        // Any value other than a string or a non-empty array, such as a number, yields the
        // fallback twice.
        if (node.ValueKind != JsonValueKind.Array || node.GetArrayLength() < 1)
        {
            return (fallback, fallback);
        }

        // Only the first two elements are read. ["#111"] gives ("#111","#111"),
        // ["#111","#222","#333"] gives ("#111","#222"), and a JSON null second element repeats the
        // start.
        var first = node[0];
        var start = first.GetString() ?? fallback;
        var end = node.GetArrayLength() >= 2
            ? node[1].GetString() ?? start
            : start;
        return (start, end);
    }

    private static string? TryGetString(JsonElement el, string propName, string? defaultIfMissing = null)
    {
        // Only string values count. A property that is a number, null or anything else returns the
        // default, so "surface": 1 is treated as missing.
        if (el.TryGetProperty(propName, out var node) && node.ValueKind == JsonValueKind.String)
        {
            return node.GetString() ?? defaultIfMissing;
        }

        return defaultIfMissing;
    }

    private static double TryGetDouble(JsonElement el, string propName, double fallback)
    {
        // Only JSON numbers count; "12" written as a string falls back to the default.
        if (el.TryGetProperty(propName, out var node)
            && node.ValueKind == JsonValueKind.Number
            && node.TryGetDouble(out var parsed))
        {
            return parsed;
        }

        return fallback;
    }

    private static bool TryGetBool(JsonElement el, string propName, bool fallback)
    {
        // Only the literals true and false count; the string "true", the number 1 or null all
        // leave the fallback.
        if (el.TryGetProperty(propName, out var node))
        {
            if (node.ValueKind == JsonValueKind.True)
            {
                return true;
            }

            if (node.ValueKind == JsonValueKind.False)
            {
                return false;
            }
        }

        return fallback;
    }
}
