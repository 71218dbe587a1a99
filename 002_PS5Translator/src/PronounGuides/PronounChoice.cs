/*
 * Holds one selectable choice with an id, label and description. Its prompt comes either from a
 * string given to the public constructor or, through the internal constructor, from LexiconCache
 * by index.
 */
using App;

namespace PronounGuides;

public sealed class PronounChoice
{
    private readonly int _promptIndex;
    private readonly string? _prompt;
    private readonly string _id;
    private readonly string _label;
    private readonly string _description;

    public PronounChoice(string id, string label, string description, string prompt)
    {
        _id = id;
        _label = label;
        _description = description;
        _prompt = prompt;
        _promptIndex = -1;
    }

    internal PronounChoice(string id, string label, string description, int promptIndex)
    {
        _id = id;
        _label = label;
        _description = description;
        _promptIndex = promptIndex;
    }

    public string Id => _id;

    public string Label => _label;

    public string Description => _description;

    public string Prompt
    {
        get
        {
            // A negative index marks an inline prompt. The internal constructor leaves _prompt
            // null, so a negative index passed there yields an empty string.
            if (_promptIndex < 0)
                return _prompt ?? string.Empty;

            return LexiconCache.GetPrompt(_promptIndex);
        }
    }
}
