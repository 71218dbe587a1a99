/*
 * Builds a model manifest of a version string and three model files, either from built-in defaults
 * or from JSON laid over those defaults. ParseManifest starts from DefaultManifest, and
 * ReadManifest and ReadModelFile replace a field only when the JSON gives a usable value. A
 * missing, mistyped, blank, non-HTTPS or malformed entry keeps its default instead of failing.
 */
using System;
using System.Text.Json;
using DictionaryCatalog;
using Support;

namespace PronounGuides;

public static class ManifestParser
{
    /// <summary>
    /// Each ModelFile takes file name, download URL, size in bytes and SHA-256 in that order,
    /// matching how ReadModelFile builds one.
    /// </summary>
    public static ModelManifest DefaultManifest()
    {
        return new ModelManifest(HashHelper.LookupString(3403, 85711, 10, -2095859723), new ModelFile(HashHelper.LookupString(3369, 84473, 25, -2068213609), HashHelper.LookupString(3404, 85721, 103, -705090497), 187917664L, HashHelper.LookupString(3383, 84791, 64, -113450203)), new ModelFile(HashHelper.LookupString(3405, 85824, 23, -249075681), HashHelper.LookupString(3406, 85847, 101, -1051554597), 75620L, HashHelper.LookupString(3407, 85948, 64, -1870976759)), new ModelFile(HashHelper.LookupString(3371, 84504, 11, -257159383), HashHelper.LookupString(3408, 86012, 89, -1478557353), 62829820L, HashHelper.LookupString(3409, 86101, 64, -885289739)));
    }

    public static ModelManifest ParseManifest(string json)
    {
        ModelManifest @default = DefaultManifest();
        // Null, empty or whitespace-only input returns the defaults without parsing; other
        // malformed JSON is not caught here, so JsonDocument.Parse throws.
        if (string.IsNullOrWhiteSpace(json))
        {
            return @default;
        }
        using JsonDocument jsonDocument = JsonDocument.Parse(json);
        return ReadManifest(jsonDocument.RootElement, @default);
    }

    private static ModelManifest ReadManifest(JsonElement root, ModelManifest defaults)
    {
        // If the nested object is absent or of another JSON kind, the whole defaults come back,
        // including the default version even if the root holds one.
        if (root.TryGetProperty(HashHelper.LookupString(3412, 86175, 12, -1305595667), out var element) && element.ValueKind == JsonValueKind.Object)
        {
            ModelFile component = ReadModelFile(element, HashHelper.LookupString(1649, 49183, 5, -1104976903), defaults.Model);
            ModelFile component2 = ReadModelFile(element, HashHelper.LookupString(3370, 84498, 6, -1084232059), defaults.Voices);
            ModelFile component3 = ReadModelFile(element, HashHelper.LookupString(3411, 86172, 3, -1612688129), defaults.G2p);
            // The version is read from the root element, not from the nested object.
            string text = ReadString(root, HashHelper.LookupString(3410, 86165, 7, -2130319353), defaults.Version);
            return new ModelManifest(text, component, component2, component3);
        }
        return defaults;
    }

    private static ModelFile ReadModelFile(JsonElement component, string name, ModelFile fallback)
    {
        if (!component.TryGetProperty(name, out var element) || element.ValueKind != JsonValueKind.Object)
        {
            return fallback;
        }
        string text = ReadString(element, HashHelper.LookupString(3413, 86187, 4, -1743385861), fallback.FileName);
        string text2 = ReadString(element, HashHelper.LookupString(3414, 86191, 3, -1291476075), fallback.DownloadUrl);
        if (!IsAllowedUrl(text2))
        {
            text2 = fallback.DownloadUrl;
        }
        // Size must be a JSON number that fits in a long and is not negative: 0 is kept, while -1
        // or 1.5 revert to the default size.
        long num = ((!element.TryGetProperty(HashHelper.LookupString(3415, 86194, 10, -1041996035), out var element2) || element2.ValueKind != JsonValueKind.Number || !element2.TryGetInt64(out var result) || result < 0) ? fallback.SizeBytes : result);
        string text3 = ReadString(element, HashHelper.LookupString(3416, 86204, 6, -1347571241), fallback.Sha256);
        // An upper-case 64-digit checksum is accepted and stored in lower case; the fallback
        // checksum is used as given.
        string sha = (IsSha256Hex(text3) ? text3.ToLowerInvariant() : fallback.Sha256);
        return new ModelFile(text, text2, num, sha);
    }

    public static bool IsAllowedUrl(string downloadUrl)
    {
        if (string.IsNullOrWhiteSpace(downloadUrl) || !Uri.TryCreate(downloadUrl.Trim(), UriKind.Absolute, out var result))
        {
            return false;
        }
        if (!string.Equals(result.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        if (result.IsLoopback)
        {
            return false;
        }
        return !string.IsNullOrWhiteSpace(result.Host);
    }

    public static bool IsSha256Hex(string value)
    {
        // Requires exactly 64 characters, each an ASCII hex digit in either case.
        if (string.IsNullOrEmpty(value) || value.Length != 64)
        {
            return false;
        }
        for (int i = 0; i < value.Length; i++)
        {
            char c = value[i];
            if ((c < '0' || c > '9') && (c < 'a' || c > 'f') && (c < 'A' || c > 'F'))
            {
                return false;
            }
        }
        return true;
    }

    public static string DescribeStatus(bool hadTrailingSilence, double thresholdDb)
    {
        if (hadTrailingSilence)
        {
            return HashHelper.LookupString(3417, 86210, 160, -738749203);
        }
        return HashHelper.LookupString(3418, 86370, 165, -1148330841);
    }

    private static string ReadString(JsonElement element, string name, string value)
    {
        if (!element.TryGetProperty(name, out var element2) || element2.ValueKind != JsonValueKind.String)
        {
            return value;
        }
        // GetString can return null; a null value, a value that is blank after trimming, or a
        // non-string such as a number all yield the given default.
        string text = element2.GetString()?.Trim();
        if (!string.IsNullOrEmpty(text))
        {
            return text;
        }
        return value;
    }
}
