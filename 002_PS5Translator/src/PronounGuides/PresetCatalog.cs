/*
 * Picks one of five fixed pronoun presets and one SessionEraProfile value from free-form game
 * input, optional context text, prompt text or short codes. ResolvePreset and ParseEraProfile
 * share one pipeline. They normalize the input through KnownGameCatalog, try the LexiconCache
 * slug-to-preset map, then the GameLookup era table, then run ordinal keyword searches over a
 * lowercased slug-plus-title string, where the first rule that matches decides. Preset ids connect
 * the two sides: ParseEraCode turns an id into an era, PresetForEra turns an era back into a
 * preset, and FindPreset passes every id through the legacy-id table first. None of the methods
 * here modify the static tables.
 */
using System;
using System.Collections.Generic;
using App;
using DictionaryCatalog;
using PS5Translator.Core.Pronouns;
using Support;

namespace PronounGuides
{
    public static class PresetCatalog
    {
        /// <summary>
        /// The five presets, in lookup order. FindPreset and FindPresetByPrompt scan this list
        /// front to back and return the first match, so reordering entries changes which preset
        /// wins when two share an id or a prompt. Each entry's first argument is the same lookup
        /// that PresetForEra, ResolvePreset and ParseEraCode use for that preset.
        /// </summary>
        private static readonly IReadOnlyList<PronounChoice> Presets = new ArrayReadOnlyList<PronounChoice>(new PronounChoice[]
        {
            new PronounChoice(HashHelper.LookupString(3021, 78762, 11, -1878879), HashHelper.LookupString(3294, 81804, 67, -2010482973), HashHelper.LookupString(3295, 81871, 141, -812940925), 0),
            new PronounChoice(HashHelper.LookupString(3020, 78751, 11, -707238985), HashHelper.LookupString(3296, 82012, 78, -1644054057), HashHelper.LookupString(3297, 82090, 136, -917078701), 1),
            new PronounChoice(HashHelper.LookupString(3166, 80600, 11, -1070858985), HashHelper.LookupString(3298, 82226, 78, -455828159), HashHelper.LookupString(3299, 82304, 144, -758418173), 2),
            new PronounChoice(HashHelper.LookupString(3018, 78731, 10, -230286431), HashHelper.LookupString(3300, 82448, 81, -1126097481), HashHelper.LookupString(3301, 82529, 157, -462537089), 3),
            new PronounChoice(HashHelper.LookupString(3019, 78741, 10, -1840713825), HashHelper.LookupString(3302, 82686, 80, -1381552143), HashHelper.LookupString(3303, 82766, 135, -1193898631), 4),
        });

        /// <summary>
        /// Maps outdated preset ids to current ones, case-insensitively; seven of the eleven keys
        /// point at the lookup PresetForEra uses for its default case. The indexer-style
        /// initializer overwrites a repeated key instead of throwing. Mapping is a single step: a
        /// mapped target is not looked up in this table again.
        /// </summary>
        private static readonly Dictionary<string, string> LegacyPresetIds = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [HashHelper.LookupString(3304, 82901, 13, -99290761)] = HashHelper.LookupString(3021, 78762, 11, -1878879),
            [HashHelper.LookupString(3288, 81767, 12, -1963502229)] = HashHelper.LookupString(3020, 78751, 11, -707238985),
            [HashHelper.LookupString(3305, 82914, 16, -302180441)] = HashHelper.LookupString(3166, 80600, 11, -1070858985),
            [HashHelper.LookupString(3306, 82930, 10, -1926501437)] = HashHelper.LookupString(3018, 78731, 10, -230286431),
            [HashHelper.LookupString(3307, 82940, 12, -257123183)] = HashHelper.LookupString(3018, 78731, 10, -230286431),
            [HashHelper.LookupString(3308, 82952, 17, -1508705419)] = HashHelper.LookupString(3018, 78731, 10, -230286431),
            [HashHelper.LookupString(3309, 82969, 15, -579581387)] = HashHelper.LookupString(3018, 78731, 10, -230286431),
            [HashHelper.LookupString(3310, 82984, 10, -2039488437)] = HashHelper.LookupString(3018, 78731, 10, -230286431),
            [HashHelper.LookupString(3311, 82994, 12, -1715787099)] = HashHelper.LookupString(3018, 78731, 10, -230286431),
            [HashHelper.LookupString(3312, 83006, 17, -336722751)] = HashHelper.LookupString(3018, 78731, 10, -230286431),
            [HashHelper.LookupString(3313, 83023, 15, -1723401339)] = HashHelper.LookupString(3019, 78741, 10, -1840713825),
        };

