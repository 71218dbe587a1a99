/*
 * Decides how awake the display should be kept while a frame source runs and passes that level to
 * an injected callback. ResolveLevelForSession reads the source and its session flags for
 * ComputeAwakeLevel, and a caller hands the result to SetLevel. SetLevel, ResetLevel and Dispose
 * share Snapshot under SyncRoot, so the callback runs only when the effective level changes.
 */
using System;
using DictionaryCatalog;
using PS5Translator.Core.Abstractions;
using PS5Translator.Core.Modules.LiveSession;
using RemotePlay.Sessions;

namespace App.Media;

public sealed class DisplayAwakeController : IDisposable
{
    /// <summary>
    /// Invoked while SyncRoot is held, so calls to it never overlap.
    /// </summary>
    readonly Action<DisplayAwakeLevel> SetThreadExecutionState;
    DisplayAwakeLevel Snapshot;
    bool IsDisposed;
    readonly object SyncRoot = new();

    public DisplayAwakeController(Action<DisplayAwakeLevel> setThreadExecutionState)
    {
        SetThreadExecutionState = setThreadExecutionState ?? throw new ArgumentNullException(nameof(setThreadExecutionState));
    }

    public DisplayAwakeLevel CurrentLevel
    {
        get
        {
            lock (SyncRoot)
                return Snapshot;
        }
    }

    /// <summary>
    /// Trims the name and drops a trailing ".exe" in any case before matching; " PWSH.EXE " becomes
    /// "PWSH" and matches, while ".exe" alone trims to empty and returns false.
    /// </summary>
    public static bool IsCompanionProcessName(string? processName)
    {
        if (string.IsNullOrWhiteSpace(processName))
            return false;
        var name = processName.Trim();
        if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            name = name[..^4];
        if (name.Length == 0)
            return false;
        return name.Equals("powershell", StringComparison.OrdinalIgnoreCase)
            || name.Equals("pwsh", StringComparison.OrdinalIgnoreCase)
            || name.Equals("", StringComparison.OrdinalIgnoreCase)
            || name.Equals("", StringComparison.OrdinalIgnoreCase)
            || name.Equals("", StringComparison.OrdinalIgnoreCase)
            || name.Contains("pwsh", StringComparison.OrdinalIgnoreCase)
            || name.Contains("powershell", StringComparison.OrdinalIgnoreCase);
    }

    public static DisplayAwakeLevel ResolveLevelForSession(
        IFrameSource? source,
        bool overlayEnabled,
        bool showCaptureInOverlay,
        int displayMode,
        string? processName = null)
    {
        var active = source is not null && source.IsRunning;
        // Only a RemotePlaySession supplies the headless and fatal flags; any other source passes
        // false for both.
        var session = source as RemotePlaySession;
        return ComputeAwakeLevel(
            active,
            overlayEnabled,
            session is not null,
            session?.IsHeadlessTvCompanion ?? false,
            session?.IsFatalDisconnected ?? false,
            showCaptureInOverlay,
            displayMode,
            processName);
    }

    public static DisplayAwakeLevel ComputeAwakeLevel(
        bool gameActive,
        bool overlayEnabled,
        bool hasRemotePlaySession,
        bool headlessTvCompanion,
        bool fatalDisconnected,
        bool showCaptureInOverlay,
        int displayMode,
        string? processName = null)
    {
        // Checked first, so an enabled overlay with a running source gives On even with no session
        // or after a fatal disconnect.
        if (gameActive && overlayEnabled)
            return DisplayAwakeLevel.On;

        if (!gameActive || !hasRemotePlaySession || fatalDisconnected)
            return DisplayAwakeLevel.Off;

        if (!headlessTvCompanion)
            return DisplayAwakeLevel.On;

        // For a headless companion, showCaptureInOverlay true, displayMode 0 and "pwsh.exe" give
        // On; the same with displayMode 1 gives Dim.
        if (showCaptureInOverlay && displayMode == 0 && IsCompanionProcessName(processName))
            return DisplayAwakeLevel.On;

        return DisplayAwakeLevel.Dim;
    }

    public DisplayAwakeLevel SetLevel(DisplayAwakeLevel desired)
    {
        lock (SyncRoot)
        {
            // If the effective level equals Snapshot nothing is called, so repeating a level is
            // cheap; the return is the level now in force.
            if (TryBeginTransition(desired, out var effective))
            {
                Snapshot = effective;
                // Snapshot is assigned first, so it holds the new level even if the callback
                // throws.
                ApplyExecutionState(effective);
            }
            return Snapshot;
        }
    }

    public void ResetLevel()
    {
        SetLevel(DisplayAwakeLevel.Off);
    }

    public void Dispose()
    {
        lock (SyncRoot)
        {
            if (IsDisposed)
                return;
            // Set before the Off push, so a second Dispose returns at once and later SetLevel
            // calls resolve to Off without calling back.
            IsDisposed = true;
            if (Snapshot == DisplayAwakeLevel.Off)
                return;
            Snapshot = DisplayAwakeLevel.Off;
            ApplyExecutionState(DisplayAwakeLevel.Off);
        }
    }

    bool TryBeginTransition(DisplayAwakeLevel desired, out DisplayAwakeLevel effective)
    {
        var supported = desired == DisplayAwakeLevel.On || desired == DisplayAwakeLevel.Dim;
        // Any value other than On or Dim is treated as Off.
        var requested = supported ? desired : DisplayAwakeLevel.Off;
        effective = IsDisposed ? DisplayAwakeLevel.Off : requested;
        return effective != Snapshot;
    }

    void ApplyExecutionState(DisplayAwakeLevel level)
    {
        // Callback exceptions are swallowed, so they never escape SetLevel or Dispose.
        try
        {
            SetThreadExecutionState(level);
        }
        catch
        {
        }
    }
}
