using PronounGuides;
using PS5Translator.Core.Text;
using Support;

namespace App.Media;

public sealed class SubtitleModeSelection // Describes the effective pacing mode chosen for a game.
{
    public SubtitleModeSelection(SubtitlePacingMode effectiveMode, string? gameId) => (EffectiveMode, GameId) = (effectiveMode, gameId);
    public SubtitlePacingMode EffectiveMode { get; }
    public string? GameId { get; }
}

public sealed class TypewriterPacingState
{
    /// <summary>
    /// Volatile so a flag written on one thread is seen by readers on other threads; the two flags
    /// are read separately, never as one snapshot.
    /// </summary>
    private volatile bool _pacingOccurrenceEnabled;
    private volatile bool _noticeDismissedInSession;

    public bool IsActive => _pacingOccurrenceEnabled;

    public bool IsDismissedInSession => _noticeDismissedInSession; // True once the user dismissed the pacing notice this session.

    public void Reset() // Clear active and dismissed state.
    {
        _pacingOccurrenceEnabled = false;
        _noticeDismissedInSession = false;
    }

    public string? ApplyPacingMode(SubtitlePacingMode persistedMode) // Only the manual mode enables the occurrence; returns its status text, or null when disabled.
    {
        // Every mode other than Manual turns the occurrence off.
        bool enabled = persistedMode == SubtitlePacingMode.Manual;
        _pacingOccurrenceEnabled = enabled;
        if (!enabled) return null;
        return SubtitleHelpers.GetDefaultLabels().Item3;
    }

    public string DismissAndStop(SubtitlePipeline? pipeline) // Records a session dismissal, stops the occurrence and switches the pipeline back to adaptive pacing.
    {
        _pacingOccurrenceEnabled = false;
        _noticeDismissedInSession = true;
        // With no pipeline the flags still change and the message is still returned.
        pipeline?.SetPacingOverride(SubtitlePacingMode.Adaptive);
        return HashHelper.LookupString(4988, 113458, 103, -2114195409);
    }

    /// <summary>
    /// Records the dismissal without stopping the occurrence or touching the pipeline.
    /// </summary>
    public void MarkDismissed()
    {
        _noticeDismissedInSession = true;
    }

    public TypewriterPacingNoticeDto BuildNotice(bool sourceSupported) // Show the notice while the source is supported and the occurrence is active; confirmation is required until dismissed for the session.
    {
        bool show = sourceSupported && _pacingOccurrenceEnabled;
        // After MarkDismissed an active occurrence still shows the notice, but without asking for
        // confirmation.
        bool requireConfirmation = show && !_noticeDismissedInSession;
        var copy = SubtitleHelpers.GetDefaultLabels();
        return new TypewriterPacingNoticeDto(show, requireConfirmation, copy.Item1, copy.Item2);
    }
}
