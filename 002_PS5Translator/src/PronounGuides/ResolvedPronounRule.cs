/*
 * Holds the resolved self, other and plural forms, a PronounTone and a source label. HasAnyRewrite
 * is true when any form is non-blank or the tone is not Intimate.
 */
using PS5Translator.Core.Pronouns;

namespace PronounGuides;

/// <summary>
/// Resolved directional pronouns for one speaker→listener utterance.
/// </summary>
public sealed class ResolvedPronounRule
{
    public ResolvedPronounRule(string self, string other, string selfPlural, PronounTone tone, string Source)
    {
        Self = self;
        Other = other;
        SelfPlural = selfPlural;
        Tone = tone;
        this.Source = Source;
    }

    public string Self { get; }

    public string Other { get; }

    public string SelfPlural { get; }

    public PronounTone Tone { get; }

    public string Source { get; }

    /// <summary>
    /// Example: all three forms blank with Tone Intimate gives false, while blank forms with a
    /// Neutral tone give true.
    /// </summary>
    public bool HasAnyRewrite =>
        !string.IsNullOrWhiteSpace(Self)
        || !string.IsNullOrWhiteSpace(Other)
        || !string.IsNullOrWhiteSpace(SelfPlural)
        || Tone != PronounTone.Intimate;
}
