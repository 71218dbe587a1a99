/*
 * Defines an immutable hotkey value made of modifier flags plus a key token, and translates it
 * between persisted text, on-screen labels and the native codes that Win32 RegisterHotKey and
 * Carbon RegisterEventHotKey expect. One static table of key specs drives everything: it is
 * indexed once into a case-insensitive lookup that also holds display labels and alias spellings.
 * TryParse resolves user or stored text through that lookup into a binding with the canonical
 * token. ToCanonicalString writes it back in a fixed modifier order, so parse and print
 * round-trip. NormalizePersistedSpec and FormatSpecForDisplay wrap the parse for settings loading
 * and UI display, falling back to a default or a disabled text.
 */
using System;
using System.Collections.Generic;

namespace PS5Translator.Core.Input;

/// <summary>
/// Platform-agnostic hotkey binding model: a modifier set plus a canonical key
/// token, with mappings to Win32 virtual keys and macOS Carbon key codes.
///
/// Token vocabulary:
///   <c>F1</c>..<c>F12</c>, <c>A</c>..<c>Z</c>, <c>0</c>..<c>9</c>,
///   <c>Space</c>, <c>Tab</c>, <c>Left</c>, <c>Right</c>, <c>Up</c>,
///   <c>Down</c>, <c>Home</c>, <c>End</c>, <c>Insert</c>, <c>Delete</c>,
///   <c>PageUp</c>, <c>PageDown</c>, <c>Num0</c>..<c>Num9</c>,
///   <c>Minus</c>, <c>Equals</c>, <c>LeftBracket</c>, <c>RightBracket</c>,
///   <c>Grave</c>.
/// </summary>
public sealed record HotkeyBinding(HotkeyModifiers Modifiers, string KeyToken)
{
    /// <summary>
    /// Preset binding for Alt+R; every preset here is built directly with a canonical token and
    /// skips TryParse validation.
    /// </summary>
    public static readonly HotkeyBinding ControlOnlyBinding = new(HotkeyModifiers.Alt, "R");

    /// <summary>
    /// Preset binding for F8 with no modifier, which is legal because F-keys set
    /// AllowWithoutModifier in the key table.
    /// </summary>
    public static readonly HotkeyBinding NoModifierBinding = new(HotkeyModifiers.None, "F8");

    /// <summary>
    /// Preset binding for Alt+D.
    /// </summary>
    public static readonly HotkeyBinding ControlBinding = new(HotkeyModifiers.Alt, "D");

    /// <summary>
    /// The window's three default hotkey specs (select ROI, menu translate, quick ROI translate):
    /// F1, F2 and F11.
    /// </summary>
    public const string DefaultScreenshotMenuSpec = "F1";

    public const string DefaultMenuTranslateSpec = "F2";

    public const string DefaultQuickTranslateSpec = "F11";

    /// <summary>
    /// One row of the key table: canonical token for persistence, label for UI, both native codes,
    /// and whether the key may be bound with no modifier at all.
    /// </summary>
    private sealed record KeySpec(
        string CanonicalToken,
        string DisplayLabel,
        uint Win32Vk,
        uint MacCarbonKeyCode,
        bool AllowWithoutModifier);

