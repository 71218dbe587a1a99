/*
 * Immutable per-line result that pairs a game with its raw and canonical speaker, the listener,
 * the resolved pronoun rule and a prompt hint string.
 */
namespace PronounGuides;

public readonly struct ResolvedLine
{
    public ResolvedLine(
        string gameId,
        bool hasSpeaker,
        string rawSpeaker,
        string canonicalSpeaker,
        string CanonicalListener,
        ResolvedPronounRule rule,
        string PromptHint)
    {
        GameId = gameId;
        HasSpeaker = hasSpeaker;
        RawSpeaker = rawSpeaker;
        CanonicalSpeaker = canonicalSpeaker;
        this.CanonicalListener = CanonicalListener;
        Rule = rule;
        this.PromptHint = PromptHint;
    }

    public string GameId { get; }

    /// <summary>
    /// The caller supplies HasSpeaker; it is not derived from RawSpeaker.
    /// </summary>
    public bool HasSpeaker { get; }

    public string RawSpeaker { get; }

    public string CanonicalSpeaker { get; }

    public string CanonicalListener { get; }

    public ResolvedPronounRule Rule { get; }

    public string PromptHint { get; }
}
