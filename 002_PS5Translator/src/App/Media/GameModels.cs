/*
 * Immutable data carriers for the media layer: session reset flags, player status, region
 * selection, per-game box and file counts, clear results, game records, recent games and content
 * source info. Each type takes every value in its constructor and exposes only get-only
 * properties, so an instance cannot change after it is built. The types differ in null handling.
 * GameRecord, RecentGame and ContentSourceInfo turn null strings into empty strings. The other
 * types keep nullable GameId and FilePath values as given, so their callers must still check for
 * null.
 */
using PS5Translator.Core.Abstractions;

namespace App.Media;

public sealed class SessionResetFlags
{
    /// <summary>
    /// Each flag is set once through tuple assignment, in the same order as the parameters.
    /// Swapping two arguments of the same type compiles silently, so callers must match this order.
    /// </summary>
    public SessionResetFlags(bool modeChanged, bool closePlayerWindow, bool cancelInFlightPlayerConnect, bool stopActiveSession, bool requiresUserConfirmation, bool dismissTransientOverlays) => (ModeChanged, ClosePlayerWindow, CancelInFlightPlayerConnect, StopActiveSession, RequiresUserConfirmation, DismissTransientOverlays) = (modeChanged, closePlayerWindow, cancelInFlightPlayerConnect, stopActiveSession, requiresUserConfirmation, dismissTransientOverlays);
    public bool ModeChanged { get; }
    public bool ClosePlayerWindow { get; }
    public bool CancelInFlightPlayerConnect { get; }
    public bool StopActiveSession { get; }
    public bool RequiresUserConfirmation { get; }
    public bool DismissTransientOverlays { get; }
}

public sealed class PlayerStatus
{
    /// <summary>
    /// GameId stays null when none is given. SourceMode is stored as a raw int with no range check.
    /// </summary>
    public PlayerStatus(bool isRunning, int sourceMode, string? gameId) => (IsRunning, SourceMode, GameId) = (isRunning, sourceMode, gameId);
    public bool IsRunning { get; }
    public int SourceMode { get; }
    public string? GameId { get; }
}

public sealed class RegionSelection
{
    /// <summary>
    /// Roi is a NormalizedRect from the core abstractions, and it is stored as given without
    /// validation.
    /// </summary>
    public RegionSelection(string? gameId, NormalizedRect roi) => (GameId, Roi) = (gameId, roi);
    public string? GameId { get; }
    public NormalizedRect Roi { get; }
}

public sealed class GameBoxSummary
{
    /// <summary>
    /// BoxCount is not range-checked, so a negative count passes through unchanged.
    /// </summary>
    public GameBoxSummary(string? gameId, int boxCount) => (GameId, BoxCount) = (gameId, boxCount);
    public string? GameId { get; }
    public int BoxCount { get; }
}

public sealed class GameFileEntry
{
    public GameFileEntry(string? gameId, string? filePath, int entryCount) => (GameId, FilePath, EntryCount) = (gameId, filePath, entryCount);
    public string? GameId { get; }
    public string? FilePath { get; }
    public int EntryCount { get; }
}

public sealed class ClearResult
{
    /// <summary>
    /// The count is copied as given. Nothing here ties it to any other object.
    /// </summary>
    public ClearResult(int clearedCount) => ClearedCount = clearedCount;
    public int ClearedCount { get; }
}

public sealed class GameRecord
{
    /// <summary>
    /// Every string property is non-null, because null inputs become string.Empty. Code that reads
    /// these properties can therefore test for emptiness instead of null.
    /// </summary>
    public GameRecord(string? gameId, string? displayName, string? filePath, string? version) => (GameId, DisplayName, FilePath, Version) = (gameId ?? string.Empty, displayName ?? string.Empty, filePath ?? string.Empty, version ?? string.Empty);
    public string GameId { get; }
    public string DisplayName { get; }
    public string FilePath { get; }
    public string Version { get; }
}

public sealed class RecentGame
{
    /// <summary>
    /// Nulls become empty strings here too. WasActive is copied unchanged.
    /// </summary>
    public RecentGame(string? displayName, string? filePath, bool wasActive) => (DisplayName, FilePath, WasActive) = (displayName ?? string.Empty, filePath ?? string.Empty, wasActive);
    public string DisplayName { get; }
    public string FilePath { get; }
    public bool WasActive { get; }
}

public sealed class ContentSourceInfo
{
    /// <summary>
    /// Slug, Title and Source default to empty strings. ResetLayoutProbe is a plain flag copied as
    /// given.
    /// </summary>
    public ContentSourceInfo(string? slug, string? title, string? source, bool resetLayoutProbe) => (Slug, Title, Source, ResetLayoutProbe) = (slug ?? string.Empty, title ?? string.Empty, source ?? string.Empty, resetLayoutProbe);
    public string Slug { get; }
    public string Title { get; }
    public string Source { get; }
    public bool ResetLayoutProbe { get; }
}