    /// <summary>
    /// Letters and digits reuse their uppercase ASCII value as the Win32 virtual key, which matches
    /// the Win32 VK layout for A–Z and 0–9. Carbon codes follow the physical ANSI layout, so they
    /// are not sequential. AllowWithoutModifier is true only for F-keys, the
    /// Insert/Delete/Home/End/Page group and the numpad; letters, digits, punctuation, Space, Tab
    /// and arrows need a modifier.
    /// </summary>
    private static readonly KeySpec[] Keys = new KeySpec[]
    {
        new("F1", "F1", 0x70, (uint)122, true),
        new("F2", "F2", 0x71, (uint)120, true),
        new("F3", "F3", 0x72, (uint)99, true),
        new("F4", "F4", 0x73, (uint)118, true),
        new("F5", "F5", 0x74, (uint)96, true),
        new("F6", "F6", 0x75, (uint)97, true),
        new("F7", "F7", 0x76, (uint)98, true),
        new("F8", "F8", 0x77, (uint)100, true),
        new("F9", "F9", 0x78, (uint)101, true),
        new("F10", "F10", 0x79, (uint)109, true),
        new("F11", "F11", 0x7A, (uint)103, true),
        new("F12", "F12", 0x7B, (uint)111, true),
        new("Space", "Space", 0x20, (uint)49, false),
        new("Tab", "Tab", 0x09, (uint)48, false),
        new("Minus", "-", 0xBD, (uint)27, false),
        new("Equals", "=", 0xBB, (uint)24, false),
        new("LeftBracket", "[", 0xDB, (uint)33, false),
        new("RightBracket", "]", 0xDD, (uint)30, false),
        new("Grave", "`", 0xC0, (uint)50, false),
        new("A", "A", (uint)'A', (uint)0, false),
        new("B", "B", (uint)'B', (uint)11, false),
        new("C", "C", (uint)'C', (uint)8, false),
        new("D", "D", (uint)'D', (uint)2, false),
        new("E", "E", (uint)'E', (uint)14, false),
        new("F", "F", (uint)'F', (uint)3, false),
        new("G", "G", (uint)'G', (uint)5, false),
        new("H", "H", (uint)'H', (uint)4, false),
        new("I", "I", (uint)'I', (uint)34, false),
        new("J", "J", (uint)'J', (uint)38, false),
        new("K", "K", (uint)'K', (uint)40, false),
        new("L", "L", (uint)'L', (uint)37, false),
        new("M", "M", (uint)'M', (uint)46, false),
        new("N", "N", (uint)'N', (uint)45, false),
        new("O", "O", (uint)'O', (uint)31, false),
        new("P", "P", (uint)'P', (uint)35, false),
        new("Q", "Q", (uint)'Q', (uint)12, false),
        new("R", "R", (uint)'R', (uint)15, false),
        new("S", "S", (uint)'S', (uint)1, false),
        new("T", "T", (uint)'T', (uint)17, false),
        new("U", "U", (uint)'U', (uint)32, false),
        new("V", "V", (uint)'V', (uint)9, false),
        new("W", "W", (uint)'W', (uint)13, false),
        new("X", "X", (uint)'X', (uint)7, false),
        new("Y", "Y", (uint)'Y', (uint)16, false),
        new("Z", "Z", (uint)'Z', (uint)6, false),
        new("0", "0", (uint)'0', (uint)29, false),
        new("1", "1", (uint)'1', (uint)18, false),
        new("2", "2", (uint)'2', (uint)19, false),
        new("3", "3", (uint)'3', (uint)20, false),
        new("4", "4", (uint)'4', (uint)21, false),
        new("5", "5", (uint)'5', (uint)23, false),
        new("6", "6", (uint)'6', (uint)22, false),
        new("7", "7", (uint)'7', (uint)26, false),
        new("8", "8", (uint)'8', (uint)28, false),
        new("9", "9", (uint)'9', (uint)25, false),
        new("Delete", "Delete", 0x2E, (uint)117, true),
        new("Home", "Home", 0x24, (uint)115, true),
        new("End", "End", 0x23, (uint)119, true),
        new("PageUp", "Page Up", 0x21, (uint)116, true),
        new("PageDown", "Page Down", 0x22, (uint)121, true),
        new("Insert", "Insert", 0x2D, (uint)114, true),
        new("Left", "Left", 0x25, (uint)123, false),
        new("Right", "Right", 0x27, (uint)124, false),
        new("Up", "Up", 0x26, (uint)126, false),
        new("Down", "Down", 0x28, (uint)125, false),
        new("Num0", "Num 0", 0x60, (uint)82, true),
        new("Num1", "Num 1", 0x61, (uint)83, true),
        new("Num2", "Num 2", 0x62, (uint)84, true),
        new("Num3", "Num 3", 0x63, (uint)85, true),
        new("Num4", "Num 4", 0x64, (uint)86, true),
        new("Num5", "Num 5", 0x65, (uint)87, true),
        new("Num6", "Num 6", 0x66, (uint)88, true),
        new("Num7", "Num 7", 0x67, (uint)89, true),
        new("Num8", "Num 8", 0x68, (uint)91, true),
        new("Num9", "Num 9", 0x69, (uint)92, true),
    };

