/*
 * Tracks the PSN presence of one signed-in account and turns each presence reading into a
 * dictionary decision: switch games, prompt the user, defer, or do nothing. Sign-in or a stored
 * account starts a background loop that waits for an interval from GetPollInterval, then calls
 * FetchPresenceAsync. That method hands each successful reading to ApplyTitleInfo, which
 * normalizes the title, resolves it against KnownGameCatalog and compares it with
 * GameSessionTracker's active game. Mutable state lives in private fields guarded by _syncRoot.
 * Each change is published as a PresenceSnapshot through SnapshotChanged, raised outside the lock.
 * A single-slot semaphore keeps network fetches from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using App.Media;
using PronounGuides;
using PS5Translator.Core.Modules.Catalog;
using PS5Translator.Core.RemotePlay;
using Support;

namespace DictionaryCatalog;

/// <summary>
/// 跟踪已登录账号的 PSN 在线状态，并据此识别当前游戏、切换或提示切换词典。
/// </summary>
public sealed class PresenceManager : IDisposable
{
    /// <summary>
    /// Poll interval used while fast polling is on and there is no pending retry-after or failure
    /// backoff.
    /// </summary>
    private static readonly TimeSpan FastPollInterval = TimeSpan.FromSeconds(30d);
    /// <summary>
    /// Poll interval used in the same conditions when fast polling is off.
    /// </summary>
    private static readonly TimeSpan NormalPollInterval = TimeSpan.FromSeconds(120d);
    /// <summary>
    /// Minimum spacing between two forced fetches. The throttle is applied only while the state is
    /// Connecting.
    /// </summary>
    private static readonly TimeSpan ForcedFetchThrottle = TimeSpan.FromSeconds(5d);
    /// <summary>
    /// GetCachedPresenceAsync skips the network when the last fetch or failure is younger than
    /// this.
    /// </summary>
    private static readonly TimeSpan CacheFreshness = TimeSpan.FromSeconds(20d);

    /// <summary>
    /// Case-insensitive set of normalized titles that IsGameCandidate reports as true. It is
    /// matched against NormalizeTitle output, so entries must be in normalized form to ever match.
    /// </summary>
    private static readonly HashSet<string> NonGameTitles = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        HashHelper.LookupString(4812, 110392, 7, -791976447),
        HashHelper.LookupString(5039, 115320, 7, -445768313),
        HashHelper.LookupString(5040, 115327, 7, -1511276703),
        HashHelper.LookupString(5041, 115334, 6, -785245709),
        HashHelper.LookupString(5042, 115340, 7, -1006704393),
        HashHelper.LookupString(5043, 115347, 11, -1080614241),
        HashHelper.LookupString(5044, 115358, 11, -2128681915),
        HashHelper.LookupString(5045, 115369, 8, -485346121),
        HashHelper.LookupString(5046, 115377, 11, -398031141),
        HashHelper.LookupString(5047, 115388, 11, -1518036127),
        HashHelper.LookupString(5048, 115399, 18, -395848355),
        HashHelper.LookupString(5049, 115417, 4, -1151628091),
        HashHelper.LookupString(5050, 115421, 4, -1961971745),
        HashHelper.LookupString(5051, 115425, 3, -366198001),
        HashHelper.LookupString(5052, 115428, 7, -814490689),
        HashHelper.LookupString(5053, 115435, 17, -1443484223),
        HashHelper.LookupString(5054, 115452, 13, -665654427),
        HashHelper.LookupString(5055, 115465, 15, -303772713),
        HashHelper.LookupString(5056, 115480, 13, -652861457),
        HashHelper.LookupString(5057, 115493, 20, -914526615),
        HashHelper.LookupString(5058, 115513, 11, -1633267003),
        HashHelper.LookupString(5059, 115524, 7, -265263547),
        HashHelper.LookupString(5060, 115531, 11, -1781869467),
        HashHelper.LookupString(5061, 115542, 21, -1011765913),
        HashHelper.LookupString(5022, 114631, 5, -180861729)
    };

    /// <summary>
    /// Its matches are replaced in the first step of NormalizeTitle.
    /// </summary>
    private static readonly Regex TrademarkPattern = new Regex(HashHelper.LookupString(5062, 115563, 21, -576817699), RegexOptions.CultureInvariant);
    /// <summary>
    /// Applied after quote and dash unification, and before the result is trimmed.
    /// </summary>
    private static readonly Regex WhitespacePattern = new Regex(HashHelper.LookupString(133, 3358, 3, -1574873541), RegexOptions.CultureInvariant);
    /// <summary>
    /// Its matches are removed from the title. If removal leaves nothing, NormalizeTitle returns
    /// the unstripped title instead.
    /// </summary>
    private static readonly Regex EditionSuffixPattern = new Regex(HashHelper.LookupString(5063, 115584, 376, -1008724299), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// TryResolveTitle uses this for its second attempt, removing the matches and retrying an exact
    /// catalog lookup.
    /// </summary>
    private static readonly Regex SubtitlePattern = new Regex(HashHelper.LookupString(5064, 115960, 134, -38322891), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// TryResolveTitle applies this repeatedly, up to 8 times, to shorten a title from the end
    /// until it finds an exact catalog match.
    /// </summary>
    private static readonly Regex TrailingSegmentPattern = new Regex(HashHelper.LookupString(5065, 116094, 272, -630715193), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Source of account data, sign-in, session presence and vault clearing. Dispose releases it
    /// only when _ownsAuthClient is set.
    /// </summary>
    private readonly PsnAuthClient _authClient;
    private readonly bool _ownsAuthClient;
    /// <summary>
    /// Owns the active game selection. This class asks it to change, confirm, prompt for or undo a
    /// game, and never sets the selection itself.
    /// </summary>
    private readonly GameSessionTracker _sessionTracker;
    /// <summary>
    /// Injected time source for freshness and throttle checks, so tests can control time.
    /// </summary>
    private readonly Func<DateTimeOffset> _clock;
    /// <summary>
    /// Guards every mutable field below. BuildSnapshot assumes the caller already holds this lock.
    /// </summary>
    private readonly object _syncRoot = new object();
    /// <summary>
    /// Single-slot gate for FetchPresenceAsync, entered with a zero timeout so overlapping callers
    /// return at once instead of queuing.
    /// </summary>
    private readonly SemaphoreSlim _fetchGate = new SemaphoreSlim(1, 1);

    /// <summary>
    /// Default callbacks. A fetch or sign-in uses these when the caller passes no override.
    /// </summary>
    private Func<string, bool>? _hasOfflineDictCheck;
    private Func<string?>? _activeDictionaryGameIdProvider;
    /// <summary>
    /// Remote-play callbacks. BuildSnapshot calls them while holding _syncRoot, so they must not
    /// call back into this instance.
    /// </summary>
    private Func<string, bool>? _isPairedRemotePlayAccountId;
    private Func<bool>? _isRemotePlayActive;
    private PsnAccountInfo? _account;
    /// <summary>
    /// Connecting and Reconnecting mean polling is active. Disconnected means no account. Connected
    /// is set after authentication expires and stops the loop.
    /// </summary>
    private PsnPresenceConnectionState _connectionState;
    private bool _autoSwitchEnabled = true;
    private bool _fastPolling;
    private bool _isForeground = true;
    /// <summary>
    /// When true and fast polling is off, the loop waits out its intervals without fetching.
    /// </summary>
    private bool _needsRefresh;
    /// <summary>
    /// Count of consecutive failed fetches, driving the 60/180/600 second backoff. A successful
    /// ApplyTitleInfo or a sign-in resets it to zero.
    /// </summary>
    private int _failureCount;
    /// <summary>
    /// Retry-after delay from the last rate-limit response. GetPollInterval consumes it once and
    /// then resets it.
    /// </summary>
    private int _retryAfterSeconds;
    private DateTimeOffset _lastForcedFetchUtc = DateTimeOffset.MinValue;
    private DateTimeOffset? _lastFetchedUtc;
    private string _statusMessage = string.Empty;
    private string _rawTitle = string.Empty;
    private string _normalizedTitle = string.Empty;
    private string _npTitleId = string.Empty;
    private string _resolvedSlug = string.Empty;
    private string _resolvedTitle = string.Empty;
    private string _platform = string.Empty;
    private bool _isOnline;
    private bool _isExactMatch;
    private bool _isNonGameTitle;
    private bool _isIdle;
    /// <summary>
    /// Key of the title last matched or acted on. A repeat reading of the same key can then be told
    /// apart from a newly started game.
    /// </summary>
    private string _lastTitleKey = string.Empty;
    /// <summary>
    /// Key the user declined. Readings with this key yield Defer until the title stops or a
    /// different title is seen.
    /// </summary>
    private string _dismissedTitleKey = string.Empty;
    /// <summary>
    /// Candidate awaiting user confirmation when auto-switch is off. TryCommitDictionary consumes
    /// it.
    /// </summary>
    private string _pendingSlug = string.Empty;
    private string _pendingTitle = string.Empty;
    private string _pendingTitleKey = string.Empty;
    private string _lastUndoDictionaryPath = string.Empty;
    private string _undoTitle = string.Empty;
    private string _undoTitleKey = string.Empty;
    /// <summary>
    /// Selection before the last automatic switch, kept so TryUndoTitleMatch can restore it.
    /// </summary>
    private PreviousGameSelection? _previousSelection;
    /// <summary>
    /// Token source and task of the running refresh loop. Both are replaced together under
    /// _syncRoot.
    /// </summary>
    private CancellationTokenSource? _refreshCts;
    private Task? _refreshTask;
    private bool _disposed;

    /// <summary>
    /// Creates and owns a PsnAuthClient built from the given store and HTTP clients, so Dispose
    /// also disposes that client.
    /// </summary>
    public PresenceManager(ITranslationClient secretStore, GameSessionTracker gameIdentifier, HttpClient? authHttpClient = null, HttpClient? apiHttpClient = null, Func<DateTimeOffset>? clock = null)
        : this(new PsnAuthClient(secretStore, authHttpClient, apiHttpClient, clock), gameIdentifier, clock, true)
    {
    }

    /// <summary>
    /// Uses an external auth client, which is disposed here only when ownsAuthClient is true. A
    /// missing clock falls back to the UTC system clock.
    /// </summary>
    public PresenceManager(PsnAuthClient authClient, GameSessionTracker gameIdentifier, Func<DateTimeOffset>? clock = null, bool ownsAuthClient = false)
    {
        _authClient = authClient ?? throw new ArgumentNullException(HashHelper.LookupString(5019, 114603, 6, -324699019));
        _ownsAuthClient = ownsAuthClient;
        _sessionTracker = gameIdentifier ?? throw new ArgumentNullException(HashHelper.LookupString(5020, 114609, 14, -1529466811));
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    public event Action<PresenceSnapshot>? SnapshotChanged;

    public event Action<PendingPresenceChange>? GameDetected;

    public bool AutoSwitchEnabled
    {
        get
        {
            lock (_syncRoot)
            {
                return _autoSwitchEnabled;
            }
        }
    }

    public string LastUndoDictionaryPath
    {
        get
        {
            lock (_syncRoot)
            {
                return _lastUndoDictionaryPath;
            }
        }
    }

    /// <summary>
    /// Default callbacks for fetches and sign-in. A loop that is already running keeps the
    /// callbacks it captured at start.
    /// </summary>
    public void SetOfflineCallbacks(Func<string, bool>? hasOfflineDictCheck, Func<string?>? dictionaryGameIdProvider)
    {
        lock (_syncRoot)
        {
            _hasOfflineDictCheck = hasOfflineDictCheck;
            _activeDictionaryGameIdProvider = dictionaryGameIdProvider;
        }
    }

    /// <summary>
    /// These callbacks feed the remote-play flags in every snapshot and the offline resolver built
    /// during sign-in.
    /// </summary>
    public void SetRemotePlayChecks(Func<string, bool>? isPairedRemotePlayAccountId, Func<bool>? isRemotePlayActive)
    {
        lock (_syncRoot)
        {
            _isPairedRemotePlayAccountId = isPairedRemotePlayAccountId;
            _isRemotePlayActive = isRemotePlayActive;
        }
    }

    /// <summary>
    /// Publishes a snapshot on every call. A fire-and-forget fetch runs only on a
    /// background-to-foreground transition while polling, so presence catches up at once instead of
    /// waiting out the interval.
    /// </summary>
    public void SetForeground(bool isForeground)
    {
        PresenceSnapshot snapshot;
        bool fetchNow;
        lock (_syncRoot)
        {
            // The background flag also makes ApplyTitleInfo return None while the window is not in
            // front.
            bool wasBackground = !_isForeground;
            _isForeground = isForeground;
            fetchNow = wasBackground & isForeground
                && (_connectionState == PsnPresenceConnectionState.Connecting || _connectionState == PsnPresenceConnectionState.Reconnecting);
            snapshot = BuildSnapshot();
        }

        SnapshotChanged?.Invoke(snapshot);
        if (fetchNow)
        {
            _ = FetchPresenceAsync(false, null, null, default);
        }
    }

    public void SetNeedsRefresh(bool value)
    {
        lock (_syncRoot)
        {
            _needsRefresh = value;
        }
    }

    public void PublishSnapshot()
    {
        SnapshotChanged?.Invoke(GetSnapshot());
    }

    /// <summary>
    /// Succeeds only when the given id matches the signed-in account under
    /// PairingVaultService.Base64Equals. Whitespace input, no account, or an account without an id
    /// return false with an empty onlineId.
    /// </summary>
    public bool TryGetOnlineId(string accountIdBase64, out string onlineId)
    {
        onlineId = string.Empty;
        if (string.IsNullOrWhiteSpace(accountIdBase64))
        {
            return false;
        }

        lock (_syncRoot)
        {
            if (_account == null || string.IsNullOrWhiteSpace(_account.AccountIdBase64))
            {
                return false;
            }

            if (!PairingVaultService.Base64Equals(_account.AccountIdBase64, accountIdBase64))
            {
                return false;
            }

            onlineId = _account.OnlineId;
            return true;
        }
    }

    /// <summary>
    /// Returns null without touching the network when polling is inactive or the last fetch is
    /// under 20 seconds old. Example: fetched at 12:00:00 and called at 12:00:15, the 15 s age is
    /// below 20 s, so the result is null. Called at 12:00:25, a fetch runs.
    /// </summary>
    public Task<PendingPresenceChange?> GetCachedPresenceAsync(CancellationToken cancellationToken = default)
    {
        lock (_syncRoot)
        {
            if (_connectionState != PsnPresenceConnectionState.Connecting && _connectionState != PsnPresenceConnectionState.Reconnecting)
            {
                return Task.FromResult<PendingPresenceChange?>(null);
            }

            if (_lastFetchedUtc.HasValue && _clock() - _lastFetchedUtc.Value < CacheFreshness)
            {
                return Task.FromResult<PendingPresenceChange?>(null);
            }
        }

        return FetchCurrentPresenceAsync(cancellationToken);
    }

    /// <summary>
    /// Wraps a non-forced fetch so that any exception, cancellation included, becomes a null
    /// result.
    /// </summary>
    private async Task<PendingPresenceChange?> FetchCurrentPresenceAsync(CancellationToken cancellationToken)
    {
        try
        {
            return await FetchPresenceAsync(false, null, null, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Setting the current value again returns early without publishing.
    /// </summary>
    public void SetAutoSwitchEnabled(bool enabled)
    {
        PresenceSnapshot snapshot;
        lock (_syncRoot)
        {
            if (_autoSwitchEnabled == enabled)
            {
                return;
            }

            _autoSwitchEnabled = enabled;
            snapshot = BuildSnapshot();
        }

        SnapshotChanged?.Invoke(snapshot);
    }

    /// <summary>
    /// Only changes the interval chosen for the loop's next wait. It also lets fetches run while
    /// _needsRefresh is set.
    /// </summary>
    public void SetFastPolling(bool enabled)
    {
        lock (_syncRoot)
        {
            _fastPolling = enabled;
        }
    }

    /// <summary>
    /// Null is stored as an empty string. TryUndoTitleMatch hands this path back to its caller.
    /// </summary>
    public void SetUndoDictionaryPath(string path)
    {
        lock (_syncRoot)
        {
            _lastUndoDictionaryPath = path ?? string.Empty;
        }
    }

    public PresenceSnapshot GetSnapshot()
    {
        lock (_syncRoot)
        {
            return BuildSnapshot();
        }
    }

    /// <summary>
    /// Reloads the stored account through GetAccountAsync. With an account the state becomes
    /// Connecting and the loop starts. Without one it becomes Disconnected, and no loop starts.
    /// </summary>
    public async Task<PresenceSnapshot> RefreshSnapshotAsync(CancellationToken cancellationToken = default)
    {
        PsnAccountInfo? account = await _authClient.GetAccountAsync(cancellationToken).ConfigureAwait(false);
        PresenceSnapshot snapshot;
        lock (_syncRoot)
        {
            _account = account;
            _connectionState = account == null ? PsnPresenceConnectionState.Disconnected : PsnPresenceConnectionState.Connecting;
            _statusMessage = string.Empty;
            snapshot = BuildSnapshot();
        }

        SnapshotChanged?.Invoke(snapshot);
        if (account != null)
        {
            StartRefreshLoop(null, null);
        }

        return snapshot;
    }

    /// <summary>
    /// Signs in with authInput, resets failure, dismissal and last-title state, applies any
    /// presence returned by sign-in, and starts polling. The result is None when sign-in returns no
    /// presence.
    /// </summary>
    public async Task<PendingPresenceChange> UpdateFromAccountAsync(string authInput, Func<string, bool>? hasOfflineDictCheck = null, string? currentActiveDictionaryGameId = null, bool skipOfflineLookup = false, CancellationToken cancellationToken = default)
    {
        Func<string, bool>? pairedCheck;
        Func<bool>? remotePlayCheck;
        lock (_syncRoot)
        {
            pairedCheck = _isPairedRemotePlayAccountId;
            remotePlayCheck = _isRemotePlayActive;
        }

        Func<PsnAccountInfo, string?>? offlineTitleKeyResolver = null;
        // A resolver is built only when offline lookup is allowed and a pairing check is
        // registered. It returns null unless the account has an id, is paired, and remote play is
        // active. When all three hold, it returns a message naming the account.
        if (!skipOfflineLookup && pairedCheck != null)
        {
            offlineTitleKeyResolver = account =>
            {
                if (string.IsNullOrWhiteSpace(account.AccountIdBase64))
                {
                    return null;
                }

                if (!pairedCheck(account.AccountIdBase64))
                {
                    return null;
                }

                if (!(remotePlayCheck?.Invoke() ?? false))
                {
                    return null;
                }

                // Uses the online id when present, otherwise a generic label.
                string accountLabel = !string.IsNullOrWhiteSpace(account.OnlineId)
                    ? HashHelper.LookupString(4002, 100914, 1, -15908685) + account.OnlineId
                    : HashHelper.LookupString(5066, 116366, 17, -1627821521);
                return HashHelper.LookupString(5067, 116383, 58, -1548911735) + accountLabel + HashHelper.LookupString(5068, 116441, 188, -752848983);
            };
        }

        (PsnAccountInfo signedInAccount, PresenceStatus? status) = await _authClient.SignInAsync(authInput, offlineTitleKeyResolver, cancellationToken).ConfigureAwait(false);

        Func<string, bool>? offlineCheck;
        string? activeDictionaryGameId;
        lock (_syncRoot)
        {
            // Sign-in moves the state straight to Connecting. Clearing _dismissedTitleKey and
            // _lastTitleKey means the current game is evaluated afresh.
            _account = signedInAccount;
            _connectionState = PsnPresenceConnectionState.Connecting;
            _failureCount = 0;
            _retryAfterSeconds = 0;
            _statusMessage = string.Empty;
            _dismissedTitleKey = string.Empty;
            _lastTitleKey = string.Empty;
            // Explicit arguments win over the registered callbacks. The game-id provider is
            // invoked once here, under the lock.
            offlineCheck = hasOfflineDictCheck ?? _hasOfflineDictCheck;
            activeDictionaryGameId = currentActiveDictionaryGameId ?? _activeDictionaryGameIdProvider?.Invoke();
        }

        PendingPresenceChange result;
        if (status != null)
        {
            result = ApplyTitleInfo(status, offlineCheck, activeDictionaryGameId);
        }
        else
        {
            PresenceSnapshot snapshot = GetSnapshot();
            result = new PendingPresenceChange(PsnPresenceApplyAction.None, snapshot, string.Empty, string.Empty, string.Empty, null);
            SnapshotChanged?.Invoke(snapshot);
        }

        // The loop starts here whether or not sign-in returned presence.
        StartRefreshLoop(null, null);
        return result;
    }

    /// <summary>
    /// The loop is cancelled before the vault is cleared, so no fetch races the reset. Afterwards
    /// every account, title, pending and undo field is emptied and the state becomes Disconnected.
    /// </summary>
    public async Task<PresenceSnapshot> ResetPresenceAsync(CancellationToken cancellationToken = default)
    {
        CancelRefresh();
        await _authClient.ClearVaultAsync(cancellationToken).ConfigureAwait(false);

        PresenceSnapshot snapshot;
        lock (_syncRoot)
        {
            _account = null;
            _connectionState = PsnPresenceConnectionState.Disconnected;
            _failureCount = 0;
            _statusMessage = string.Empty;
            _lastFetchedUtc = null;
            _rawTitle = string.Empty;
            _normalizedTitle = string.Empty;
            _npTitleId = string.Empty;
            _resolvedSlug = string.Empty;
            _resolvedTitle = string.Empty;
            _platform = string.Empty;
            _isOnline = false;
            _isExactMatch = false;
            _isNonGameTitle = false;
            _isIdle = false;
            _lastTitleKey = string.Empty;
            _dismissedTitleKey = string.Empty;
            _pendingSlug = string.Empty;
            _pendingTitle = string.Empty;
            _pendingTitleKey = string.Empty;
            _previousSelection = null;
            _lastUndoDictionaryPath = string.Empty;
            _undoTitle = string.Empty;
            _undoTitleKey = string.Empty;
            snapshot = BuildSnapshot();
        }

        SnapshotChanged?.Invoke(snapshot);
        return snapshot;
    }

    /// <summary>
    /// Reads the session once and applies it. Overlapping calls, throttled forced calls and calls
    /// outside the polling states return None with the current snapshot. Failures are recorded in
    /// state and returned as None. Cancellation is rethrown.
    /// </summary>
    public async Task<PendingPresenceChange> FetchPresenceAsync(bool forceRefresh = false, Func<string, bool>? hasOfflineDictCheck = null, string? currentActiveDictionaryGameId = null, CancellationToken cancellationToken = default)
    {
        // A zero timeout means a second concurrent caller gets the current resolved slug and title
        // back instead of waiting.
        if (!await _fetchGate.WaitAsync(0, cancellationToken).ConfigureAwait(false))
        {
            PresenceSnapshot current = GetSnapshot();
            return new PendingPresenceChange(PsnPresenceApplyAction.None, current, current.ResolvedSlug, current.ResolvedTitle, string.Empty, null);
        }

        try
        {
            PsnPresenceConnectionState state;
            lock (_syncRoot)
            {
                state = _connectionState;
                // Example: a forced fetch at t=0 s, then another at t=3 s, is throttled because 3
                // < 5. One at t=6 s proceeds and becomes the new reference time.
                if (forceRefresh && state == PsnPresenceConnectionState.Connecting && _lastForcedFetchUtc != DateTimeOffset.MinValue && _clock() - _lastForcedFetchUtc < ForcedFetchThrottle)
                {
                    PresenceSnapshot throttled = BuildSnapshot();
                    return new PendingPresenceChange(PsnPresenceApplyAction.None, throttled, throttled.ResolvedSlug, throttled.ResolvedTitle, string.Empty, null);
                }

                if (forceRefresh)
                {
                    _lastForcedFetchUtc = _clock();
                }
            }

            // Only Connecting and Reconnecting reach the network.
            if (state == PsnPresenceConnectionState.Disconnected || state == PsnPresenceConnectionState.Connected)
            {
                PresenceSnapshot idle = GetSnapshot();
                return new PendingPresenceChange(PsnPresenceApplyAction.None, idle, string.Empty, string.Empty, string.Empty, null);
            }

            try
            {
                PresenceStatus status = await _authClient.GetSessionAsync(cancellationToken).ConfigureAwait(false);
                Func<string, bool>? offlineCheck;
                string? activeDictionaryGameId;
                lock (_syncRoot)
                {
                    offlineCheck = hasOfflineDictCheck ?? _hasOfflineDictCheck;
                    activeDictionaryGameId = currentActiveDictionaryGameId ?? _activeDictionaryGameIdProvider?.Invoke();
                }

                return ApplyTitleInfo(status, offlineCheck, activeDictionaryGameId);
            }
            catch (PsnAuthExpiredException ex)
            {
                // Expired authentication stops the loop and moves to Connected, which
                // StartRefreshLoop refuses. Polling therefore resumes only after a new sign-in or
                // account refresh.
                CancelRefresh();
                PresenceSnapshot snapshot;
                lock (_syncRoot)
                {
                    _connectionState = PsnPresenceConnectionState.Connected;
                    _statusMessage = ex.Message;
                    _lastFetchedUtc = _clock();
                    snapshot = BuildSnapshot();
                }

                SnapshotChanged?.Invoke(snapshot);
                return new PendingPresenceChange(PsnPresenceApplyAction.None, snapshot, string.Empty, string.Empty, string.Empty, null);
            }
            catch (OperationCanceledException)
            {
                // Rethrown so the refresh loop can tell cancellation apart from failure and exit.
                throw;
            }
            catch (PsnRateLimitedException ex)
            {
                PresenceSnapshot snapshot;
                lock (_syncRoot)
                {
                    _failureCount++;
                    // A missing retry-after becomes 0, so the loop falls back to failure backoff.
                    // Values are clamped to 0..900 seconds, so 2000 becomes 900.
                    _retryAfterSeconds = Math.Clamp(ex.RetryAfterSeconds.GetValueOrDefault(), 0, 900);
                    _connectionState = PsnPresenceConnectionState.Reconnecting;
                    _lastFetchedUtc = _clock();
                    _statusMessage = ex.Message;
                    snapshot = BuildSnapshot();
                }

                SnapshotChanged?.Invoke(snapshot);
                return new PendingPresenceChange(PsnPresenceApplyAction.None, snapshot, string.Empty, string.Empty, string.Empty, null);
            }
            catch (HttpRequestException ex)
            {
                PresenceSnapshot snapshot;
                lock (_syncRoot)
                {
                    _failureCount++;
                    // Any earlier retry-after is dropped. The status message depends on whether
                    // the response was HTTP 429.
                    _retryAfterSeconds = 0;
                    _connectionState = PsnPresenceConnectionState.Reconnecting;
                    _lastFetchedUtc = _clock();
                    _statusMessage = ex.StatusCode.GetValueOrDefault() == HttpStatusCode.TooManyRequests
                        ? HashHelper.LookupString(5070, 116705, 76, -208156945)
                        : HashHelper.LookupString(5069, 116629, 76, -1217890923);
                    snapshot = BuildSnapshot();
                }

                SnapshotChanged?.Invoke(snapshot);
                return new PendingPresenceChange(PsnPresenceApplyAction.None, snapshot, string.Empty, string.Empty, string.Empty, null);
            }
            catch (Exception)
            {
                PresenceSnapshot snapshot;
                lock (_syncRoot)
                {
                    // Unlike the two cases above, this leaves _retryAfterSeconds unchanged.
                    _failureCount++;
                    _connectionState = PsnPresenceConnectionState.Reconnecting;
                    _lastFetchedUtc = _clock();
                    _statusMessage = HashHelper.LookupString(5071, 116781, 60, -1433571587);
                    snapshot = BuildSnapshot();
                }

                SnapshotChanged?.Invoke(snapshot);
                return new PendingPresenceChange(PsnPresenceApplyAction.None, snapshot, string.Empty, string.Empty, string.Empty, null);
            }
        }
        finally
        {
            _fetchGate.Release();
        }
    }

    /// <summary>
    /// Records the reading, then decides the action. In the background it returns None. For a
    /// non-game title it returns Defer, and without a catalog slug None. If the active game already
    /// matches, it returns None. For a repeat key whose active source equals a fixed value, it
    /// returns Refresh, and for a dismissed key Defer. With auto-switch on it switches, giving
    /// Update, or Refresh if the tracker declines. Otherwise it stores a pending candidate and
    /// returns Defer, or Clear when a new prompt is shown.
    /// </summary>
    public PendingPresenceChange ApplyTitleInfo(PresenceStatus status, Func<string, bool>? hasOfflineDictCheck = null, string? currentActiveDictionaryGameId = null)
    {
        ArgumentNullException.ThrowIfNull(status, HashHelper.LookupString(5021, 114623, 8, -1093784379));

        // A true result from IsGameCandidate is treated as non-game below. The normalized title is
        // left empty for non-game readings and for readings without an active title.
        bool isNonGame = IsGameCandidate(status.TitleName, status.NpTitleId, status.ImmersionType);
        string normalizedTitle = status.HasActiveTitle && !isNonGame ? NormalizeTitle(status.TitleName) : string.Empty;
        string slug = string.Empty;
        string title = string.Empty;
        bool exact = false;
        if (!string.IsNullOrWhiteSpace(normalizedTitle))
        {
            TryResolveTitle(normalizedTitle, out slug, out title, out exact);
        }

        // The key prefers the title id, so two readings of one game still match when its display
        // name varies.
        string titleKey = BuildTitleKey(status.NpTitleId, slug, normalizedTitle);
        PsnPresenceApplyAction action = PsnPresenceApplyAction.None;
        PreviousGameSelection? previous = null;
        bool switchGame = false;
        bool promptChanged = false;

        lock (_syncRoot)
        {
            // A successful reading returns the state to Connecting and clears failure and retry
            // counters, which also ends backoff.
            _connectionState = PsnPresenceConnectionState.Connecting;
            _statusMessage = string.Empty;
            _lastFetchedUtc = status.FetchedAtUtc;
            _rawTitle = status.TitleName;
            _normalizedTitle = normalizedTitle;
            _npTitleId = status.NpTitleId;
            _resolvedSlug = slug;
            _resolvedTitle = title;
            _isExactMatch = exact;
            _isOnline = status.IsOnline;
            // Format takes precedence over Platform when it is non-empty.
            _platform = status.Format.Length > 0 ? status.Format : status.Platform;
            _isNonGameTitle = isNonGame;
            _isIdle = !status.HasActiveTitle && !isNonGame;
            _failureCount = 0;
            _retryAfterSeconds = 0;

            if (!isNonGame && !string.IsNullOrWhiteSpace(titleKey))
            {
                // Ends a dismissal once the title stops or a different key appears, so the same
                // game launched again later is offered again.
                if (!string.IsNullOrWhiteSpace(_dismissedTitleKey))
                {
                    if (!status.HasActiveTitle || !string.Equals(titleKey, _dismissedTitleKey, StringComparison.OrdinalIgnoreCase))
                    {
                        _dismissedTitleKey = string.Empty;
                    }
                }
            }

            if (!_isForeground)
            {
                action = PsnPresenceApplyAction.None;
            }
            else if (isNonGame || string.IsNullOrWhiteSpace(slug))
            {
                action = isNonGame ? PsnPresenceApplyAction.Defer : PsnPresenceApplyAction.None;
            }
            else
            {
                (string activeSlug, _, string activeSource) = _sessionTracker.ResolveGameIdentity(currentActiveDictionaryGameId);
                // An ignored active slug is never treated as already matching, so it can still be
                // replaced.
                if (!KnownGameCatalog.IsIgnoredTitle(activeSlug) && string.Equals(activeSlug, slug, StringComparison.OrdinalIgnoreCase))
                {
                    _lastTitleKey = titleKey;
                    _pendingSlug = string.Empty;
                    _pendingTitle = string.Empty;
                    _pendingTitleKey = string.Empty;
                }
                else if (string.Equals(titleKey, _lastTitleKey, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(activeSource, HashHelper.LookupString(1424, 40755, 14, -1106901691), StringComparison.OrdinalIgnoreCase))
                {
                    action = PsnPresenceApplyAction.Refresh;
                }
                else if (string.Equals(titleKey, _dismissedTitleKey, StringComparison.OrdinalIgnoreCase))
                {
                    action = PsnPresenceApplyAction.Defer;
                }
                else if (_autoSwitchEnabled)
                {
                    switchGame = true;
                    _lastTitleKey = titleKey;
                    _pendingSlug = string.Empty;
                    _pendingTitle = string.Empty;
                    _pendingTitleKey = string.Empty;
                }
                else
                {
                    // The prompt is shown only when the candidate differs from the one already
                    // pending, so repeated polls of the same game do not repeat it.
                    promptChanged = !string.Equals(titleKey, _pendingTitleKey, StringComparison.OrdinalIgnoreCase);
                    _lastTitleKey = titleKey;
                    _pendingSlug = slug;
                    _pendingTitle = title;
                    _pendingTitleKey = titleKey;
                    action = PsnPresenceApplyAction.Defer;
                }
            }
        }

        // Tracker calls run outside _syncRoot, so tracker code that calls back into this instance
        // cannot deadlock.
        if (switchGame)
        {
            if (_sessionTracker.TryChangeGame(slug, title, out previous))
            {
                lock (_syncRoot)
                {
                    // Stores the selection that was replaced, together with the title and key that
                    // TryUndoTitleMatch will need.
                    _previousSelection = previous;
                    _undoTitle = title;
                    _undoTitleKey = titleKey;
                }

                action = PsnPresenceApplyAction.Update;
            }
            else
            {
                action = PsnPresenceApplyAction.Refresh;
            }
        }
        else if (promptChanged)
        {
            // The offline check here is the argument only. FetchPresenceAsync and
            // UpdateFromAccountAsync fill it from the registered callback when no override is
            // given.
            bool hasOfflineDictionary = hasOfflineDictCheck != null && hasOfflineDictCheck(slug);
            _sessionTracker.ShowSingleCandidatePrompt(slug, title, hasOfflineDictionary);
            action = PsnPresenceApplyAction.Clear;
        }

        PresenceSnapshot snapshot = GetSnapshot();
        PendingPresenceChange result = new PendingPresenceChange(action, snapshot, slug, title, titleKey, previous);
        SnapshotChanged?.Invoke(snapshot);
        // Update and Clear are the actions that change the game or show a prompt. Only these two
        // raise GameDetected, after SnapshotChanged.
        if (action == PsnPresenceApplyAction.Update || action == PsnPresenceApplyAction.Clear)
        {
            GameDetected?.Invoke(result);
        }

        return result;
    }

    /// <summary>
    /// Returns false when there is nothing to undo, though dictionaryPath is still set to the
    /// stored path. Otherwise it dismisses the undone title's key so the next poll does not switch
    /// back, clears the undo state, and asks the tracker to restore the previous game.
    /// </summary>
    public bool TryUndoTitleMatch(out string dictionaryPath)
    {
        PreviousGameSelection? previous;
        lock (_syncRoot)
        {
            previous = _previousSelection;
            dictionaryPath = _lastUndoDictionaryPath;
            if (previous == null)
            {
                return false;
            }

            if (!string.IsNullOrWhiteSpace(_undoTitleKey))
            {
                _dismissedTitleKey = _undoTitleKey;
            }

            _previousSelection = null;
            _lastUndoDictionaryPath = string.Empty;
            _undoTitle = string.Empty;
            _undoTitleKey = string.Empty;
        }

        bool undone = _sessionTracker.TryUndoGameChange(previous);
        SnapshotChanged?.Invoke(GetSnapshot());
        return undone;
    }

    /// <summary>
    /// Clears the undo selection, path and title. The pending candidate and _undoTitleKey are left
    /// as they are.
    /// </summary>
    public void ClearPendingState()
    {
        PresenceSnapshot snapshot;
        lock (_syncRoot)
        {
            _previousSelection = null;
            _lastUndoDictionaryPath = string.Empty;
            _undoTitle = string.Empty;
            snapshot = BuildSnapshot();
        }

        SnapshotChanged?.Invoke(snapshot);
    }

    /// <summary>
    /// Dismisses the pending candidate's key, or the last title key when nothing is pending, then
    /// clears the pending candidate. Until that title stops, later readings of it yield Defer.
    /// </summary>
    public void ClearActiveKey()
    {
        PresenceSnapshot snapshot;
        lock (_syncRoot)
        {
            if (!string.IsNullOrWhiteSpace(_pendingTitleKey))
            {
                _dismissedTitleKey = _pendingTitleKey;
            }
            else if (!string.IsNullOrWhiteSpace(_lastTitleKey))
            {
                _dismissedTitleKey = _lastTitleKey;
            }

            _pendingSlug = string.Empty;
            _pendingTitle = string.Empty;
            _pendingTitleKey = string.Empty;
            snapshot = BuildSnapshot();
        }

        SnapshotChanged?.Invoke(snapshot);
    }

    /// <summary>
    /// Returns false with empty outputs when nothing is pending. Otherwise it clears the pending
    /// candidate and confirms it through the tracker, passing the title or the slug when the title
    /// is empty. The tracker's results overwrite both outputs.
    /// </summary>
    public bool TryCommitDictionary(out string slug, out string title)
    {
        lock (_syncRoot)
        {
            slug = _pendingSlug;
            title = _pendingTitle;
            if (string.IsNullOrWhiteSpace(slug))
            {
                return false;
            }

            _pendingSlug = string.Empty;
            _pendingTitle = string.Empty;
            _pendingTitleKey = string.Empty;
        }

        bool confirmed = _sessionTracker.TryConfirmManualGame(title.Length > 0 ? title : slug, out slug, out title);
        SnapshotChanged?.Invoke(GetSnapshot());
        return confirmed;
    }

    /// <summary>
    /// Clears pending and undo data but keeps _lastTitleKey, _dismissedTitleKey and _undoTitleKey,
    /// so dismissals survive.
    /// </summary>
    public void ClearAll()
    {
        PresenceSnapshot snapshot;
        lock (_syncRoot)
        {
            _previousSelection = null;
            _pendingSlug = string.Empty;
            _pendingTitle = string.Empty;
            _lastUndoDictionaryPath = string.Empty;
            _undoTitle = string.Empty;
            _pendingTitleKey = string.Empty;
            snapshot = BuildSnapshot();
        }

        SnapshotChanged?.Invoke(snapshot);
    }

    /// <summary>
    /// Does nothing after disposal, outside the polling states, or while a loop is still running.
    /// Callbacks are captured now, and the game-id provider is invoked before each fetch.
    /// </summary>
    public void StartRefreshLoop(Func<string, bool>? hasOfflineDictCheck = null, Func<string?>? dictionaryGameIdProvider = null)
    {
        lock (_syncRoot)
        {
            if (_disposed)
            {
                return;
            }

            if (_connectionState == PsnPresenceConnectionState.Disconnected || _connectionState == PsnPresenceConnectionState.Connected)
            {
                return;
            }

            if (_refreshTask != null && !_refreshTask.IsCompleted)
            {
                return;
            }

            // The old token source is cancelled and disposed before a new one is created, so only
            // one loop token is live at a time.
            _refreshCts?.Cancel();
            _refreshCts?.Dispose();
            _refreshCts = new CancellationTokenSource();
            CancellationToken token = _refreshCts.Token;
            Func<string, bool>? offlineCheck = hasOfflineDictCheck ?? _hasOfflineDictCheck;
            Func<string?>? gameIdProvider = dictionaryGameIdProvider ?? _activeDictionaryGameIdProvider;
            _refreshTask = Task.Run(() => RunRefreshLoopAsync(token, offlineCheck, gameIdProvider), token);
        }
    }

    /// <summary>
    /// Fetches once after a 2-second delay, then repeats: it waits the interval from
    /// GetPollInterval, re-checks state, and fetches. Cancellation, or a state outside Connecting
    /// and Reconnecting, ends it. Other exceptions are swallowed so one bad fetch does not stop
    /// polling.
    /// </summary>
    private async Task RunRefreshLoopAsync(CancellationToken token, Func<string, bool>? offlineCheck, Func<string?>? dictionaryGameIdProvider)
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(2d), token).ConfigureAwait(false);
            await FetchPresenceAsync(false, offlineCheck, dictionaryGameIdProvider?.Invoke(), token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch
        {
        }

        while (!token.IsCancellationRequested)
        {
            TimeSpan delay = GetPollInterval();
            try
            {
                await Task.Delay(delay, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            PsnPresenceConnectionState state;
            bool skipFetch;
            lock (_syncRoot)
            {
                state = _connectionState;
                // When skipped, no fetch occurs and the loop simply waits another interval.
                skipFetch = _needsRefresh && !_fastPolling;
            }

            // This is how an auth expiry or reset stops the loop between waits.
            if (state == PsnPresenceConnectionState.Disconnected || state == PsnPresenceConnectionState.Connected)
            {
                return;
            }

            if (skipFetch)
            {
                continue;
            }

            try
            {
                await FetchPresenceAsync(false, offlineCheck, dictionaryGameIdProvider?.Invoke(), token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Detaches the token source and task under the lock, then cancels outside it. Exceptions from
    /// Cancel are ignored. A loop blocked in Task.Delay leaves through its cancellation catch.
    /// </summary>
    public void CancelRefresh()
    {
        CancellationTokenSource? cts;
        lock (_syncRoot)
        {
            cts = _refreshCts;
            _refreshCts = null;
            _refreshTask = null;
        }

        if (cts != null)
        {
            try
            {
                cts.Cancel();
            }
            catch
            {
            }

            cts.Dispose();
        }
    }

    /// <summary>
    /// Returns true when the immersion type equals one of three fixed values, or when the trimmed
    /// title id starts with a fixed prefix, or when the normalized name is in NonGameTitles. A
    /// blank name with no other match returns false.
    /// </summary>
    public static bool IsGameCandidate(string titleName, string npTitleId, string? immersionType = null)
    {
        if (!string.IsNullOrWhiteSpace(immersionType))
        {
            if (immersionType.Equals(HashHelper.LookupString(5023, 114636, 5, -500602311), StringComparison.OrdinalIgnoreCase)
                || immersionType.Equals(HashHelper.LookupString(4105, 101563, 5, -2036432463), StringComparison.OrdinalIgnoreCase)
                || immersionType.Equals(HashHelper.LookupString(5022, 114631, 5, -180861729), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        if (!string.IsNullOrWhiteSpace(npTitleId) && npTitleId.Trim().StartsWith(HashHelper.LookupString(5024, 114641, 4, -2051668403), StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (string.IsNullOrWhiteSpace(titleName))
        {
            return false;
        }

        string normalized = NormalizeTitle(titleName);
        return NonGameTitles.Contains(normalized);
    }

    /// <summary>
    /// Blank input gives an empty string. The trademark pattern is applied first. Curly single
    /// quotes become an apostrophe and en and em dashes become a hyphen, so "Tom’s" becomes
    /// "Tom's". Whitespace matches are then replaced and the result trimmed before edition suffixes
    /// are removed.
    /// </summary>
    public static string NormalizeTitle(string rawTitle)
    {
        if (string.IsNullOrWhiteSpace(rawTitle))
        {
            return string.Empty;
        }

        string title = TrademarkPattern.Replace(rawTitle, HashHelper.LookupString(495, 10991, 1, -706265577));
        title = title.Replace('’', '\'').Replace('‘', '\'').Replace('–', '-').Replace('—', '-');
        title = WhitespacePattern.Replace(title, HashHelper.LookupString(495, 10991, 1, -706265577)).Trim();
        // Spaces, hyphens and colons left at the ends by suffix removal are trimmed off.
        string stripped = EditionSuffixPattern.Replace(title, string.Empty).Trim(' ', '-', ':');
        if (!string.IsNullOrWhiteSpace(stripped))
        {
            return stripped;
        }

        return title;
    }

    /// <summary>
    /// Returns false only for blank input or when the catalog matches nothing. It tries for an
    /// exact match on the full title, then without the subtitle, then on up to 8 progressively
    /// shortened forms. If none is exact, it returns the first match with exact set to false.
    /// </summary>
    public static bool TryResolveTitle(string normalizedTitle, out string slug, out string title, out bool exact)
    {
        slug = string.Empty;
        title = string.Empty;
        exact = false;
        if (string.IsNullOrWhiteSpace(normalizedTitle))
        {
            return false;
        }

        if (!KnownGameCatalog.TryNormalizeInput(normalizedTitle, out string matchedSlug, out string matchedTitle, out bool matchedExact))
        {
            return false;
        }

        if (matchedExact)
        {
            slug = matchedSlug;
            title = matchedTitle;
            exact = true;
            return true;
        }

        // Retried only when removing the subtitle actually changed the title and left something.
        string withoutSubtitle = SubtitlePattern.Replace(normalizedTitle, string.Empty).Trim(' ', '-', ':');
        if (!string.IsNullOrWhiteSpace(withoutSubtitle)
            && !string.Equals(withoutSubtitle, normalizedTitle, StringComparison.OrdinalIgnoreCase)
            && KnownGameCatalog.TryNormalizeInput(withoutSubtitle, out string subtitleSlug, out string subtitleTitle, out bool subtitleExact)
            && subtitleExact)
        {
            slug = subtitleSlug;
            title = subtitleTitle;
            exact = true;
            return true;
        }

        string candidate = normalizedTitle;
        for (int attempt = 0; attempt < 8; attempt++)
        {
            string shortened = TrailingSegmentPattern.Replace(candidate, string.Empty).Trim(' ', '-', ':', '&');
            // Stops early once shortening empties the title or no longer changes it, so the 8
            // attempts are an upper bound.
            if (string.IsNullOrWhiteSpace(shortened) || string.Equals(shortened, candidate, StringComparison.OrdinalIgnoreCase))
            {
                break;
            }

            candidate = shortened;
            if (KnownGameCatalog.TryNormalizeInput(candidate, out string shortSlug, out string shortTitle, out bool shortExact) && shortExact)
            {
                slug = shortSlug;
                title = shortTitle;
                exact = true;
                return true;
            }
        }

        // The fuzzy match from the first lookup on the full title is the fallback, not a match on
        // a shortened form.
        slug = matchedSlug;
        title = matchedTitle;
        exact = false;
        return true;
    }

    /// <summary>
    /// Reads and resets the retry-after delay, so it applies to one wait only. Example: retry-after
    /// 10 waits max(30, 10) = 30 s. Without it, failures give 60 s for 1, 180 s for 2 and 600 s for
    /// 3 or more. With no failures it gives the fast or normal interval.
    /// </summary>
    private TimeSpan GetPollInterval()
    {
        lock (_syncRoot)
        {
            if (_retryAfterSeconds > 0)
            {
                int retryAfter = _retryAfterSeconds;
                _retryAfterSeconds = 0;
                return TimeSpan.FromSeconds(Math.Max(30, retryAfter));
            }

            if (_failureCount > 0)
            {
                int seconds = _failureCount switch
                {
                    1 => 60,
                    2 => 180,
                    _ => 600
                };
                return TimeSpan.FromSeconds(seconds);
            }

            return _fastPolling ? FastPollInterval : NormalPollInterval;
        }
    }

    /// <summary>
    /// Example: title id " abc1 " gives "ABC1". Without an id, the slug is trimmed and lower-cased,
    /// and then the normalized title. With all three blank the key is empty.
    /// </summary>
    private static string BuildTitleKey(string npTitleId, string slug, string normalizedTitle)
    {
        if (!string.IsNullOrWhiteSpace(npTitleId))
        {
            return npTitleId.Trim().ToUpperInvariant();
        }

        if (!string.IsNullOrWhiteSpace(slug))
        {
            return slug.Trim().ToLowerInvariant();
        }

        return normalizedTitle.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Caller must hold _syncRoot. Disconnected, Connected and Reconnecting each have a fixed
    /// label. In Connecting, the detail is chosen in this order: remote play in use, a resolved
    /// title with an optional platform suffix, a non-game title, whether the last reading was
    /// online, and finally a message for no reading yet.
    /// </summary>
    private PresenceSnapshot BuildSnapshot()
    {
        string onlineId = _account?.OnlineId ?? string.Empty;
        string accountId = _account?.AccountId ?? string.Empty;
        string accountIdBase64 = _account?.AccountIdBase64 ?? string.Empty;
        string accountLabel = !string.IsNullOrWhiteSpace(onlineId)
            ? HashHelper.LookupString(4002, 100914, 1, -15908685) + onlineId
            : HashHelper.LookupString(5025, 114645, 11, -1118809357);

        bool isPaired = !string.IsNullOrWhiteSpace(accountIdBase64) && (_isPairedRemotePlayAccountId?.Invoke(accountIdBase64) ?? false);
        bool remotePlayActive = _isRemotePlayActive?.Invoke() ?? false;
        // Remote play counts as in use only for a paired account with active remote play while not
        // Disconnected. Paired-but-idle is the same test with remote play inactive.
        bool remotePlayInUse = isPaired & remotePlayActive && _connectionState != PsnPresenceConnectionState.Disconnected;
        bool pairedButIdle = isPaired && !remotePlayActive && _connectionState != PsnPresenceConnectionState.Disconnected;

        string statusLabel;
        string statusDetail;
        switch (_connectionState)
        {
            case PsnPresenceConnectionState.Disconnected:
                statusLabel = HashHelper.LookupString(3772, 98269, 15, -49418495);
                statusDetail = HashHelper.LookupString(5026, 114656, 101, -853247889);
                break;
            case PsnPresenceConnectionState.Connected:
                statusLabel = HashHelper.LookupString(4959, 111845, 12, -496667703);
                statusDetail = !string.IsNullOrWhiteSpace(_statusMessage)
                    ? _statusMessage
                    : HashHelper.LookupString(5027, 114757, 19, -1998687575) + accountLabel + HashHelper.LookupString(5028, 114776, 49, -1728719293);
                break;
            case PsnPresenceConnectionState.Reconnecting:
                statusLabel = HashHelper.LookupString(4959, 111845, 12, -496667703);
                statusDetail = !string.IsNullOrWhiteSpace(_statusMessage)
                    ? HashHelper.LookupString(5029, 114825, 12, -1012414821) + accountLabel + HashHelper.LookupString(456, 9675, 3, -1839828593) + _statusMessage
                    : HashHelper.LookupString(5029, 114825, 12, -1012414821) + accountLabel + HashHelper.LookupString(5030, 114837, 61, -1096737825);
                break;
            default:
                if (remotePlayInUse)
                {
                    statusLabel = HashHelper.LookupString(4959, 111845, 12, -496667703);
                    statusDetail = HashHelper.LookupString(5029, 114825, 12, -1012414821) + accountLabel + HashHelper.LookupString(5031, 114898, 150, -1317863925);
                }
                else if (!string.IsNullOrWhiteSpace(_resolvedTitle))
                {
                    string platformSuffix = !string.IsNullOrWhiteSpace(_platform)
                        ? HashHelper.LookupString(407, 8259, 2, -1491579713) + _platform + HashHelper.LookupString(700, 21359, 1, -1195987909)
                        : string.Empty;
                    statusLabel = HashHelper.LookupString(3766, 98157, 12, -726378309);
                    statusDetail = HashHelper.LookupString(5029, 114825, 12, -1012414821) + accountLabel + HashHelper.LookupString(5032, 115048, 18, -1244711819) + _resolvedTitle + platformSuffix;
                }
                else if (_isNonGameTitle && !string.IsNullOrWhiteSpace(_rawTitle))
                {
                    statusLabel = HashHelper.LookupString(3766, 98157, 12, -726378309);
                    statusDetail = HashHelper.LookupString(5029, 114825, 12, -1012414821) + accountLabel + HashHelper.LookupString(5033, 115066, 29, -227122759) + _rawTitle + HashHelper.LookupString(5034, 115095, 31, -971321569);
                }
                else if (_lastFetchedUtc.HasValue)
                {
                    statusLabel = HashHelper.LookupString(3766, 98157, 12, -726378309);
                    statusDetail = _isOnline
                        ? HashHelper.LookupString(5029, 114825, 12, -1012414821) + accountLabel + HashHelper.LookupString(5036, 115214, 38, -934451537)
                        : HashHelper.LookupString(5029, 114825, 12, -1012414821) + accountLabel + HashHelper.LookupString(5035, 115126, 88, -1404886265);
                }
                else
                {
                    statusLabel = HashHelper.LookupString(3766, 98157, 12, -726378309);
                    statusDetail = HashHelper.LookupString(5037, 115252, 29, -1297345997) + accountLabel + HashHelper.LookupString(5038, 115281, 39, -876418837);
                }
                break;
        }

        // Undo is reported available only when a previous selection exists and the undo title is
        // non-empty.
        return new PresenceSnapshot(
            _connectionState,
            onlineId,
            accountId,
            accountIdBase64,
            _isOnline,
            _platform,
            _rawTitle,
            _normalizedTitle,
            _npTitleId,
            _resolvedSlug,
            _resolvedTitle,
            _isExactMatch,
            _isNonGameTitle,
            _isIdle,
            _autoSwitchEnabled,
            _lastFetchedUtc,
            _statusMessage,
            statusLabel,
            statusDetail,
            _previousSelection != null && !string.IsNullOrWhiteSpace(_undoTitle),
            _undoTitle,
            _pendingSlug,
            _pendingTitle,
            remotePlayInUse,
            pairedButIdle);
    }

    /// <summary>
    /// The flag check under the lock lets only the first call release resources. The loop is
    /// cancelled before the gate is disposed, and the auth client is disposed only when this
    /// instance created it.
    /// </summary>
    public void Dispose()
    {
        lock (_syncRoot)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
        }

        CancelRefresh();
        _fetchGate.Dispose();
        if (_ownsAuthClient)
        {
            _authClient.Dispose();
        }
    }
}
