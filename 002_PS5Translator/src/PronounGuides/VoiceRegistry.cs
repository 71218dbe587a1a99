/*
 * Maps user-supplied voice strings to the NativeVoiceName of a built-in voice. VoiceSpecs holds a
 * fixed table of TtsVoiceSpec entries whose text fields come from HashHelper.LookupString. The
 * first call to TryResolveVoiceName makes the lazy AliasMap run BuildAliasMap once over that
 * table, which indexes each voice under several keys. TryResolveVoiceName tries that
 * case-insensitive index first. On a miss, it falls back to a hard-coded list of extra accepted
 * spellings, compared after trimming and lowercasing. The only state is the two static readonly
 * fields, and neither changes after it is built.
 */
using System.Collections.Generic;
using PS5Translator.Core.Tts;

namespace PronounGuides;

/// <summary>Built-in voice list and voice id -> OneCore voice DisplayName mapping.</summary>
public static class VoiceRegistry
{
    /// <summary>
    /// Twenty-five entries: fourteen with VoiceGender.Female, followed by eleven with
    /// VoiceGender.Male. Every entry passes TtsEngineKind.Cloud, 0, 1.0, VoiceQualityBadge.None,
    /// the same tenth argument and false. The fifth argument comes from a different
    /// HashHelper.LookupString call on each row, and the eighth is one of three calls. Row order
    /// matters to BuildAliasMap, because when two entries produce the same key the later row
    /// overwrites the earlier one. The array is exposed through ArrayReadOnlyList, so callers see
    /// it only as IReadOnlyList.
    /// </summary>
    public static readonly IReadOnlyList<TtsVoiceSpec> VoiceSpecs = new global::DictionaryCatalog.ArrayReadOnlyList<TtsVoiceSpec>(new global::PS5Translator.Core.Tts.TtsVoiceSpec[]
    {
        new(global::Support.HashHelper.LookupString(3437, 86791, 14, -174094849), global::Support.HashHelper.LookupString(3438, 86805, 41, -345725817), VoiceGender.Female, TtsEngineKind.Cloud, global::Support.HashHelper.LookupString(1260, 38584, 8, -1717726413), 0, 1.0, global::Support.HashHelper.LookupString(1152, 35943, 5, -1831362517), VoiceQualityBadge.None, global::Support.HashHelper.LookupString(1136, 35635, 3, -296743323), global::Support.HashHelper.LookupString(3439, 86846, 83, -2012607039), false),
        new(global::Support.HashHelper.LookupString(3440, 86929, 19, -555983145), global::Support.HashHelper.LookupString(3441, 86948, 44, -2090935791), VoiceGender.Female, TtsEngineKind.Cloud, global::Support.HashHelper.LookupString(1241, 38406, 13, -279176251), 0, 1.0, global::Support.HashHelper.LookupString(1152, 35943, 5, -1831362517), VoiceQualityBadge.None, global::Support.HashHelper.LookupString(1136, 35635, 3, -296743323), global::Support.HashHelper.LookupString(3442, 86992, 79, -754392223), false),
        new(global::Support.HashHelper.LookupString(3443, 87071, 15, -1863898881), global::Support.HashHelper.LookupString(3444, 87086, 42, -2094465739), VoiceGender.Female, TtsEngineKind.Cloud, global::Support.HashHelper.LookupString(1245, 38450, 9, -600282439), 0, 1.0, global::Support.HashHelper.LookupString(1152, 35943, 5, -1831362517), VoiceQualityBadge.None, global::Support.HashHelper.LookupString(1136, 35635, 3, -296743323), global::Support.HashHelper.LookupString(3445, 87128, 81, -1217399105), false),
        new(global::Support.HashHelper.LookupString(3446, 87209, 14, -1724650865), global::Support.HashHelper.LookupString(3447, 87223, 40, -1850655879), VoiceGender.Female, TtsEngineKind.Cloud, global::Support.HashHelper.LookupString(1261, 38592, 8, -1966837823), 0, 1.0, global::Support.HashHelper.LookupString(1152, 35943, 5, -1831362517), VoiceQualityBadge.None, global::Support.HashHelper.LookupString(1136, 35635, 3, -296743323), global::Support.HashHelper.LookupString(3448, 87263, 81, -625528145), false),
        new(global::Support.HashHelper.LookupString(3449, 87344, 16, -1444657203), global::Support.HashHelper.LookupString(3450, 87360, 43, -1807227447), VoiceGender.Female, TtsEngineKind.Cloud, global::Support.HashHelper.LookupString(1258, 38564, 10, -361086431), 0, 1.0, global::Support.HashHelper.LookupString(1152, 35943, 5, -1831362517), VoiceQualityBadge.None, global::Support.HashHelper.LookupString(1136, 35635, 3, -296743323), global::Support.HashHelper.LookupString(3451, 87403, 81, -211241005), false),
        new(global::Support.HashHelper.LookupString(3452, 87484, 14, -1617869209), global::Support.HashHelper.LookupString(3453, 87498, 39, -292359713), VoiceGender.Female, TtsEngineKind.Cloud, global::Support.HashHelper.LookupString(1262, 38600, 8, -413309959), 0, 1.0, global::Support.HashHelper.LookupString(1152, 35943, 5, -1831362517), VoiceQualityBadge.None, global::Support.HashHelper.LookupString(1136, 35635, 3, -296743323), global::Support.HashHelper.LookupString(3454, 87537, 79, -1414246429), false),
        new(global::Support.HashHelper.LookupString(3455, 87616, 16, -512964855), global::Support.HashHelper.LookupString(3456, 87632, 43, -942645033), VoiceGender.Female, TtsEngineKind.Cloud, global::Support.HashHelper.LookupString(1255, 38534, 10, -563974055), 0, 1.0, global::Support.HashHelper.LookupString(1152, 35943, 5, -1831362517), VoiceQualityBadge.None, global::Support.HashHelper.LookupString(1136, 35635, 3, -296743323), global::Support.HashHelper.LookupString(3457, 87675, 81, -232820559), false),
        new(global::Support.HashHelper.LookupString(3458, 87756, 15, -578542415), global::Support.HashHelper.LookupString(3459, 87771, 41, -968587363), VoiceGender.Female, TtsEngineKind.Cloud, global::Support.HashHelper.LookupString(1243, 38432, 9, -2034779571), 0, 1.0, global::Support.HashHelper.LookupString(1152, 35943, 5, -1831362517), VoiceQualityBadge.None, global::Support.HashHelper.LookupString(1136, 35635, 3, -296743323), global::Support.HashHelper.LookupString(3460, 87812, 102, -858545803), false),
        new(global::Support.HashHelper.LookupString(3461, 87914, 19, -1096186321), global::Support.HashHelper.LookupString(3462, 87933, 51, -1018884487), VoiceGender.Female, TtsEngineKind.Cloud, global::Support.HashHelper.LookupString(1242, 38419, 13, -1551232211), 0, 1.0, global::Support.HashHelper.LookupString(1152, 35943, 5, -1831362517), VoiceQualityBadge.None, global::Support.HashHelper.LookupString(1136, 35635, 3, -296743323), global::Support.HashHelper.LookupString(3463, 87984, 89, -2140867819), false),
        new(global::Support.HashHelper.LookupString(3464, 88073, 10, -321300965), global::Support.HashHelper.LookupString(3465, 88083, 32, -2094073985), VoiceGender.Female, TtsEngineKind.Cloud, global::Support.HashHelper.LookupString(203, 4672, 4, -940294477), 0, 1.0, global::Support.HashHelper.LookupString(1172, 36725, 3, -1918263023), VoiceQualityBadge.None, global::Support.HashHelper.LookupString(1136, 35635, 3, -296743323), global::Support.HashHelper.LookupString(3466, 88115, 84, -1768634839), false),
        new(global::Support.HashHelper.LookupString(3467, 88199, 16, -692595149), global::Support.HashHelper.LookupString(3468, 88215, 38, -1187385339), VoiceGender.Female, TtsEngineKind.Cloud, global::Support.HashHelper.LookupString(1257, 38554, 10, -200015767), 0, 1.0, global::Support.HashHelper.LookupString(1172, 36725, 3, -1918263023), VoiceQualityBadge.None, global::Support.HashHelper.LookupString(1136, 35635, 3, -296743323), global::Support.HashHelper.LookupString(3469, 88253, 82, -888941409), false),
        new(global::Support.HashHelper.LookupString(3470, 88335, 14, -1241703657), global::Support.HashHelper.LookupString(3471, 88349, 40, -1426082527), VoiceGender.Female, TtsEngineKind.Cloud, global::Support.HashHelper.LookupString(1263, 38608, 8, -500636855), 0, 1.0, global::Support.HashHelper.LookupString(1172, 36725, 3, -1918263023), VoiceQualityBadge.None, global::Support.HashHelper.LookupString(1136, 35635, 3, -296743323), global::Support.HashHelper.LookupString(3472, 88389, 86, -1019968133), false),
        new(global::Support.HashHelper.LookupString(3473, 88475, 13, -1475494081), global::Support.HashHelper.LookupString(3474, 88488, 43, -128715347), VoiceGender.Female, TtsEngineKind.Cloud, global::Support.HashHelper.LookupString(1254, 38527, 7, -1333312115), 0, 1.0, global::Support.HashHelper.LookupString(1172, 36725, 3, -1918263023), VoiceQualityBadge.None, global::Support.HashHelper.LookupString(1136, 35635, 3, -296743323), global::Support.HashHelper.LookupString(3475, 88531, 94, -997093939), false),
        new(global::Support.HashHelper.LookupString(3476, 88625, 15, -1669352679), global::Support.HashHelper.LookupString(3477, 88640, 40, -1802173655), VoiceGender.Female, TtsEngineKind.Cloud, global::Support.HashHelper.LookupString(1249, 38486, 9, -1100640141), 0, 1.0, global::Support.HashHelper.LookupString(3478, 88680, 5, -129093987), VoiceQualityBadge.None, global::Support.HashHelper.LookupString(1136, 35635, 3, -296743323), global::Support.HashHelper.LookupString(3479, 88685, 88, -171547311), false),
        new(global::Support.HashHelper.LookupString(3480, 88773, 13, -896901855), global::Support.HashHelper.LookupString(3481, 88786, 39, -1744223045), VoiceGender.Male, TtsEngineKind.Cloud, global::Support.HashHelper.LookupString(1252, 38513, 7, -2104289489), 0, 1.0, global::Support.HashHelper.LookupString(1152, 35943, 5, -1831362517), VoiceQualityBadge.None, global::Support.HashHelper.LookupString(1136, 35635, 3, -296743323), global::Support.HashHelper.LookupString(3482, 88825, 79, -175031231), false),
        new(global::Support.HashHelper.LookupString(3483, 88904, 16, -904949895), global::Support.HashHelper.LookupString(3484, 88920, 45, -592768141), VoiceGender.Male, TtsEngineKind.Cloud, global::Support.HashHelper.LookupString(1256, 38544, 10, -403794329), 0, 1.0, global::Support.HashHelper.LookupString(1152, 35943, 5, -1831362517), VoiceQualityBadge.None, global::Support.HashHelper.LookupString(1136, 35635, 3, -296743323), global::Support.HashHelper.LookupString(3485, 88965, 81, -724435991), false),
        new(global::Support.HashHelper.LookupString(3486, 89046, 13, -548679037), global::Support.HashHelper.LookupString(3487, 89059, 36, -2104245459), VoiceGender.Male, TtsEngineKind.Cloud, global::Support.HashHelper.LookupString(1253, 38520, 7, -908903735), 0, 1.0, global::Support.HashHelper.LookupString(1152, 35943, 5, -1831362517), VoiceQualityBadge.None, global::Support.HashHelper.LookupString(1136, 35635, 3, -296743323), global::Support.HashHelper.LookupString(3488, 89095, 79, -1213623365), false),
        new(global::Support.HashHelper.LookupString(3489, 89174, 16, -344828409), global::Support.HashHelper.LookupString(3490, 89190, 42, -1621640197), VoiceGender.Male, TtsEngineKind.Cloud, global::Support.HashHelper.LookupString(1259, 38574, 10, -1846658211), 0, 1.0, global::Support.HashHelper.LookupString(1152, 35943, 5, -1831362517), VoiceQualityBadge.None, global::Support.HashHelper.LookupString(1136, 35635, 3, -296743323), global::Support.HashHelper.LookupString(3491, 89232, 81, -17491785), false),
        new(global::Support.HashHelper.LookupString(3492, 89313, 15, -1307389437), global::Support.HashHelper.LookupString(3493, 89328, 44, -1091703731), VoiceGender.Male, TtsEngineKind.Cloud, global::Support.HashHelper.LookupString(1247, 38468, 9, -932916019), 0, 1.0, global::Support.HashHelper.LookupString(1152, 35943, 5, -1831362517), VoiceQualityBadge.None, global::Support.HashHelper.LookupString(1136, 35635, 3, -296743323), global::Support.HashHelper.LookupString(3494, 89372, 83, -1250228279), false),
        new(global::Support.HashHelper.LookupString(3495, 89455, 15, -1251499447), global::Support.HashHelper.LookupString(3496, 89470, 46, -154483419), VoiceGender.Male, TtsEngineKind.Cloud, global::Support.HashHelper.LookupString(1248, 38477, 9, -25429657), 0, 1.0, global::Support.HashHelper.LookupString(1152, 35943, 5, -1831362517), VoiceQualityBadge.None, global::Support.HashHelper.LookupString(1136, 35635, 3, -296743323), global::Support.HashHelper.LookupString(3497, 89516, 85, -814656315), false),
        new(global::Support.HashHelper.LookupString(3498, 89601, 15, -1548669463), global::Support.HashHelper.LookupString(3499, 89616, 37, -980924761), VoiceGender.Male, TtsEngineKind.Cloud, global::Support.HashHelper.LookupString(1244, 38441, 9, -2008299433), 0, 1.0, global::Support.HashHelper.LookupString(1172, 36725, 3, -1918263023), VoiceQualityBadge.None, global::Support.HashHelper.LookupString(1136, 35635, 3, -296743323), global::Support.HashHelper.LookupString(3500, 89653, 80, -550778845), false),
        new(global::Support.HashHelper.LookupString(3501, 89733, 15, -2037902935), global::Support.HashHelper.LookupString(3502, 89748, 43, -1321836653), VoiceGender.Male, TtsEngineKind.Cloud, global::Support.HashHelper.LookupString(1246, 38459, 9, -998661963), 0, 1.0, global::Support.HashHelper.LookupString(1172, 36725, 3, -1918263023), VoiceQualityBadge.None, global::Support.HashHelper.LookupString(1136, 35635, 3, -296743323), global::Support.HashHelper.LookupString(3503, 89791, 86, -791886849), false),
        new(global::Support.HashHelper.LookupString(3504, 89877, 15, -1728545899), global::Support.HashHelper.LookupString(3505, 89892, 42, -213883489), VoiceGender.Male, TtsEngineKind.Cloud, global::Support.HashHelper.LookupString(1251, 38504, 9, -1753730901), 0, 1.0, global::Support.HashHelper.LookupString(1172, 36725, 3, -1918263023), VoiceQualityBadge.None, global::Support.HashHelper.LookupString(1136, 35635, 3, -296743323), global::Support.HashHelper.LookupString(3506, 89934, 94, -1590123651), false),
        new(global::Support.HashHelper.LookupString(3507, 90028, 14, -1893704151), global::Support.HashHelper.LookupString(3508, 90042, 44, -76803911), VoiceGender.Male, TtsEngineKind.Cloud, global::Support.HashHelper.LookupString(1264, 38616, 8, -1501243925), 0, 1.0, global::Support.HashHelper.LookupString(1172, 36725, 3, -1918263023), VoiceQualityBadge.None, global::Support.HashHelper.LookupString(1136, 35635, 3, -296743323), global::Support.HashHelper.LookupString(3509, 90086, 94, -143816803), false),
        new(global::Support.HashHelper.LookupString(3510, 90180, 15, -603911057), global::Support.HashHelper.LookupString(3511, 90195, 43, -795313145), VoiceGender.Male, TtsEngineKind.Cloud, global::Support.HashHelper.LookupString(1250, 38495, 9, -41841101), 0, 1.0, global::Support.HashHelper.LookupString(3478, 88680, 5, -129093987), VoiceQualityBadge.None, global::Support.HashHelper.LookupString(1136, 35635, 3, -296743323), global::Support.HashHelper.LookupString(3512, 90238, 88, -1609628449), false)
    });