        /// <summary>
        /// Slug-to-preset-id map, fetched from LexiconCache slot 0 on each access. ResolvePreset
        /// and ParseEraProfile consult it before any era or keyword logic, so an entry here
        /// overrides every later rule.
        /// </summary>
        private static Dictionary<string, string> SlugToPresetId => LexiconCache.GetStringMap(0);

        /// <summary>
        /// Legacy prompt text to preset id, from LexiconCache slot 1. NormalizePrompt and
        /// FindPresetByPrompt query it with the NormalizeSpacing form of a prompt.
        /// </summary>
        private static Dictionary<string, string> LegacyPresetPromptsToId => LexiconCache.GetStringMap(1);

        /// <summary>
        /// Exposes the same list instance as Presets, not a copy.
        /// </summary>
        public static IReadOnlyList<PronounChoice> All => Presets;

        /// <summary>
        /// Returns the preset with the given id, or null. Legacy ids are mapped to the current ones.
        /// </summary>
        public static PronounChoice FindPreset(string presetId)
        {
            // Null, empty and whitespace-only ids all give null before any table is touched, so
            // callers must handle null.
            if (string.IsNullOrWhiteSpace(presetId)) { return null; }
            string key = presetId.Trim();
            // Legacy translation happens after trimming, so " OldId " still maps; the mapped id is
            // used as is, with no second legacy pass.
            if (LegacyPresetIds.TryGetValue(key, out string mappedId)) { key = mappedId; }
            foreach (PronounChoice preset in All)
            {
                // Ids compare case-insensitively, like the legacy table's comparer; the first
                // preset in list order with a matching id is returned.
                if (string.Equals(preset.Id, key, StringComparison.OrdinalIgnoreCase)) { return preset; }
            }
            // An id that matches no preset, even after legacy mapping, yields null.
            return null;
        }

        /// <summary>
        /// Inverse of ParseEraCode for the ids it knows; returns null only if FindPreset cannot
        /// resolve the looked-up id.
        /// </summary>
        public static PronounChoice PresetForEra(SessionEraProfile era)
        {
            switch (era)
            {
                // Minimal, Default and any unlisted value land here; this is the lookup
                // ParseEraCode compares against to return Minimal.
                default: return FindPreset(HashHelper.LookupString(3018, 78731, 10, -230286431));
                case SessionEraProfile.Custom: return FindPreset(HashHelper.LookupString(3019, 78741, 10, -1840713825));
                case SessionEraProfile.Classic: return FindPreset(HashHelper.LookupString(3020, 78751, 11, -707238985));
                case SessionEraProfile.Retro: return FindPreset(HashHelper.LookupString(3166, 80600, 11, -1070858985));
                // Modern and Futuristic share one preset, whose lookup ParseEraCode maps to
                // Modern, so Futuristic does not survive a round trip through a preset.
                case SessionEraProfile.Modern: case SessionEraProfile.Futuristic: return FindPreset(HashHelper.LookupString(3021, 78762, 11, -1878879));
            }
        }

