/*
 * Holds the state shown for one presence check in an immutable `PresenceSnapshot`, and pairs a
 * snapshot with an apply action in `PendingPresenceChange`. Both constructors turn every null
 * string argument into an empty string, so readers of the string properties never have to check
 * for null. The two types share no mutable state and need no call order: each value is fully built
 * in its constructor and exposes only getters. `PendingPresenceChange` lives in another namespace
 * and reaches `PresenceSnapshot` through the `App.Media` using directive above.
 */
using System.Text.Json;
using App.Media;
using PS5Translator.Core.Modules.Catalog;

namespace App.Media
{
    /// <summary>
    /// A snapshot cannot change after construction, so a new instance must be built for each check
    /// rather than editing an existing one.
    /// </summary>
    public sealed class PresenceSnapshot
    {
        public PresenceSnapshot(
            PsnPresenceConnectionState connectionState,
            string? onlineId,
            string? accountId,
            string? accountIdBase64,
            bool isOnline,
            string? platform,
            string? runningTitleRaw,
            string? runningTitleNormalized,
            string? npTitleId,
            string? resolvedSlug,
            string? resolvedTitle,
            bool isKnownCatalogGame,
            bool isMediaAppIgnored,
            bool isAppearOfflineOrIdle,
            bool autoSwitchEnabled,
            DateTimeOffset? lastCheckedUtc,
            string? lastError,
            string? statusBrushKey,
            string? statusText,
            bool canUndoLastAutoSwitch,
            string? undoBannerTitle,
            string? pendingSuggestionSlug,
            string? pendingSuggestionTitle,
            bool isConflictWithSmartTvRemotePlay = false,
            bool isUsingSharedRemotePlayAccount = false)
        {
            ConnectionState = connectionState;
            // Each nullable string argument falls back to `string.Empty`. For example, passing
            // null for `onlineId` gives `OnlineId == ""`.
            OnlineId = onlineId ?? string.Empty;
            AccountId = accountId ?? string.Empty;
            AccountIdBase64 = accountIdBase64 ?? string.Empty;
            IsOnline = isOnline;
            Platform = platform ?? string.Empty;
            RunningTitleRaw = runningTitleRaw ?? string.Empty;
            RunningTitleNormalized = runningTitleNormalized ?? string.Empty;
            NpTitleId = npTitleId ?? string.Empty;
            ResolvedSlug = resolvedSlug ?? string.Empty;
            ResolvedTitle = resolvedTitle ?? string.Empty;
            IsKnownCatalogGame = isKnownCatalogGame;
            IsMediaAppIgnored = isMediaAppIgnored;
            IsAppearOfflineOrIdle = isAppearOfflineOrIdle;
            AutoSwitchEnabled = autoSwitchEnabled;
            // `LastCheckedUtc` is the only timestamp, and it stays nullable, so null remains
            // distinct from any real time.
            LastCheckedUtc = lastCheckedUtc;
            LastError = lastError ?? string.Empty;
            // `StatusBrushKey` is the one string that falls back to something other than empty. A
            // null argument yields `UiBrushTokens.AccentMuted`, so a key is always present.
            StatusBrushKey = statusBrushKey ?? UiBrushTokens.AccentMuted;
            StatusText = statusText ?? string.Empty;
            CanUndoLastAutoSwitch = canUndoLastAutoSwitch;
            UndoBannerTitle = undoBannerTitle ?? string.Empty;
            PendingSuggestionSlug = pendingSuggestionSlug ?? string.Empty;
            PendingSuggestionTitle = pendingSuggestionTitle ?? string.Empty;
            // These last two flags are optional parameters defaulting to false. Callers that leave
            // them out get false for both.
            IsConflictWithSmartTvRemotePlay = isConflictWithSmartTvRemotePlay;
            IsUsingSharedRemotePlayAccount = isUsingSharedRemotePlayAccount;
        }

        public PsnPresenceConnectionState ConnectionState { get; }
        public string OnlineId { get; }
        public string AccountId { get; }
        public string AccountIdBase64 { get; }
        public bool IsOnline { get; }
        public string Platform { get; }
        public string RunningTitleRaw { get; }
        public string RunningTitleNormalized { get; }
        public string NpTitleId { get; }
        public string ResolvedSlug { get; }
        public string ResolvedTitle { get; }
        public bool IsKnownCatalogGame { get; }
        public bool IsMediaAppIgnored { get; }
        public bool IsAppearOfflineOrIdle { get; }
        public bool AutoSwitchEnabled { get; }
        public DateTimeOffset? LastCheckedUtc { get; }
        public string LastError { get; }
        public string StatusBrushKey { get; }
        public string StatusText { get; }
        public bool CanUndoLastAutoSwitch { get; }
        public string UndoBannerTitle { get; }
        public string PendingSuggestionSlug { get; }
        public string PendingSuggestionTitle { get; }
        public bool IsConflictWithSmartTvRemotePlay { get; }
        public bool IsUsingSharedRemotePlayAccount { get; }

        public bool IsConnected => ConnectionState == PsnPresenceConnectionState.Connecting;
        public bool NeedsReauth => ConnectionState == PsnPresenceConnectionState.Connected;
    }
}

namespace DictionaryCatalog
{
    /// <summary>
    /// Bundles an apply action with the snapshot it was based on. It also carries the resolved
    /// slug, resolved title and game key, plus an optional earlier selection.
    /// </summary>
    public sealed class PendingPresenceChange
    {
        public PendingPresenceChange(
            PsnPresenceApplyAction action,
            PresenceSnapshot snapshot,
            string? resolvedSlug,
            string? resolvedTitle,
            string? gameKey,
            PreviousGameSelection? undoSnapshot)
        {
            Action = action;
            Snapshot = snapshot;
            // The slug, title and game key follow the same null-to-empty rule as the snapshot's
            // strings.
            ResolvedSlug = resolvedSlug ?? string.Empty;
            ResolvedTitle = resolvedTitle ?? string.Empty;
            GameKey = gameKey ?? string.Empty;
            // `UndoSnapshot` is stored as given, so a null argument stays null here.
            UndoSnapshot = undoSnapshot;
        }

        public PsnPresenceApplyAction Action { get; }
        public PresenceSnapshot Snapshot { get; }
        public string ResolvedSlug { get; }
        public string ResolvedTitle { get; }
        public string GameKey { get; }
        public PreviousGameSelection? UndoSnapshot { get; }
    }
}
