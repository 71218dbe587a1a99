/*
 * Immutable view objects for a game's pronoun guide: characters with descriptive text fields,
 * speaker→listener pronoun rows, and a GameGuide that bundles both lists with flags for
 * static-guide and user-override origin. Every constructor stores its arguments as given, without
 * validation.
 */
namespace PronounGuides;

public sealed class CharacterInfo
{
    public CharacterInfo(
        string name,
        string gender,
        string age,
        string defaultTone,
        string Role,
        List<string> aliases,
        string source,
        string? VoiceId = null)
    {
        Name = name;
        Gender = gender;
        Age = age;
        DefaultTone = defaultTone;
        this.Role = Role;
        Aliases = aliases;
        Source = source;
        this.VoiceId = VoiceId;
    }

    public string Name { get; }

    public string Gender { get; }

    public string Age { get; }

    public string DefaultTone { get; }

    public string Role { get; }

    /// <summary>
    /// The list is held by reference, so later changes made by the caller or through Aliases show
    /// here; only the property is read-only, not the list.
    /// </summary>
    public List<string> Aliases { get; }

    public string Source { get; }

    public string? VoiceId { get; }
}

/// <summary>One speaker→listener row.</summary>
public sealed class SpeechPairContext
{
    public SpeechPairContext(
        string speaker,
        string listener,
        string Self,
        string Other,
        string SelfPlural,
        string tone,
        string source)
    {
        Speaker = speaker;
        Listener = listener;
        this.Self = Self;
        this.Other = Other;
        this.SelfPlural = SelfPlural;
        Tone = tone;
        Source = source;
    }

    public string Speaker { get; }

    public string Listener { get; }

    public string Self { get; }

    public string Other { get; }

    public string SelfPlural { get; }

    /// <summary>
    /// Tone is kept as text here, whereas ResolvedPronounRule holds a PronounTone value.
    /// </summary>
    public string Tone { get; }

    public string Source { get; }
}

public sealed class GameGuide
{
    /// <summary>
    /// The lists are stored as passed, and nothing checks that pair speakers or listeners appear
    /// among Characters.
    /// </summary>
    public GameGuide(
        string gameId,
        bool hasStaticGuide,
        bool hasUserOverride,
        IReadOnlyList<CharacterInfo> characters,
        IReadOnlyList<SpeechPairContext> pairs)
    {
        GameId = gameId;
        HasStaticGuide = hasStaticGuide;
        HasUserOverride = hasUserOverride;
        Characters = characters;
        Pairs = pairs;
    }

    public string GameId { get; }

    public bool HasStaticGuide { get; }

    public bool HasUserOverride { get; }

    public IReadOnlyList<CharacterInfo> Characters { get; }

    public IReadOnlyList<SpeechPairContext> Pairs { get; }
}
