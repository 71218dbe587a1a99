/*
 * Maps a configured shortcut name plus modifier keys to a game-player action. ParseShortcutAction
 * refuses any press with Control or Alt, then picks an action from the trimmed name, with Shift
 * and the canCapture and canExit flags choosing between variants. MatchesShortcutName reports
 * whether a name belongs to this shortcut set.
 */
using System;
using PS5Translator.Core.Input;
using PS5Translator.Core.Modules.LiveSession;

namespace App.Media;

public static class GamePlayerShortcutParser
{
    public static GamePlayerShortcutAction ParseShortcutAction(
        string? spec,
        bool control,
        bool alt,
        bool shift,
        bool canCapture,
        bool canExit)
    {
        if (string.IsNullOrWhiteSpace(spec))
            return GamePlayerShortcutAction.None;
        if (control || alt)
            return GamePlayerShortcutAction.None;

        var value = spec.Trim();
        // Unavailable actions become None rather than falling through to other names;
        // captureOverlay with canExit false gives None.
        if (value.Equals("captureOverlay", StringComparison.OrdinalIgnoreCase))
            return canExit ? GamePlayerShortcutAction.Exit : GamePlayerShortcutAction.None;
        if (value.Equals("disableVoice", StringComparison.OrdinalIgnoreCase))
            return shift ? GamePlayerShortcutAction.VolumeUp : GamePlayerShortcutAction.VolumeDown;
        if (value.Equals("CaptureWindow", StringComparison.OrdinalIgnoreCase))
            return shift ? GamePlayerShortcutAction.Pause : GamePlayerShortcutAction.Mute;
        if (value.Equals("takeScreenshot", StringComparison.OrdinalIgnoreCase))
            return canCapture ? GamePlayerShortcutAction.Screenshot : GamePlayerShortcutAction.None;
        // With Shift held this name yields None rather than Pause.
        if (value.Equals("ToggleRecord", StringComparison.OrdinalIgnoreCase))
            return shift ? GamePlayerShortcutAction.None : GamePlayerShortcutAction.Pause;
        return GamePlayerShortcutAction.None;
    }

    public static bool MatchesShortcutName(string? spec, bool control, bool includeExit)
    {
        if (control || string.IsNullOrWhiteSpace(spec))
            return false;
        var value = spec.Trim();
        if (value.Equals("takeScreenshot", StringComparison.OrdinalIgnoreCase)
            || value.Equals("disableVoice", StringComparison.OrdinalIgnoreCase)
            || value.Equals("CaptureWindow", StringComparison.OrdinalIgnoreCase))
            return true;
        // includeExit swaps the fourth accepted name: true accepts captureOverlay and rejects
        // ToggleRecord, false does the reverse.
        if (includeExit)
            return value.Equals("captureOverlay", StringComparison.OrdinalIgnoreCase);
        return value.Equals("ToggleRecord", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Passes spec and global through to HotkeyBinding.FormatSpecForDisplay with fixed values for
    /// its other two arguments.
    /// </summary>
    public static string FormatShortcutForDisplay(string? spec, bool global)
    {
        return HotkeyBinding.FormatSpecForDisplay(spec, global, false, "");
    }
}