        /// <summary>
        /// Order of rules: explicit slug mapping, then the GameLookup era, then four keyword
        /// groups, then the default preset; the first rule that yields a preset returns. Unlike
        /// ParseEraProfile, it neither skips ignored titles nor trims the context.
        /// </summary>
        public static PronounChoice ResolvePreset(string gameInput, string context = null)
        {
            string slug = string.Empty;
            // A non-blank context wins as the title; the catalog title fills in only when the
            // context is blank.
            string title = context ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(gameInput))
            {
                if (KnownGameCatalog.TryNormalizeInput(gameInput, out string normalizedSlug, out string normalizedTitle, out _))
                {
                    slug = normalizedSlug;
                    if (string.IsNullOrWhiteSpace(title)) { title = normalizedTitle; }
                }
                else
                {
                    // Unrecognized input still becomes a slug in trimmed lowercase form, e.g. "
                    // My Game " becomes "my game" with the space kept, so it can still hit the
                    // slug map or the era table.
                    slug = gameInput.Trim().ToLowerInvariant();
                }
            }
            if (slug.Length > 0 && SlugToPresetId.TryGetValue(slug, out string presetId))
            {
                PronounChoice mapped = FindPreset(presetId);
                // If the mapped id resolves to no preset, the method falls through to the era and
                // keyword rules instead of returning null.
                if (mapped != null) { return mapped; }
            }
            // A Default era from GameLookup gives no decision here; only a non-Default era
            // short-circuits through PresetForEra.
            if (slug.Length > 0) { SessionEraProfile era = GameLookup.GetEraProfile(slug); if (era != SessionEraProfile.Default) { return PresetForEra(era); } }
            // Underscores in the slug become spaces, and a one-character lookup separates slug and
            // title. With blank gameInput the slug part is empty, so the haystack is the separator
            // followed by the lowercased context.
            string haystack = (slug.Replace('_', ' ') + HashHelper.LookupString(495, 10991, 1, -706265577) + title).ToLowerInvariant();
            // The keyword groups are tested in a fixed order, and the first group containing any
            // needle picks the preset; this group yields the preset PresetForEra returns for
            // Custom.
            if (ContainsAny(haystack, HashHelper.LookupString(1747, 51444, 9, -844065291), HashHelper.LookupString(3167, 80611, 7, -1195992741), HashHelper.LookupString(3168, 80618, 13, -1375011269), HashHelper.LookupString(3169, 80631, 15, -1527707361), HashHelper.LookupString(3170, 80646, 4, -2057562493), HashHelper.LookupString(3171, 80650, 7, -1611660149), HashHelper.LookupString(3172, 80657, 11, -20844169), HashHelper.LookupString(3173, 80668, 9, -1198607807), HashHelper.LookupString(3174, 80677, 12, -1180338683), HashHelper.LookupString(3175, 80689, 7, -510951405), HashHelper.LookupString(3176, 80696, 4, -1531796193), HashHelper.LookupString(3177, 80700, 9, -602606007), HashHelper.LookupString(3178, 80709, 8, -983915219), HashHelper.LookupString(3179, 80717, 8, -541541817), HashHelper.LookupString(3180, 80725, 12, -1081221153), HashHelper.LookupString(3181, 80737, 10, -518143089), HashHelper.LookupString(3182, 80747, 9, -1868007863), HashHelper.LookupString(3183, 80756, 10, -579852497), HashHelper.LookupString(3184, 80766, 5, -1038848433)))
            {
                return FindPreset(HashHelper.LookupString(3019, 78741, 10, -1840713825));
            }
            // Same needles as ParseEraProfile's Retro group; yields the Retro preset.
            if (ContainsAny(haystack, HashHelper.LookupString(3185, 80771, 10, -1002131481), HashHelper.LookupString(3186, 80781, 10, -608029465), HashHelper.LookupString(3187, 80791, 13, -1439698555), HashHelper.LookupString(3188, 80804, 12, -199009693), HashHelper.LookupString(3189, 80816, 10, -789838137), HashHelper.LookupString(3190, 80826, 10, -204252649), HashHelper.LookupString(3191, 80836, 7, -34353909), HashHelper.LookupString(3192, 80843, 6, -1317132529), HashHelper.LookupString(3193, 80849, 6, -1151914157), HashHelper.LookupString(3194, 80855, 13, -299522257), HashHelper.LookupString(3195, 80868, 14, -1020490013), HashHelper.LookupString(3196, 80882, 13, -1391088341), HashHelper.LookupString(3197, 80895, 19, -1387182267), HashHelper.LookupString(3198, 80914, 6, -1664823811), HashHelper.LookupString(3199, 80920, 13, -589301429), HashHelper.LookupString(3200, 80933, 6, -2072396633), HashHelper.LookupString(3201, 80939, 10, -415638307), HashHelper.LookupString(3202, 80949, 12, -622658649), HashHelper.LookupString(3203, 80961, 5, -591576319), HashHelper.LookupString(3204, 80966, 9, -339534733), HashHelper.LookupString(3205, 80975, 11, -156065999), HashHelper.LookupString(3206, 80986, 8, -1096450447), HashHelper.LookupString(3207, 80994, 12, -1939659889), HashHelper.LookupString(3208, 81006, 13, -1975118175), HashHelper.LookupString(3209, 81019, 11, -1406899721), HashHelper.LookupString(3210, 81030, 8, -1108754945), HashHelper.LookupString(3211, 81038, 12, -410994085), HashHelper.LookupString(3212, 81050, 8, -1908837909), HashHelper.LookupString(3213, 81058, 17, -885176837), HashHelper.LookupString(3214, 81075, 4, -328799523)))
            {
                return FindPreset(HashHelper.LookupString(3166, 80600, 11, -1070858985));
            }
            // Yields the preset shared by Modern and Futuristic.
            if (ContainsAny(haystack, HashHelper.LookupString(3215, 81079, 6, -1094431769), HashHelper.LookupString(3216, 81085, 8, -1329289497), HashHelper.LookupString(3217, 81093, 5, -1861894367), HashHelper.LookupString(3218, 81098, 6, -1717926717), HashHelper.LookupString(3219, 81104, 5, -1962930943), HashHelper.LookupString(3220, 81109, 4, -1379479723), HashHelper.LookupString(3221, 81113, 7, -1271532237), HashHelper.LookupString(3222, 81120, 7, -1858561273), HashHelper.LookupString(3223, 81127, 16, -1887640667), HashHelper.LookupString(3224, 81143, 13, -2003369731), HashHelper.LookupString(3225, 81156, 16, -1375944819), HashHelper.LookupString(3226, 81172, 7, -1748360977), HashHelper.LookupString(3227, 81179, 4, -467368177), HashHelper.LookupString(3228, 81183, 6, -60912113), HashHelper.LookupString(3229, 81189, 6, -1850658051), HashHelper.LookupString(3230, 81195, 9, -1534830451), HashHelper.LookupString(3231, 81204, 6, -1385483041), HashHelper.LookupString(3232, 81210, 5, -299659939)))
            {
                return FindPreset(HashHelper.LookupString(3021, 78762, 11, -1878879));
            }
            // These needles are the ones ParseEraProfile tests first for Classic; here they come
            // last, so text that also hits an earlier group resolves to that earlier group's
            // preset.
            if (ContainsAny(haystack, HashHelper.LookupString(3233, 81215, 8, -1135214889), HashHelper.LookupString(3234, 81223, 9, -90554659), HashHelper.LookupString(3235, 81232, 10, -1800586015), HashHelper.LookupString(3236, 81242, 14, -1107704323), HashHelper.LookupString(3237, 81256, 9, -2131437953), HashHelper.LookupString(3238, 81265, 9, -6492937), HashHelper.LookupString(3239, 81274, 11, -1315418507), HashHelper.LookupString(3240, 81285, 8, -310240429), HashHelper.LookupString(3241, 81293, 4, -701917537), HashHelper.LookupString(3242, 81297, 17, -1498378415)))
            {
                return FindPreset(HashHelper.LookupString(3020, 78751, 11, -707238985));
            }
            // No rule matched: the same preset PresetForEra returns for its default case.
            return FindPreset(HashHelper.LookupString(3018, 78731, 10, -230286431));
        }

        /// <summary>
        /// Maps a legacy preset prompt to the current prompt of its preset; any other text is returned unchanged.
        /// </summary>
        public static string NormalizePrompt(string prompt)
        {
            // Null becomes an empty string, while empty or whitespace-only text is returned as
            // given.
            if (string.IsNullOrWhiteSpace(prompt)) { return prompt ?? string.Empty; }
            string normalized = NormalizeSpacing(prompt);
            // The lookup uses the spacing-normalized text, but a miss returns the caller's
            // original string, not the normalized one.
            if (LegacyPresetPromptsToId.TryGetValue(normalized, out string presetId))
            {
                PronounChoice preset = FindPreset(presetId);
                // A legacy match whose id resolves to no preset, or to a preset with a blank
                // prompt, falls through and returns the input unchanged.
                if (preset != null && !string.IsNullOrWhiteSpace(preset.Prompt))
                {
                    return preset.Prompt;
                }
            }
            return prompt;
        }

        /// <summary>Returns the preset whose prompt matches the given text, or null.</summary>
        public static PronounChoice FindPresetByPrompt(string prompt)
        {
            if (string.IsNullOrWhiteSpace(prompt)) { return null; }
            string normalized = NormalizeSpacing(prompt);
            foreach (PronounChoice preset in All)
            {
                string presetPrompt = preset.Prompt;
                // Both sides go through NormalizeSpacing and are compared ordinally, so a case
                // difference prevents a match. Current prompts are checked before legacy ones, so
                // a current prompt wins when text matches both.
                if (!string.IsNullOrWhiteSpace(presetPrompt) && string.Equals(NormalizeSpacing(presetPrompt), normalized, StringComparison.Ordinal))
                {
                    return preset;
                }
            }
            // Legacy fallback; returns whatever FindPreset gives for the stored id, including
            // null.
            if (LegacyPresetPromptsToId.TryGetValue(normalized, out string presetId)) { return FindPreset(presetId); }
            return null;
        }

        /// <summary>
        /// Same pipeline as ResolvePreset, but it returns the era itself. It separates Default (no
        /// usable input, the catalog flag, or one keyword group) from Minimal (input present but no
        /// rule hit). An ignored gameInput is treated as absent, so the context is tried instead.
        /// </summary>
        public static SessionEraProfile ParseEraProfile(string gameInput, string context = null)
        {
            string slug = string.Empty;
            // The context is trimmed here, unlike in ResolvePreset, so whitespace-only context
            // counts as empty in the checks below.
            string title = context?.Trim() ?? string.Empty;
            bool gameFlag = false;

            if (!string.IsNullOrWhiteSpace(gameInput) && !KnownGameCatalog.IsIgnoredTitle(gameInput))
            {
                if (KnownGameCatalog.TryNormalizeInput(gameInput, out string inputSlug, out string inputTitle, out bool inputFlag))
                {
                    slug = inputSlug;
                    // The third output of TryNormalizeInput is kept only through the catalog; when
                    // set, it forces Default later unless an earlier rule has already returned.
                    gameFlag = inputFlag;
                    if (title.Length == 0) { title = inputTitle; }
                }
                else
                {
                    slug = gameInput.Trim().ToLowerInvariant();
                }
            }
            else if (title.Length > 0 && KnownGameCatalog.TryNormalizeInput(title, out string contextSlug, out string contextTitle, out bool contextFlag))
            {
                // When only the context is usable and the catalog recognizes it, slug and title
                // both come from the catalog and replace the trimmed context; unrecognized context
                // stays as the title with an empty slug.
                slug = contextSlug;
                title = contextTitle;
                gameFlag = contextFlag;
            }

            if (slug.Length == 0 && title.Length == 0) { return SessionEraProfile.Default; }

            if (slug.Length > 0 && SlugToPresetId.TryGetValue(slug, out string presetId))
            {
                // The mapped preset id is converted through ParseEraCode, and an id it does not
                // know yields Default.
                return ParseEraCode(presetId);
            }
            if (slug.Length > 0)
            {
                SessionEraProfile era = GameLookup.GetEraProfile(slug);
                if (era != SessionEraProfile.Default) { return era; }
            }

            string haystack = (slug.Replace('_', ' ') + HashHelper.LookupString(495, 10991, 1, -706265577) + title).ToLowerInvariant();

            // These exact slug comparisons run after the map and the era table but before any
            // keyword search, so they beat every keyword group. Futuristic comes only from
            // GameLookup or these exact slugs; no keyword group yields it.
            if (slug == HashHelper.LookupString(3273, 81639, 17, -981174915) || slug == HashHelper.LookupString(3274, 81656, 14, -1730228403)) { return SessionEraProfile.Futuristic; }

            // The first of these slugs is the same lookup as a needle in ResolvePreset's third
            // keyword group.
            if (slug == HashHelper.LookupString(3218, 81098, 6, -1717926717) || slug == HashHelper.LookupString(3243, 81314, 17, -425370069) || slug == HashHelper.LookupString(3244, 81331, 23, -1842234491)) { return SessionEraProfile.Futuristic; }

            // The order here is Classic, Custom, Retro, while ResolvePreset tests the Custom
            // needles first and the Classic ones last; text that matches both can give a Classic
            // era but the Custom preset.
            if (ContainsAny(haystack, HashHelper.LookupString(3233, 81215, 8, -1135214889), HashHelper.LookupString(3234, 81223, 9, -90554659), HashHelper.LookupString(3235, 81232, 10, -1800586015), HashHelper.LookupString(3236, 81242, 14, -1107704323), HashHelper.LookupString(3237, 81256, 9, -2131437953), HashHelper.LookupString(3238, 81265, 9, -6492937), HashHelper.LookupString(3239, 81274, 11, -1315418507), HashHelper.LookupString(3240, 81285, 8, -310240429), HashHelper.LookupString(3241, 81293, 4, -701917537), HashHelper.LookupString(3242, 81297, 17, -1498378415)))
            {
                return SessionEraProfile.Classic;
            }
            if (ContainsAny(haystack, HashHelper.LookupString(1747, 51444, 9, -844065291), HashHelper.LookupString(3167, 80611, 7, -1195992741), HashHelper.LookupString(3168, 80618, 13, -1375011269), HashHelper.LookupString(3169, 80631, 15, -1527707361), HashHelper.LookupString(3170, 80646, 4, -2057562493), HashHelper.LookupString(3171, 80650, 7, -1611660149), HashHelper.LookupString(3172, 80657, 11, -20844169), HashHelper.LookupString(3173, 80668, 9, -1198607807), HashHelper.LookupString(3174, 80677, 12, -1180338683), HashHelper.LookupString(3175, 80689, 7, -510951405), HashHelper.LookupString(3176, 80696, 4, -1531796193), HashHelper.LookupString(3177, 80700, 9, -602606007), HashHelper.LookupString(3178, 80709, 8, -983915219), HashHelper.LookupString(3179, 80717, 8, -541541817), HashHelper.LookupString(3180, 80725, 12, -1081221153), HashHelper.LookupString(3181, 80737, 10, -518143089), HashHelper.LookupString(3182, 80747, 9, -1868007863), HashHelper.LookupString(3183, 80756, 10, -579852497), HashHelper.LookupString(3184, 80766, 5, -1038848433)))
            {
                return SessionEraProfile.Custom;
            }
            if (ContainsAny(haystack, HashHelper.LookupString(3185, 80771, 10, -1002131481), HashHelper.LookupString(3186, 80781, 10, -608029465), HashHelper.LookupString(3187, 80791, 13, -1439698555), HashHelper.LookupString(3188, 80804, 12, -199009693), HashHelper.LookupString(3189, 80816, 10, -789838137), HashHelper.LookupString(3190, 80826, 10, -204252649), HashHelper.LookupString(3191, 80836, 7, -34353909), HashHelper.LookupString(3192, 80843, 6, -1317132529), HashHelper.LookupString(3193, 80849, 6, -1151914157), HashHelper.LookupString(3194, 80855, 13, -299522257), HashHelper.LookupString(3195, 80868, 14, -1020490013), HashHelper.LookupString(3196, 80882, 13, -1391088341), HashHelper.LookupString(3197, 80895, 19, -1387182267), HashHelper.LookupString(3198, 80914, 6, -1664823811), HashHelper.LookupString(3199, 80920, 13, -589301429), HashHelper.LookupString(3200, 80933, 6, -2072396633), HashHelper.LookupString(3201, 80939, 10, -415638307), HashHelper.LookupString(3202, 80949, 12, -622658649), HashHelper.LookupString(3203, 80961, 5, -591576319), HashHelper.LookupString(3204, 80966, 9, -339534733), HashHelper.LookupString(3205, 80975, 11, -156065999), HashHelper.LookupString(3206, 80986, 8, -1096450447), HashHelper.LookupString(3207, 80994, 12, -1939659889), HashHelper.LookupString(3208, 81006, 13, -1975118175), HashHelper.LookupString(3209, 81019, 11, -1406899721), HashHelper.LookupString(3210, 81030, 8, -1108754945), HashHelper.LookupString(3211, 81038, 12, -410994085), HashHelper.LookupString(3212, 81050, 8, -1908837909), HashHelper.LookupString(3213, 81058, 17, -885176837), HashHelper.LookupString(3214, 81075, 4, -328799523)))
            {
                return SessionEraProfile.Retro;
            }
            // The catalog flag forces Default only after the Classic, Custom and Retro groups have
            // been tried; any needle in this list also gives Default.
            if (gameFlag || ContainsAny(haystack, HashHelper.LookupString(3248, 81392, 3, -1110444631), HashHelper.LookupString(3249, 81395, 16, -1377354479), HashHelper.LookupString(3250, 81411, 10, -381537837), HashHelper.LookupString(3251, 81421, 9, -312546373), HashHelper.LookupString(3252, 81430, 10, -1915895193), HashHelper.LookupString(3253, 81440, 9, -749097113), HashHelper.LookupString(3254, 81449, 13, -887831215), HashHelper.LookupString(3255, 81462, 11, -848546397), HashHelper.LookupString(3256, 81473, 9, -680177625), HashHelper.LookupString(3257, 81482, 7, -69101733), HashHelper.LookupString(3258, 81489, 6, -1789331373), HashHelper.LookupString(3259, 81495, 13, -1326521513), HashHelper.LookupString(3260, 81508, 17, -1509531361), HashHelper.LookupString(3261, 81525, 3, -814152167), HashHelper.LookupString(3262, 81528, 12, -1143599061), HashHelper.LookupString(3263, 81540, 11, -1240385955), HashHelper.LookupString(3264, 81551, 10, -281991713), HashHelper.LookupString(3265, 81561, 5, -175110803), HashHelper.LookupString(3266, 81566, 10, -1221117467), HashHelper.LookupString(3267, 81576, 10, -555411207), HashHelper.LookupString(3268, 81586, 6, -2088074139), HashHelper.LookupString(3269, 81592, 11, -1557926791), HashHelper.LookupString(3270, 81603, 15, -1778383041), HashHelper.LookupString(3271, 81618, 10, -1484879655), HashHelper.LookupString(3272, 81628, 11, -1042065259)))
            {
                return SessionEraProfile.Default;
            }

            // modernCue combines one exact slug with part of ResolvePreset's third keyword group
            // and two extra needles. The next line tests most of the rest of that group plus
            // further needles; together they cover all but one needle of it, and either route
            // gives Modern.
            bool modernCue = slug == HashHelper.LookupString(3245, 81354, 17, -538270747) || ContainsAny(haystack, HashHelper.LookupString(3215, 81079, 6, -1094431769), HashHelper.LookupString(3223, 81127, 16, -1887640667), HashHelper.LookupString(3221, 81113, 7, -1271532237), HashHelper.LookupString(3222, 81120, 7, -1858561273), HashHelper.LookupString(3224, 81143, 13, -2003369731), HashHelper.LookupString(3225, 81156, 16, -1375944819), HashHelper.LookupString(3229, 81189, 6, -1850658051), HashHelper.LookupString(3230, 81195, 9, -1534830451), HashHelper.LookupString(3231, 81204, 6, -1385483041), HashHelper.LookupString(3232, 81210, 5, -299659939), HashHelper.LookupString(3246, 81371, 7, -1136671377), HashHelper.LookupString(3247, 81378, 14, -55336961));
            if (modernCue || ContainsAny(haystack, HashHelper.LookupString(3216, 81085, 8, -1329289497), HashHelper.LookupString(3217, 81093, 5, -1861894367), HashHelper.LookupString(3218, 81098, 6, -1717926717), HashHelper.LookupString(3219, 81104, 5, -1962930943), HashHelper.LookupString(3220, 81109, 4, -1379479723), HashHelper.LookupString(3226, 81172, 7, -1748360977), HashHelper.LookupString(3275, 81670, 7, -1146318285), HashHelper.LookupString(3276, 81677, 6, -1139391129), HashHelper.LookupString(3277, 81683, 6, -180153689), HashHelper.LookupString(3228, 81183, 6, -60912113), HashHelper.LookupString(3278, 81689, 8, -1624286529))) { return SessionEraProfile.Modern; }

            // Input was present but matched no rule.
            return SessionEraProfile.Minimal;
        }

        public static SessionEraProfile ParseEraCode(string code)
        {
            // A null code stays null and falls through to Default. Otherwise only the input is
            // trimmed and lowercased before exact comparison with each lookup.
            string key = code?.Trim().ToLowerInvariant();
            if (key == HashHelper.LookupString(3019, 78741, 10, -1840713825)) { return SessionEraProfile.Custom; }
            if (key == HashHelper.LookupString(3020, 78751, 11, -707238985)) { return SessionEraProfile.Classic; }
            if (key == HashHelper.LookupString(3021, 78762, 11, -1878879)) { return SessionEraProfile.Modern; }
            if (key == HashHelper.LookupString(3166, 80600, 11, -1070858985)) { return SessionEraProfile.Retro; }
            if (key == HashHelper.LookupString(3018, 78731, 10, -230286431)) { return SessionEraProfile.Minimal; }
            // Futuristic is never returned here; an unknown or null code gives Default.
            return SessionEraProfile.Default;
        }

        public static SessionEraProfile DetectEraProfile(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) { return SessionEraProfile.Default; }
            // Hyphens and spaces become underscores, e.g. " Foo Bar-X " becomes "foo_bar_x", so
            // the substring checks below see that form.
            string key = text.Trim().ToLowerInvariant().Replace('-', '_').Replace(' ', '_');
            // Groups run Custom, Classic, Retro, Modern, Futuristic, Minimal, and the first hit
            // wins. Substring Contains is ordinal, and some groups also accept an exact match on a
            // preset id lookup.
            if (key == HashHelper.LookupString(3019, 78741, 10, -1840713825) || key.Contains(HashHelper.LookupString(3290, 81783, 5, -1602682407)) || key.Contains(HashHelper.LookupString(3291, 81788, 6, -1598006753)) || key.Contains(HashHelper.LookupString(1747, 51444, 9, -844065291)) || key.Contains(HashHelper.LookupString(3292, 81794, 6, -1147851845))) { return SessionEraProfile.Custom; }
            if (key.Contains(HashHelper.LookupString(3286, 81747, 12, -1264754075)) || key.Contains(HashHelper.LookupString(3287, 81759, 8, -1729891995)) || key.Contains(HashHelper.LookupString(3288, 81767, 12, -1963502229)) || key.Contains(HashHelper.LookupString(3289, 81779, 4, -903342233)) || key == HashHelper.LookupString(3020, 78751, 11, -707238985)) { return SessionEraProfile.Classic; }
            if (key.Contains(HashHelper.LookupString(3281, 81715, 7, -89756769)) || key.Contains(HashHelper.LookupString(3282, 81722, 8, -1379472199)) || key.Contains(HashHelper.LookupString(3293, 81800, 4, -1417212623)) || key == HashHelper.LookupString(3166, 80600, 11, -1070858985)) { return SessionEraProfile.Retro; }
            if (key.Contains(HashHelper.LookupString(97, 2500, 7, -177248869)) || key.Contains(HashHelper.LookupString(3283, 81730, 7, -525776717)) || key.Contains(HashHelper.LookupString(3232, 81210, 5, -299659939)) || key.Contains(HashHelper.LookupString(3246, 81371, 7, -1136671377))) { return SessionEraProfile.Modern; }
            if (key.Contains(HashHelper.LookupString(3284, 81737, 5, -1770784765)) || key.Contains(HashHelper.LookupString(3226, 81172, 7, -1748360977)) || key.Contains(HashHelper.LookupString(3275, 81670, 7, -1146318285))) { return SessionEraProfile.Futuristic; }
            if (key.Contains(HashHelper.LookupString(3279, 81697, 6, -1928240183)) || key.Contains(HashHelper.LookupString(3280, 81703, 12, -1993068483)) || key.Contains(HashHelper.LookupString(3285, 81742, 5, -388951531)) || key == HashHelper.LookupString(3018, 78731, 10, -230286431)) { return SessionEraProfile.Minimal; }
            // No group matched.
            return SessionEraProfile.Default;
        }

        /// <summary>
        /// Minimal, Default and any other value share prompt slot 10; Futuristic has its own slot 7
        /// even though ParseEraCode never yields it.
        /// </summary>
        public static string EraDisplayName(SessionEraProfile era)
        {
            switch (era)
            {
                case SessionEraProfile.Classic: return LexiconCache.GetPrompt(5);
                case SessionEraProfile.Modern: return LexiconCache.GetPrompt(6);
                case SessionEraProfile.Futuristic: return LexiconCache.GetPrompt(7);
                case SessionEraProfile.Retro: return LexiconCache.GetPrompt(8);
                case SessionEraProfile.Custom: return LexiconCache.GetPrompt(9);
                default: return LexiconCache.GetPrompt(10);
            }
        }

        /// <summary>
        /// Fails and leaves the instruction empty unless FindPresetByPrompt resolves the text. For
        /// the preset PresetForEra uses for Modern and Futuristic, the instruction is the era's
        /// display name when era is one of those two, and otherwise that preset's parsed-era
        /// display name. For every other preset it is prompt slot 11, whatever the era.
        /// </summary>
        public static bool TryBuildEraInstruction(string styleInstruction, SessionEraProfile era, out string instruction)
        {
            instruction = string.Empty;
            if (string.IsNullOrWhiteSpace(styleInstruction)) { return false; }
            PronounChoice preset = FindPresetByPrompt(styleInstruction);
            if (preset == null) { return false; }
            // For any preset other than the Modern and Futuristic one, this value is replaced
            // below by slot 11. It survives only on that preset's path when era is neither Modern
            // nor Futuristic.
            instruction = EraDisplayName(ParseEraCode(preset.Id));
            if (string.Equals(preset.Id, HashHelper.LookupString(3021, 78762, 11, -1878879), StringComparison.OrdinalIgnoreCase))
            {
                bool eraSpecific = era == SessionEraProfile.Modern || era == SessionEraProfile.Futuristic;
                if (eraSpecific)
                {
                    instruction = EraDisplayName(era);
                    return true;
                }
                return true;
            }
            instruction = LexiconCache.GetPrompt(11);
            return true;
        }

        /// <summary>
        /// Stops at the first needle found and returns false when there are no needles. The match
        /// is ordinal and case-sensitive, and callers lowercase only the haystack.
        /// </summary>
        private static bool ContainsAny(string text, params string[] needles)
        {
            foreach (string needle in needles)
            {
                if (text.Contains(needle, StringComparison.Ordinal)) { return true; }
            }
            return false;
        }

        private static string NormalizeSpacing(string text)
        {
            // Replaces each non-overlapping occurrence of a two-character lookup with a
            // one-character lookup in a single pass, then trims both ends. FindPresetByPrompt
            // applies it to both sides when comparing current prompts, while legacy-map keys are
            // used as stored.
            return text.Replace(HashHelper.LookupString(778, 23316, 2, -1256814443), HashHelper.LookupString(1017, 32152, 1, -1106665805), StringComparison.Ordinal).Trim();
        }
    }
}