    /// <summary>
    /// Builds the lookup behind TryResolveVoiceName. Each voice adds up to three keys, all mapping
    /// to its NativeVoiceName: the native name itself, the Id, and the VoiceNameFormatter.GetCompactDisplayName form.
    /// </summary>
    private static System.Collections.Generic.Dictionary<string, string> BuildAliasMap()
    {
        // OrdinalIgnoreCase lets every key match regardless of letter case, which is why
        // TryResolveVoiceName needs no case folding before its first lookup. It also means two
        // keys that differ only by case collapse into one entry, and the later writer's value is
        // kept.
        System.Collections.Generic.Dictionary<string, string> dictionary =
            new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);

        // Walks VoiceSpecs in table order. Each voice writes at most three keys, so 25 entries
        // give at most 75 keys, and fewer when keys coincide across or within voices.
        for (int index = 0; index < VoiceSpecs.Count; index++)
        {
            var voice = VoiceSpecs[index];
            // Every key added for this voice maps to this one value, so any of its aliases
            // resolves to the same native name.
            string name = voice.NativeVoiceName;
            dictionary[name] = name; // identity: a value that's already OneCore
            // Indexer assignment rather than Add: a duplicate key, such as an Id equal to another
            // voice's native name or to this voice's own name, overwrites the earlier mapping
            // instead of throwing ArgumentException.
            dictionary[voice.Id] = name;
            // A third alias derived from the whole spec; VoiceNameFormatter decides its exact
            // form, so a change there changes which inputs resolve.
            string alt = global::App.VoiceNameFormatter.GetCompactDisplayName(voice);
            // Null, empty or whitespace-only compact names are skipped, so a blank string never
            // becomes a key that blank input could match.
            if (!string.IsNullOrWhiteSpace(alt))
            {
                dictionary[alt] = name;
            }
        }

