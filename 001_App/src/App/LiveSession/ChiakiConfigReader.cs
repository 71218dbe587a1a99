using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using PS5Translator.Core.RemotePlay;

namespace App.LiveSession;

/// <summary>
/// Reads the consoles registered in the Chiaki desktop client's settings file (Qt INI format):
/// the [registered_hosts] array (server_nickname, target, server_mac, rp_regist_key, rp_key) and,
/// for their addresses, the [manual_hosts] array (host, registered_mac).
/// </summary>
internal static class ChiakiConfigReader
{
    /// <summary>Targets from this value up are PS5 consoles, below it PS4.</summary>
    private const int FirstPs5Target = 1000000;

    /// <summary>The settings file; settable so another location can be read.</summary>
    public static string ConfigPath { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Chiaki", "Chiaki.ini");

    /// <summary>
    /// The registered consoles in file order; empty when the file is missing or unreadable.
    /// Entries without both keys are skipped.
    /// </summary>
    public static IReadOnlyList<ChiakiRegisteredConsole> ReadRegisteredConsoles()
    {
        Dictionary<string, Dictionary<string, string>> sections;
        try
        {
            if (string.IsNullOrWhiteSpace(ConfigPath) || !File.Exists(ConfigPath))
            {
                return Array.Empty<ChiakiRegisteredConsole>();
            }

            sections = ReadIni(File.ReadAllLines(ConfigPath, Encoding.UTF8));
        }
        catch (IOException)
        {
            return Array.Empty<ChiakiRegisteredConsole>();
        }
        catch (UnauthorizedAccessException)
        {
            return Array.Empty<ChiakiRegisteredConsole>();
        }

        // Manual hosts give the address of a registered console, matched by its MAC.
        Dictionary<string, string> addressByMac = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (Dictionary<string, string> manual in ReadArray(sections, "manual_hosts"))
        {
            string mac = ToMacHex(manual, "registered_mac");
            if (mac.Length > 0 && manual.TryGetValue("host", out string? host) && !string.IsNullOrWhiteSpace(host))
            {
                addressByMac.TryAdd(mac, Unescape(host).Trim());
            }
        }

        List<ChiakiRegisteredConsole> result = new List<ChiakiRegisteredConsole>();
        foreach (Dictionary<string, string> entry in ReadArray(sections, "registered_hosts"))
        {
            byte[]? registKey = entry.TryGetValue("rp_regist_key", out string? regist) ? ToByteArray(regist) : null;
            byte[]? morningKey = entry.TryGetValue("rp_key", out string? morning) ? ToByteArray(morning) : null;
            if (registKey == null || morningKey == null)
            {
                continue;
            }

            string mac = ToMacHex(entry, "server_mac");
            int target = entry.TryGetValue("target", out string? targetText) && int.TryParse(Unescape(targetText).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed) ? parsed : FirstPs5Target;
            string name = entry.TryGetValue("server_nickname", out string? nickname) ? Unescape(nickname).Trim() : string.Empty;
            string address = mac.Length > 0 && addressByMac.TryGetValue(mac, out string? known) ? known : string.Empty;
            result.Add(new ChiakiRegisteredConsole(name, address, target >= FirstPs5Target, mac, registKey, morningKey, null!, "chiaki"));
        }

        return result;
    }

    /// <summary>Sections by name, each a key/value map; keys keep their "N\" array prefix.</summary>
    private static Dictionary<string, Dictionary<string, string>> ReadIni(IEnumerable<string> lines)
    {
        Dictionary<string, Dictionary<string, string>> sections = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string> current = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        sections["General"] = current;
        foreach (string raw in lines)
        {
            string line = raw.Trim();
            if (line.Length == 0 || line[0] == ';' || line[0] == '#')
            {
                continue;
            }

            if (line[0] == '[' && line[^1] == ']')
            {
                string name = line.Substring(1, line.Length - 2).Trim();
                if (!sections.TryGetValue(name, out current!))
                {
                    current = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    sections[name] = current;
                }

                continue;
            }

            int equals = line.IndexOf('=');
            if (equals > 0)
            {
                current[line.Substring(0, equals).Trim().Replace('/', '\\')] = line.Substring(equals + 1).Trim();
            }
        }

        return sections;
    }

    /// <summary>The entries 1..size of a Qt settings array, each with its "N\" prefix removed.</summary>
    private static IEnumerable<Dictionary<string, string>> ReadArray(Dictionary<string, Dictionary<string, string>> sections, string name)
    {
        if (!sections.TryGetValue(name, out Dictionary<string, string>? section)
            || !section.TryGetValue("size", out string? sizeText)
            || !int.TryParse(sizeText, NumberStyles.Integer, CultureInfo.InvariantCulture, out int size))
        {
            yield break;
        }

        for (int i = 1; i <= size; i++)
        {
            string prefix = i.ToString(CultureInfo.InvariantCulture) + "\\";
            yield return section.Where(pair => pair.Key.StartsWith(prefix, StringComparison.Ordinal))
                .ToDictionary(pair => pair.Key.Substring(prefix.Length), pair => pair.Value, StringComparer.OrdinalIgnoreCase);
        }
    }

    private static string ToMacHex(Dictionary<string, string> entry, string key)
    {
        byte[]? bytes = entry.TryGetValue(key, out string? value) ? ToByteArray(value) : null;
        return bytes != null && bytes.Length == 6 ? Convert.ToHexString(bytes) : string.Empty;
    }

    /// <summary>The bytes of an "@ByteArray(...)" value; null for any other value.</summary>
    private static byte[]? ToByteArray(string value)
    {
        string text = Unescape(value);
        const string prefix = "@ByteArray(";
        if (!text.StartsWith(prefix, StringComparison.Ordinal) || !text.EndsWith(")", StringComparison.Ordinal))
        {
            return null;
        }

        string inner = text.Substring(prefix.Length, text.Length - prefix.Length - 1);
        return inner.Select(c => (byte)c).ToArray();
    }

    /// <summary>
    /// Undoes Qt's INI escaping: surrounding quotes, \a \b \f \n \r \t \v, \xHH... (greedy hex),
    /// octal \0NN and escaped punctuation.
    /// </summary>
    private static string Unescape(string value)
    {
        StringBuilder builder = new StringBuilder(value.Length);
        for (int i = 0; i < value.Length; i++)
        {
            char ch = value[i];
            if (ch == '"')
            {
                continue;
            }

            if (ch != '\\' || i + 1 >= value.Length)
            {
                builder.Append(ch);
                continue;
            }

            char next = value[++i];
            switch (next)
            {
                case 'a': builder.Append('\a'); break;
                case 'b': builder.Append('\b'); break;
                case 'f': builder.Append('\f'); break;
                case 'n': builder.Append('\n'); break;
                case 'r': builder.Append('\r'); break;
                case 't': builder.Append('\t'); break;
                case 'v': builder.Append('\v'); break;
                case 'x':
                {
                    int code = 0;
                    while (i + 1 < value.Length && Uri.IsHexDigit(value[i + 1]))
                    {
                        code = (code << 4) + Convert.ToInt32(value[++i].ToString(), 16);
                    }

                    builder.Append((char)code);
                    break;
                }
                default:
                    if (next >= '0' && next <= '7')
                    {
                        int code = next - '0';
                        int digits = 1;
                        while (digits < 3 && i + 1 < value.Length && value[i + 1] >= '0' && value[i + 1] <= '7')
                        {
                            code = (code << 3) + (value[++i] - '0');
                            digits++;
                        }

                        builder.Append((char)code);
                    }
                    else
                    {
                        builder.Append(next);
                    }

                    break;
            }
        }

        return builder.ToString();
    }
}