    /// <summary>
    /// Static initializers run in text order, so Keys must stay declared above this field;
    /// otherwise BuildTokenLookup would read a null array.
    /// </summary>
    private static readonly Dictionary<string, KeySpec> KeySpecByToken = BuildTokenLookup();

    private static Dictionary<string, KeySpec> BuildTokenLookup()
    {
        // Case-insensitive keys let "f8", "F8" and "pageup" all resolve, both here and in the
        // property getters that look up KeyToken.
        var dict = new Dictionary<string, KeySpec>(StringComparer.OrdinalIgnoreCase);
        KeySpec[] keys = Keys;
        for (int i = 0; i < keys.Length; i++)
        {
            var k = keys[i];
            dict[k.CanonicalToken] = k;
            // Display labels are indexed too, so "-", "[", "Page Up" or "Num 3" parse back to
            // their keys; a label equal to its token simply rewrites the same entry.
            dict[k.DisplayLabel] = k;
        }

        // Aliases for alternative key names.
        for (char c = 'A'; c <= 'Z'; c++)
        {
            // Direct indexing assumes the table holds A–Z; a missing letter would throw
            // KeyNotFoundException during type initialization and break every use of this type.
            dict[$"Key{c}"] = dict[c.ToString()];
        }

        for (int d = 0; d <= 9; d++)
        {
            // "D5"-style and "Numpad5"-style aliases map to the top-row digit and the numpad key
            // respectively, so both rows must exist in the table.
            dict[$"D{d}"] = dict[d.ToString()];
            dict[$"Numpad{d}"] = dict[$"Num{d}"];
        }

        // Arrow aliases point at the same spec objects, so TryParse still emits the canonical
        // "Up"/"Down"/"Left"/"Right".
        dict["ArrowUp"] = dict["Up"];
        dict["ArrowDown"] = dict["Down"];
        dict["ArrowLeft"] = dict["Left"];
        dict["ArrowRight"] = dict["Right"];

        return dict;
    }

    /// <summary>
    /// Resolves the canonical token to a Win32 Virtual Key code, or <c>0</c>
    /// if the token is unknown. Used by the Windows-side hotkey registration.
    /// </summary>
    public uint Win32VirtualKey => KeySpecByToken.TryGetValue(KeyToken, out var k) ? k.Win32Vk : 0u;

    /// <summary>
    /// Resolves the canonical token to a macOS Carbon KeyCode, or <c>0xFFFF</c>
    /// if the token is unknown. Used by the macOS-side hotkey registration.
    /// </summary>
    public uint MacCarbonKeyCode => KeySpecByToken.TryGetValue(KeyToken, out var k) ? k.MacCarbonKeyCode : 0xFFFFu;

    /// <summary>
    /// Win32 modifier flags suitable for ``RegisterHotKey(HWND, int, UINT,
    /// UINT)``.
    /// </summary>
    public uint Win32Modifiers
    {
        get
        {
            // Bits are Win32 MOD_ALT 0x1, MOD_CONTROL 0x2, MOD_SHIFT 0x4 and MOD_WIN 0x8; e.g.
            // Control|Shift gives 0x0006.
            uint modifiers = 0;
            if (Modifiers.HasFlag(HotkeyModifiers.Control))
            {
                modifiers |= 0x0002;
            }

            if (Modifiers.HasFlag(HotkeyModifiers.Alt))
            {
                modifiers |= 0x0001;
            }

            if (Modifiers.HasFlag(HotkeyModifiers.Shift))
            {
                modifiers |= 0x0004;
            }

            if (Modifiers.HasFlag(HotkeyModifiers.Win))
            {
                modifiers |= 0x0008;
            }

            return modifiers;
        }
    }

