using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace App.LiveSession;

/// <summary>
/// Fills a text block with runs whose foreground comes from a theme resource key.
/// </summary>
public static class InlineSegmentWriter
{
    public static void WriteSegments(TextBlock target, params (string Text, string BrushKey, bool SemiBold)[] segments)
    {
        if (target == null)
            return;

        // Clearing first means a call with only empty segments leaves the block blank.
        target.Inlines.Clear();
        foreach (var (text, brushKey, semiBold) in segments)
        {
            if (string.IsNullOrEmpty(text))
                continue;

            var run = new Run(text);
            if (semiBold)
                run.FontWeight = FontWeights.SemiBold;
            // This sets a resource reference, not a fixed brush, so runs follow later theme
            // changes.
            run.SetResourceReference(TextElement.ForegroundProperty, brushKey);
            target.Inlines.Add(run);
        }
    }
}