        // Handed back to the Lazy wrapper, which keeps this single instance as AliasMap.Value for
        // the rest of the process; nothing writes to it afterwards.
        return dictionary;
    }

    /// <summary>
    /// Resolves value to a voice name in two stages. It returns true with that name, or false with
    /// name set to string.Empty. value must not be null, because Dictionary.TryGetValue throws
    /// ArgumentNullException on a null key before the fallback is reached.
    /// </summary>
    public static bool TryResolveVoiceName(string value, out string name)
    {
        // The first access to AliasMap.Value runs BuildAliasMap; every later call reuses the same
        // dictionary without rebuilding it.
        System.Collections.Generic.Dictionary<string, string> resolved = AliasMap.Value;
        string text;
        // Matches the whole string apart from letter case. Surrounding spaces are not removed at
        // this stage, so a padded native name or Id misses here and reaches only the trimmed
        // fallback below, where it matches only if it equals one of the fixed spellings.
        if (resolved.TryGetValue(value, out text))
        {
            // The stored value is the voice's NativeVoiceName, not the key that matched.
            name = text;
            return true;
        }

        // Fallback for strings the alias map does not hold. Trim removes surrounding whitespace
        // and ToLowerInvariant folds case without depending on the current culture, so the
        // equality checks below run on one normalized form of the input.
        string trimmed = value.Trim().ToLowerInvariant();
        string result;
        // Eleven branches, each accepting two spellings and yielding one fixed result. The first
        // branch that matches wins and later ones are not tested, so reordering matters only if
        // two branches share a spelling.
        if (trimmed == global::Support.HashHelper.LookupString(1149, 35879, 10, -38658419)
            || trimmed == global::Support.HashHelper.LookupString(3427, 86693, 9, -1119466657))
        {
            // The same LookupString call as the fifth argument of the first VoiceSpecs entry, so
            // this result equals a value that row was built with.
            result = global::Support.HashHelper.LookupString(1260, 38584, 8, -1717726413);
        }
        else if (trimmed == global::Support.HashHelper.LookupString(1160, 36284, 11, -810421231)
            || trimmed == global::Support.HashHelper.LookupString(3430, 86724, 12, -1690381765))
        {
            // Same call as the fifth argument of the third VoiceSpecs entry.
            result = global::Support.HashHelper.LookupString(1245, 38450, 9, -600282439);
        }
        else if (trimmed == global::Support.HashHelper.LookupString(1155, 36101, 10, -1554484717)
            || trimmed == global::Support.HashHelper.LookupString(3428, 86702, 11, -1625816955))
        {
            // Same call as the fifth argument of the fifth VoiceSpecs entry.
            result = global::Support.HashHelper.LookupString(1258, 38564, 10, -361086431);
        }
        else if (trimmed == global::Support.HashHelper.LookupString(1186, 37308, 11, -993837893)
            || trimmed == global::Support.HashHelper.LookupString(3431, 86736, 10, -826966035))
        {
            // Same call as the fifth argument of the second VoiceSpecs entry.
            result = global::Support.HashHelper.LookupString(1241, 38406, 13, -279176251);
        }
        else if (trimmed == global::Support.HashHelper.LookupString(203, 4672, 4, -940294477)
            || trimmed == global::Support.HashHelper.LookupString(1174, 36850, 7, -966938627))
        {
            // Same call as the fifth argument of the tenth VoiceSpecs entry, and as the first
            // spelling this branch accepts, so that input comes back unchanged.
            result = global::Support.HashHelper.LookupString(203, 4672, 4, -940294477);
        }
        else if (trimmed == global::Support.HashHelper.LookupString(1148, 35870, 9, -1647827403)
            || trimmed == global::Support.HashHelper.LookupString(3433, 86757, 11, -2023583551))
        {
            // Same call as the fifth argument of the thirteenth VoiceSpecs entry.
            result = global::Support.HashHelper.LookupString(1254, 38527, 7, -1333312115);
        }
        else if (trimmed == global::Support.HashHelper.LookupString(1165, 36490, 9, -228492327)
            || trimmed == global::Support.HashHelper.LookupString(3434, 86768, 8, -1102780089))
        {
            // Same call as the fifth argument of the fifteenth VoiceSpecs entry, the first male
            // row.
            result = global::Support.HashHelper.LookupString(1252, 38513, 7, -2104289489);
        }
        else if (trimmed == global::Support.HashHelper.LookupString(1178, 37004, 9, -1978004415)
            || trimmed == global::Support.HashHelper.LookupString(3435, 86776, 7, -1418536285))
        {
            // Same call as the fifth argument of the seventeenth VoiceSpecs entry.
            result = global::Support.HashHelper.LookupString(1253, 38520, 7, -908903735);
        }
        else if (trimmed == global::Support.HashHelper.LookupString(3436, 86783, 8, -244528179)
            || trimmed == global::Support.HashHelper.LookupString(1169, 36662, 8, -1778918003))
        {
            // Same call as the fifth argument of the twenty-first VoiceSpecs entry.
            result = global::Support.HashHelper.LookupString(1244, 38441, 9, -2008299433);
        }
        else if (trimmed == global::Support.HashHelper.LookupString(1182, 37151, 11, -123452523)
            || trimmed == global::Support.HashHelper.LookupString(3432, 86746, 11, -854024663))
        {
            // Same call as the fifth argument of the sixteenth VoiceSpecs entry.
            result = global::Support.HashHelper.LookupString(1256, 38544, 10, -403794329);
        }
        else if (trimmed == global::Support.HashHelper.LookupString(1190, 37491, 10, -1062752817)
            || trimmed == global::Support.HashHelper.LookupString(3429, 86713, 11, -888061023))
        {
            // Same call as the fifth argument of the twenty-fourth VoiceSpecs entry.
            result = global::Support.HashHelper.LookupString(1264, 38616, 8, -1501243925);
        }
        else
        {
            // No fixed spelling matched; null marks the miss for the check below.
            result = null;
        }

        // A non-null result means one of the eleven branches matched. Its value comes straight
        // from that branch and is not looked up in AliasMap again.
        if (result != null)
        {
            name = result;
            return true;
        }

        // On failure name is string.Empty rather than null, so callers that ignore the return
        // value still receive a non-null string.
        name = string.Empty;
        return false;
    }

    /// <summary>
    /// A Lazy created from a factory delegate uses LazyThreadSafetyMode.ExecutionAndPublication, so
    /// concurrent first calls build the map only once and all see the same instance. Deferring the
    /// build also means BuildAliasMap runs only when TryResolveVoiceName first needs it, after the
    /// static initializer for VoiceSpecs has completed.
    /// </summary>
    private static readonly System.Lazy<System.Collections.Generic.Dictionary<string, string>> AliasMap =
        new System.Lazy<System.Collections.Generic.Dictionary<string, string>>(BuildAliasMap);
}
