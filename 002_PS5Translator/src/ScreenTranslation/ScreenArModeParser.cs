/*
 * Builds a readable text for a Screen AR operation mode and reads a mode back from loosely shaped
 * JSON. Both paths clamp numbers through NormalizeOperationMode, so any integer outside 1..3
 * becomes 0. ParseModeJson checks four properties in a fixed order and returns at the first one
 * that settles the mode. It falls back to Idle on blank text, non-object JSON, parse errors or no
 * match. The word parser accepts the same looked-up strings that DescribeMode prints for modes
 * 1–3, plus extra aliases.
 */
using System.Text.Json;
using PS5Translator.Core.Modules.ScreenAr;
using Support;

namespace ScreenTranslation;

public static class ScreenArModeParser
{
    public static string DescribeMode(ScreenArOperationMode mode)
    {
        // Clamping first keeps the name and the printed number in step: a mode cast from 7 prints
        // as 0 with the fallback name.
        var n = NormalizeOperationMode((int)mode);
        var name = n switch
        {
            1 => HashHelper.LookupString(4074, 101278, 9, -1477561461),
            2 => HashHelper.LookupString(4075, 101287, 9, -1216742551),
            3 => HashHelper.LookupString(4076, 101296, 14, -45197583),
            _ => HashHelper.LookupString(3692, 95038, 3, -146340949),
        };
        var state = n != 0
            ? HashHelper.LookupString(445, 8920, 4, -127585109)
            : HashHelper.LookupString(444, 8915, 5, -1586511893);
        return $"{HashHelper.LookupString(4073, 101266, 12, -1028870993)}{name}{HashHelper.LookupString(4078, 101323, 20, -1032801483)}{n}{HashHelper.LookupString(4077, 101310, 13, -1990283167)}{state}{HashHelper.LookupString(2238, 56975, 1, -1306101153)}";
    }

    public static ScreenArOperationMode ParseModeJson(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return ScreenArOperationMode.Idle;
        }

        try
        {
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return ScreenArOperationMode.Idle;
            }

            // A boolean true here wins over every later property; false or a non-boolean value
            // moves on to the next check.
            if (root.TryGetProperty(HashHelper.LookupString(4079, 101343, 15, -583512565), out var fullEl)
                && fullEl.ValueKind == JsonValueKind.True)
            {
                return ScreenArOperationMode.Render;
            }

            // Numbers are clamped, so 2 stays 2 and 9 becomes 0; a fractional value fails
            // TryGetInt32 and falls through to the next property.
            if (root.TryGetProperty(HashHelper.LookupString(4080, 101358, 8, -1113203985), out var opEl)
                && opEl.ValueKind == JsonValueKind.Number
                && opEl.TryGetInt32(out var n))
            {
                return (ScreenArOperationMode)NormalizeOperationMode(n);
            }

            if (root.TryGetProperty(HashHelper.LookupString(4081, 101366, 8, -1787650949), out var opNameEl)
                && opNameEl.ValueKind == JsonValueKind.String)
            {
                // A string here is returned as parsed even when it matches no word, so the fourth
                // property is never consulted.
                return ParseOperationModeFromWordString(opNameEl.GetString());
            }

            if (root.TryGetProperty(HashHelper.LookupString(4082, 101374, 4, -1701818177), out var modEl))
            {
                if (modEl.ValueKind == JsonValueKind.String)
                {
                    var parsed = ParseOperationModeFromWordString(modEl.GetString());
                    // The fourth property counts only when it yields a non-default mode; otherwise
                    // control falls through to Idle.
                    if (parsed != default(ScreenArOperationMode))
                    {
                        return parsed;
                    }
                }
            }
        }
        catch
        {
            // 非 JSON 或格式异常时回退。
        }

        return ScreenArOperationMode.Idle;
    }

    private static int NormalizeOperationMode(int value)
    {
        return value is >= 1 and <= 3 ? value : 0;
    }

    private static ScreenArOperationMode ParseOperationModeFromWordString(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return ScreenArOperationMode.Idle;
        }

        // Trimming and invariant lowercasing let padded or upper-case input match the lookups,
        // which are compared with ordinal equality.
        var t = raw.Trim().ToLowerInvariant();
        if (t == HashHelper.LookupString(4074, 101278, 9, -1477561461)
            || t == HashHelper.LookupString(4083, 101378, 8, -970540715))
        {
            return ScreenArOperationMode.Scan;
        }

        if (t == HashHelper.LookupString(4075, 101287, 9, -1216742551)
            || t == HashHelper.LookupString(4084, 101386, 8, -1766439001))
        {
            return ScreenArOperationMode.Render;
        }

        if (t == HashHelper.LookupString(4076, 101296, 14, -45197583)
            || t == HashHelper.LookupString(4085, 101394, 12, -1357042595)
            || t == HashHelper.LookupString(4086, 101406, 10, -1105253439))
        {
            return ScreenArOperationMode.Calibrate;
        }

        return ScreenArOperationMode.Idle;
    }
}
