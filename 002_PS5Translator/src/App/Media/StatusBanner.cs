/*
 * Immutable banner from BuildSyncStatusBanner: brush key, bold-warning flag and message text.
 */
namespace App.Media;

public sealed class StatusBanner
{
    public StatusBanner(
        string? brushKey,
        bool isBoldWarning,
        string message)
    {
        BrushKey = brushKey;
        IsBoldWarning = isBoldWarning;
        Message = message;
    }

    public string? BrushKey { get; }

    public bool IsBoldWarning { get; }

    public string Message { get; }
}
