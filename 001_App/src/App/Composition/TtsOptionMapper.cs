using System;
using System.Collections.Generic;
using System.Linq;
using PS5Translator.Core.Modules.Tts;

namespace App.Composition
{
    /// <summary>
    /// Maps the speech panel's controls to option values: the quality tier and its key, the engine
    /// tag of the engine combo, the disabled-voice ids kept in settings, and the preview line. One
    /// instance is created per ServiceContainer and handed to its TtsAndVoicePanel.
    /// </summary>
    public sealed class TtsOptionMapper
    {
        private static string NormalTierKey => EmbeddedResourceStore.Lookup(193, 6354, 4, -1818877825);

        private static string TurboTierKey => EmbeddedResourceStore.Lookup(1768, 50382, 8, -2092353581);

        /// <summary>
        /// The key the panel and its events use for a tier: High is the Turbo key, anything else the
        /// Normal key.
        /// </summary>
        public static string ToTierKey(VieNeuQualityTier tier)
        {
            return tier == VieNeuQualityTier.High ? TurboTierKey : NormalTierKey;
        }

        /// <summary>
        /// Only the Turbo key (trimmed, any case) gives High. Null, blank or unknown keys give
        /// Standard.
        /// </summary>
        public static VieNeuQualityTier ParseTier(string key)
        {
            return string.Equals(key?.Trim(), TurboTierKey, StringComparison.OrdinalIgnoreCase)
                ? VieNeuQualityTier.High
                : VieNeuQualityTier.Standard;
        }

        /// <summary>Ids sorted without regard to case, so saved settings keep a stable order.</summary>
        public static List<string> SortVoiceIds(IEnumerable<string> voiceIds)
        {
            List<string> list = new List<string>(voiceIds ?? Array.Empty<string>());
            list.Sort(StringComparer.OrdinalIgnoreCase);
            return list;
        }

        /// <summary>
        /// Trimmed ids of voices the catalogue knows. Blank and unknown ids are dropped; a null list
        /// gives none.
        /// </summary>
        public static IEnumerable<string> FilterKnownVoiceIds(IReadOnlyList<string> voiceIds)
        {
            if (voiceIds == null)
            {
                return Array.Empty<string>();
            }
            return voiceIds
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Select(id => id.Trim())
                .Where(id => global::App.VoiceNameFormatter.FindVoice(id) != null)
                .ToList();
        }

        /// <summary>
        /// Engine tags are 0 to 5. Any other value is 0, which the panel saves as Standard.
        /// </summary>
        public static int NormalizeEngineTag(int tag)
        {
            return tag is >= 0 and <= 5 ? tag : 0;
        }

        /// <summary>
        /// The line the preview button speaks. With multi-character voices on, the line is spoken
        /// as dialogue, so it is a short spoken exchange; otherwise a plain sentence.
        /// </summary>
        public static string GetPreviewVoiceId(bool multiCharacterVoices)
        {
            return multiCharacterVoices
                ? "Xin chào! Đây là giọng đọc thử cho phụ đề có nhiều nhân vật."
                : "Xin chào! Đây là giọng đọc thử cho phụ đề.";
        }
    }
}