    /// <summary>
    /// macOS / Carbon modifier flags suitable for ``RegisterEventHotKey``.
    /// </summary>
    public uint MacCarbonModifiers
    {
        get
        {
            // Carbon masks: controlKey 0x1000, optionKey 0x800, shiftKey 0x200, cmdKey 0x100, with
            // Alt mapped to Option and Win to Command; Control|Alt gives 0x1800.
            uint modifiers = 0;
            if (Modifiers.HasFlag(HotkeyModifiers.Control))
            {
                modifiers |= 0x1000;
            }

            if (Modifiers.HasFlag(HotkeyModifiers.Alt))
            {
                modifiers |= 0x0800;
            }

            if (Modifiers.HasFlag(HotkeyModifiers.Shift))
            {
                modifiers |= 0x0200;
            }

            if (Modifiers.HasFlag(HotkeyModifiers.Win))
            {
                modifiers |= 0x0100;
            }

            return modifiers;
        }
    }

    /// <summary>
    /// Emits modifiers in the fixed order Control, Alt, Shift, Win, then KeyToken unchanged, e.g.
    /// Alt|Control with "D" becomes "Control+Alt+D". The output parses back to an equal binding
    /// only when KeyToken is one TryParse accepts.
    /// </summary>
    public string ToCanonicalString()
    {
        var sb = new System.Text.StringBuilder();
        if (Modifiers.HasFlag(HotkeyModifiers.Control))
        {
            sb.Append("Control+");
        }

        if (Modifiers.HasFlag(HotkeyModifiers.Alt))
        {
            sb.Append("Alt+");
        }

        if (Modifiers.HasFlag(HotkeyModifiers.Shift))
        {
            sb.Append("Shift+");
        }

        if (Modifiers.HasFlag(HotkeyModifiers.Win))
        {
            sb.Append("Win+");
        }

        sb.Append(KeyToken);
        return sb.ToString();
    }

    /// <summary>
    /// Renders the binding for UI. On macOS, modifiers are shown as glyphs;
    /// on Linux/Windows, as text names.
    /// </summary>
    public string FormatDisplay(bool isMacOs, bool spaced = false)
    {
        // Spaced output always uses " + "; otherwise macOS glyphs are joined with no separator
        // ("⌃⇧A") and text names with "+" ("Control+Shift+A").
        string separator = spaced ? " + " : (isMacOs ? string.Empty : "+");
        var parts = new List<string>(5);

        if (isMacOs)
        {
            if (Modifiers.HasFlag(HotkeyModifiers.Control))
            {
                parts.Add("⌃");
            }

            if (Modifiers.HasFlag(HotkeyModifiers.Alt))
            {
                parts.Add("⌥");
            }

            if (Modifiers.HasFlag(HotkeyModifiers.Shift))
            {
                parts.Add("⇧");
            }

            if (Modifiers.HasFlag(HotkeyModifiers.Win))
            {
                parts.Add("⌘");
            }
        }
        else
        {
            if (Modifiers.HasFlag(HotkeyModifiers.Control))
            {
                parts.Add("Control");
            }

            if (Modifiers.HasFlag(HotkeyModifiers.Alt))
            {
                parts.Add("Alt");
            }

            if (Modifiers.HasFlag(HotkeyModifiers.Shift))
            {
                parts.Add("Shift");
            }

            if (Modifiers.HasFlag(HotkeyModifiers.Win))
            {
                parts.Add("Win");
            }
        }

        // Unknown tokens fall back to the raw KeyToken instead of failing, so a binding built by
        // hand still renders; e.g. "PageUp" shows as "Page Up".
        string keyLabel = KeySpecByToken.TryGetValue(KeyToken, out var spec) ? spec.DisplayLabel : KeyToken;
        parts.Add(keyLabel);

        return string.Join(separator, parts);
    }

