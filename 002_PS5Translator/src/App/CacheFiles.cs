using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using DictionaryCatalog;

namespace App;

/// <summary>
/// Dictionary files on disk and their unpacked cache copies. A gzip-compressed database
/// ("name.db.gz") is unpacked once into the cache folder and opened from there; an HPAK archive
/// is unsealed only with a pack key from EntitlementManager; anything else is opened in place.
/// </summary>
public static class CacheFiles
{
    private const string GzipSuffix = ".gz";
    private const string HpakSuffix = ".hpak";

    /// <summary>Default cache folder when the caller names none.</summary>
    public static string DefaultCacheDirectory =>
        Path.Combine(Path.GetTempPath(), "PS5Translator", "dictionary-cache");

    /// <summary>
    /// A gzip-compressed database ("*.gz"), but not a sealed HPAK archive ("*.hpak.gz").
    /// </summary>
    public static bool IsEncodedPack(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !path.EndsWith(GzipSuffix, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return !path.EndsWith(HpakSuffix + GzipSuffix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The file name without its pack extensions: "dir/foo.db.gz" and "foo.hpak" both give "foo".
    /// </summary>
    public static string GetPackBaseName(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return string.Empty;
        }

        string name = Path.GetFileName(path.Trim());
        if (name.EndsWith(GzipSuffix, StringComparison.OrdinalIgnoreCase))
        {
            name = name[..^GzipSuffix.Length];
        }

        return Path.GetFileNameWithoutExtension(name);
    }

    /// <summary>
    /// The path a catalog reader should open, or null when the file cannot be made readable: a
    /// compressed database gives its unpacked cache copy, an HPAK archive its unsealed copy (needs a
    /// pack key), anything else itself.
    /// </summary>
    public static string? ResolveCachedPath(string path, string? cacheDirectory)
    {
        try
        {
            return ResolveCachedFile(path, cacheDirectory);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Like ResolveCachedPath, but throws when the file cannot be made readable.</summary>
    public static string ResolveCachedFile(string path, string? cacheDirectory)
    {
        string resolved = ResolveCacheEntry(path, cacheDirectory, out byte[]? key, out _);
        return ClearAndReturn(key, resolved);
    }

    /// <summary>
    /// Resolves the database to open. For an unsealed HPAK copy, payloadKey is the device key the
    /// copy is encrypted with and targetOffset the pack key version; otherwise payloadKey is null
    /// and targetOffset 0. An HPAK archive without an entitlement throws UnauthorizedAccessException.
    /// </summary>
    public static string ResolveCacheEntry(string path, string? cacheDirectory, out byte[]? payloadKey, out int targetOffset)
    {
        payloadKey = null;
        targetOffset = 0;
        string fullPath = Path.GetFullPath(path);
        if (HpakFile.IsHpakFile(fullPath))
        {
            return UnsealHpak(fullPath, cacheDirectory, out payloadKey, out targetOffset);
        }

        if (!IsEncodedPack(fullPath))
        {
            return fullPath;
        }

        string cachePath = BuildCachePath(fullPath, cacheDirectory, ".db");
        if (!File.Exists(cachePath))
        {
            string tempPath = $"{cachePath}.{Guid.NewGuid():N}.tmp";
            try
            {
                using (var input = File.OpenRead(fullPath))
                using (var gzip = new GZipStream(input, CompressionMode.Decompress))
                using (var output = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    gzip.CopyTo(output);
                }

                File.Move(tempPath, cachePath, overwrite: true);
            }
            finally
            {
                try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
            }
        }

        return cachePath;
    }

    private static string UnsealHpak(string fullPath, string? cacheDirectory, out byte[]? payloadKey, out int targetOffset)
    {
        payloadKey = null;
        var meta = HpakFile.ReadMetadata(fullPath)
            ?? throw new InvalidDataException("The dictionary archive header could not be read.");
        targetOffset = Math.Max(0, meta.PackTier);
        if (!EntitlementManager.TryGetPackKey(targetOffset, out byte[] packDek, null))
        {
            throw new UnauthorizedAccessException("This dictionary archive needs an active entitlement.");
        }

        byte[] deviceKey = EntitlementManager.DeriveStorageKey();
        try
        {
            string cachePath = BuildCachePath(fullPath, cacheDirectory, ".sqlite");
            if (!File.Exists(cachePath))
            {
                HpakFile.DecryptToFile(fullPath, cachePath, packDek, deviceKey);
            }

            payloadKey = deviceKey;
            return cachePath;
        }
        catch
        {
            CryptographicOperations.ZeroMemory(deviceKey);
            throw;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(packDek);
        }
    }

    /// <summary>
    /// The cache name carries a hash of the source path, size and write time, so a replaced
    /// source file gets a fresh copy.
    /// </summary>
    private static string BuildCachePath(string fullPath, string? cacheDirectory, string extension)
    {
        string directory = string.IsNullOrWhiteSpace(cacheDirectory) ? DefaultCacheDirectory : cacheDirectory;
        Directory.CreateDirectory(directory);
        var info = new FileInfo(fullPath);
        string identity = $"{fullPath}|{info.Length}|{info.LastWriteTimeUtc.Ticks}";
        string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(identity)).AsSpan(0, 8)).ToLowerInvariant();
        return Path.Combine(directory, $"{GetPackBaseName(fullPath)}-{hash}{extension}");
    }

    private static string ClearAndReturn(byte[]? key, string value)
    {
        if (key != null)
        {
            CryptographicOperations.ZeroMemory(key);
        }

        return value;
    }
}
