using System.Windows;
using System.Windows.Controls;

namespace App.LiveSession;

/// <summary>
/// Represents a labelled entry with a detail text and a dot brush key.
/// </summary>
internal sealed class ComboEntryText
{
    /// <summary>
    /// Initializes a new entry.
    /// </summary>
    public ComboEntryText(string label, string detail, string dotBrushKey)
    {
        // All three values are stored as given, with no null or empty check, so callers must
        // supply the label, detail and brush key.
        Label = label;
        Detail = detail;
        DotBrushKey = dotBrushKey;
    }

    /// <summary>
    /// Gets the short label.
    /// </summary>
    public string Label { get; }

    /// <summary>
    /// Gets the description displayed beside the label.
    /// </summary>
    public string Detail { get; }

    /// <summary>
    /// Gets the theme resource key used to color the small status dot.
    /// </summary>
    public string DotBrushKey { get; }
}
