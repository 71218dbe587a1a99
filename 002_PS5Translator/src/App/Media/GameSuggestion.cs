/*
 * Immutable autocomplete row: slug to select, title shown, and a badge label that may be empty.
 */
namespace App.Media;

public sealed class GameSuggestion
{
    public GameSuggestion(string slug, string title, string metaBadge)
    {
        Slug = slug;
        Title = title;
        MetaBadge = metaBadge;
    }

    public string Slug { get; }

    public string Title { get; }

    public string MetaBadge { get; }
}
