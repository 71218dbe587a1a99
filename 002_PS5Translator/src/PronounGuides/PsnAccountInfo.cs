/*
 * Holds two immutable value types: the identity and token timestamps of a PSN account, and a
 * snapshot of presence fields taken at one moment. Both constructors turn null strings into empty
 * ones, so readers can compare or test the text without null checks. PresenceStatus derives two
 * flags from its stored fields rather than storing them.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using Support;

namespace PronounGuides;

public sealed class PsnAccountInfo
{
    private readonly string _onlineId;
    private readonly string _accountId;
    private readonly string _accountIdBase64;
    private readonly DateTimeOffset _savedAtUtc;
    private readonly DateTimeOffset _refreshExpiresAtUtc;

    /// <summary>
    /// Timestamps are stored as given; nothing here checks that the refresh expiry falls after the
    /// save time.
    /// </summary>
    public PsnAccountInfo(string onlineId, string accountId, string accountIdBase64, DateTimeOffset savedAtUtc, DateTimeOffset refreshExpiresAtUtc)
    {
        _onlineId = onlineId ?? string.Empty;
        _accountId = accountId ?? string.Empty;
        _accountIdBase64 = accountIdBase64 ?? string.Empty;
        _savedAtUtc = savedAtUtc;
        _refreshExpiresAtUtc = refreshExpiresAtUtc;
    }

    public string OnlineId => _onlineId;
    public string AccountId => _accountId;
    public string AccountIdBase64 => _accountIdBase64;
    public DateTimeOffset SavedAtUtc => _savedAtUtc;
    public DateTimeOffset RefreshExpiresAtUtc => _refreshExpiresAtUtc;
}

public sealed class PresenceStatus
{
    private readonly string _availability;
    private readonly string _onlineStatus;
    private readonly string _platform;
    private readonly string _npTitleId;
    private readonly string _titleName;
    private readonly string _format;
    private readonly string _immersionType;
    private readonly string _gameStatus;
    private readonly DateTimeOffset _fetchedAtUtc;

    /// <summary>
    /// The eight strings are kept as given apart from null becoming empty, and fetchedAtUtc is
    /// stored unchanged.
    /// </summary>
    public PresenceStatus(
        string availability,
        string onlineStatus,
        string platform,
        string npTitleId,
        string titleName,
        string format,
        string immersionType,
        string gameStatus,
        DateTimeOffset fetchedAtUtc)
    {
        _availability = availability ?? string.Empty;
        _onlineStatus = onlineStatus ?? string.Empty;
        _platform = platform ?? string.Empty;
        _npTitleId = npTitleId ?? string.Empty;
        _titleName = titleName ?? string.Empty;
        _format = format ?? string.Empty;
        _immersionType = immersionType ?? string.Empty;
        _gameStatus = gameStatus ?? string.Empty;
        _fetchedAtUtc = fetchedAtUtc;
    }

    public string Availability => _availability;
    public string OnlineStatus => _onlineStatus;
    public string Platform => _platform;
    public string NpTitleId => _npTitleId;
    public string TitleName => _titleName;
    public string Format => _format;
    public string ImmersionType => _immersionType;
    public string GameStatus => _gameStatus;
    public DateTimeOffset FetchedAtUtc => _fetchedAtUtc;
    /// <summary>
    /// True when OnlineStatus equals the first looked-up string or Availability equals the second,
    /// each compared ignoring case, so a match on either field alone is enough.
    /// </summary>
    public bool IsOnline => string.Equals(OnlineStatus, HashHelper.LookupString(2579, 69081, 6, -1477606127), StringComparison.OrdinalIgnoreCase)
        || string.Equals(Availability, HashHelper.LookupString(2580, 69087, 15, -736548949), StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Blank text counts as no title: a TitleName of "   " gives false, just as an empty or
    /// null-replaced one does.
    /// </summary>
    public bool HasActiveTitle => !string.IsNullOrWhiteSpace(TitleName);
}