    /// <summary>
    /// Parses a '+'-separated shortcut string. Modifiers may be given as names
    /// or as macOS glyphs on all platforms.
    /// Returns <c>false</c> on any unrecognized modifier or key token.
    /// </summary>
    public static bool TryParse(string? raw, out HotkeyBinding? binding, out string? errorMessage)
    {
        // Blank input, an empty token list or a key-less spec return false with errorMessage left
        // null; only bad key tokens and the missing-modifier rule set a message.
        binding = null;
        errorMessage = null;

        if (string.IsNullOrWhiteSpace(raw))
        {
            return false;
        }

        // TrimEntries plus RemoveEmptyEntries make " ctrl + a " and "ctrl++a" both yield ["ctrl",
        // "a"]; since '+' is the separator, a literal plus key cannot be expressed.
        string[] tokens = raw.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (tokens.Length == 0)
        {
            return false;
        }

        HotkeyModifiers modifiers = HotkeyModifiers.None;
        KeySpec? resolved = null;

        for (int idx = 0; idx < tokens.Length; idx++)
        {
            string token = tokens[idx];
            // Modifier names are matched lowercased; glyphs have no case, so lowering leaves them
            // intact.
            string lower = token.ToLowerInvariant();
            switch (lower)
            {
                case "ctrl":
                case "control":
                case "⌃":
                    // Modifiers are OR-ed, so repeating one ("shift+shift+F1") is harmless.
                    modifiers |= HotkeyModifiers.Control;
                    break;
                case "alt":
                case "option":
                case "⌥":
                    modifiers |= HotkeyModifiers.Alt;
                    break;
                case "shift":
                case "⇧":
                    modifiers |= HotkeyModifiers.Shift;
                    break;
                case "cmd":
                case "command":
                case "win":
                case "meta":
                case "⌘":
                    modifiers |= HotkeyModifiers.Win;
                    break;
                default:
                    // Anything that is not a modifier is tried as a key, using the original token
                    // against the case-insensitive lookup.
                    if (!KeySpecByToken.TryGetValue(token, out var spec))
                    {
                        errorMessage = $"Unrecognized key token '{token}'.";
                        return false;
                    }

                    // A later key token overwrites an earlier one, so "A+B" resolves to B (and
                    // then fails the modifier rule).
                    resolved = spec;
                    break;
            }
        }

        // A spec of only modifiers, such as "Ctrl+Shift", has no key and is rejected.
        if (resolved is null)
        {
            return false;
        }

        // Checked after all tokens are read, so modifier position does not matter: "A+Ctrl" is
        // accepted as Control+A, while a bare "A" fails and a bare "F8" passes.
        if (modifiers == HotkeyModifiers.None && !resolved.AllowWithoutModifier)
        {
            errorMessage = $"'{resolved.DisplayLabel}' requires at least one modifier (Control / Alt / Shift / Win).";
            return false;
        }

        // Emit the canonical token, not the input token,
        // so persisted state stays consistent even if the
        // user typed an alias.
        binding = new HotkeyBinding(modifiers, resolved.CanonicalToken);
        return true;
    }

    /// <summary>
    /// Parses ``persisted`` into its canonical form. Returns ``defaultSpec`` if
    /// it is null or invalid, and an empty string if it is blank.
    /// </summary>
    public static string NormalizePersistedSpec(string? persisted, string defaultSpec)
    {
        if (persisted is null)
        {
            return defaultSpec;
        }

        // Whitespace-only input is treated as an intentionally cleared hotkey and stored as empty,
        // unlike null, which means no saved value and takes the default.
        string trimmed = persisted.Trim();
        if (trimmed.Length == 0)
        {
            return string.Empty;
        }

        // Trace: " alt + keyd " trims, parses to Alt with canonical "D", and is stored as "Alt+D";
        // unparsable text such as "Ctrl+Foo" falls through to defaultSpec.
        if (TryParse(trimmed, out HotkeyBinding? binding, out _) && binding is not null)
        {
            return binding.ToCanonicalString();
        }

        return defaultSpec;
    }

    /// <summary>
    /// Format a persisted spec string for log/UI display. ``disabledText`` for
    /// blank or invalid specs, else platform-appropriate glyph or text.
    /// </summary>
    public static string FormatSpecForDisplay(
        string? spec,
        bool isMacOs,
        bool spaced = false,
        string disabledText = "")
    {
        // Blank and unparsable specs both return disabledText, so callers cannot tell a cleared
        // hotkey from a corrupt one here.
        if (string.IsNullOrWhiteSpace(spec))
        {
            return disabledText;
        }

        if (!TryParse(spec, out HotkeyBinding? binding, out _) || binding is null)
        {
            return disabledText;
        }

        // Display goes through the parsed binding, so aliases in the stored spec still show
        // canonical labels, e.g. "ctrl+numpad3" renders as "Control+Num 3" off macOS.
        return binding.FormatDisplay(isMacOs, spaced);
    }
}
