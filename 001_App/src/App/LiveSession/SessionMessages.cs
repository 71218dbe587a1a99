using PS5Translator.Core.Text;

namespace App.LiveSession
{
    // Messages the live session publishes on the event bus (Messaging.EventBus).

    /// <summary>A Remote Play session ended with a fatal disconnect.</summary>
    public sealed record FatalDisconnectMessage(string Reason);

    /// <summary>A capture or live-audio session started or stopped (Mode is the source combo index).</summary>
    public sealed record SessionStatusEvent(bool IsRunning, int Mode, string GameId);

    /// <summary>
    /// The session's state for the presence service: HasGameProfile is false for an unknown or
    /// generic game; IsPlayStationMode is true for the capture-card and Remote Play sources (1, 3, 4).
    /// </summary>
    public sealed record SessionModeChanged(bool IsRunning, bool HasGameProfile, bool IsPlayStationMode);

    /// <summary>The pacing the pipeline switched to.</summary>
    public sealed record SubtitlePacingChanged(SubtitlePacingMode Mode, string GameId);

    /// <summary>The translation memory was cleared (RemovedCount entries).</summary>
    public sealed record TranslationRequested(int RemovedCount);
}
