using System.Globalization;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;

namespace App;

/// <summary>
/// One key/model pair handed out by the ledger for a single provider call.
/// </summary>
public sealed record KeyLease(string ProviderId, string ApiKey, string Model, string SlotLabel);

/// <summary>
/// Key ledger for keyed providers: holds each provider's API keys, hands out key/model leases in
/// rotation, and keeps cooldowns per key/model pair, per key (auth errors) and per model (server
/// overload). Every method takes the caller's clock value, so tests can drive time.
/// </summary>
public sealed partial class RetryAwareKeyRotator
{
    /// <summary>Cooldown for a rate limit that came without a usable Retry-After.</summary>
    public static readonly TimeSpan DefaultCooldown = TimeSpan.FromSeconds(20);

    /// <summary>Pause of a whole model after a server overload without Retry-After.</summary>
    public static readonly TimeSpan FallbackCooldown = TimeSpan.FromSeconds(15);

    /// <summary>Cooldown of a key after an auth or permission error.</summary>
    public static readonly TimeSpan ExtendedCooldown = TimeSpan.FromMinutes(30);

    /// <summary>How long a key/model pair is parked once its quota is exhausted.</summary>
    public static readonly TimeSpan QuotaCooldown = TimeSpan.FromMinutes(60);

    private static readonly TimeSpan MaxCooldown = TimeSpan.FromHours(6);

    private readonly object gate = new();
    private readonly Dictionary<string, List<string>> keysByProvider = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, DateTimeOffset> pairCooldownUntil = new(StringComparer.Ordinal);
    private readonly Dictionary<string, DateTimeOffset> keyCooldownUntil = new(StringComparer.Ordinal);
    private readonly Dictionary<string, DateTimeOffset> modelBlockedUntil = new(StringComparer.Ordinal);
    private readonly Dictionary<string, DateTimeOffset> pairLastUsed = new(StringComparer.Ordinal);

    public RetryAwareKeyRotator(IEnumerable<KeyValuePair<string, IReadOnlyList<string>>>? keysByProvider = null)
    {
        if (keysByProvider == null)
        {
            return;
        }

        foreach (var pair in keysByProvider)
        {
            SetKeys(pair.Key, pair.Value);
        }
    }

    /// <summary>
    /// Replaces a provider's keys. Blank and duplicate keys are dropped; order is kept.
    /// </summary>
    public void SetKeys(string providerId, IEnumerable<string> apiKeys)
    {
        var keys = apiKeys
            .Where(k => !string.IsNullOrWhiteSpace(k))
            .Select(k => k.Trim())
            .Distinct(StringComparer.Ordinal)
            .ToList();
        lock (gate)
        {
            keysByProvider[providerId] = keys;
        }
    }

    public int GetKeyCount(string providerId)
    {
        lock (gate)
        {
            return keysByProvider.TryGetValue(providerId, out var keys) ? keys.Count : 0;
        }
    }

    /// <summary>
    /// Model-major order: the first model of the chain on any free key comes before the second
    /// model. Among keys, the least recently used free one wins.
    /// </summary>
    public bool TryAcquireLease(string providerId, IReadOnlyList<string> models, out KeyLease? lease, DateTimeOffset now)
        => TryAcquireLeaseWithOrdering(providerId, models, out lease, now, true);

    /// <summary>
    /// The primary provider uses model-major order (its best model first on every key). Other
    /// providers use key-major order: the least recently used key is taken first, with the first of
    /// its models that is free.
    /// </summary>
    public bool TryAcquireLeaseWithOrdering(string providerId, IReadOnlyList<string> models, out KeyLease? lease, DateTimeOffset now, bool isPrimary)
    {
        lease = null;
        lock (gate)
        {
            if (!keysByProvider.TryGetValue(providerId, out var keys) || keys.Count == 0 || models.Count == 0)
            {
                return false;
            }

            var candidates = new List<(int KeyIndex, int ModelIndex, DateTimeOffset LastUsed)>();
            for (int k = 0; k < keys.Count; k++)
            {
                if (IsCooling(keyCooldownUntil, KeyOf(providerId, keys[k]), now))
                {
                    continue;
                }

                for (int m = 0; m < models.Count; m++)
                {
                    if (IsCooling(modelBlockedUntil, ModelOf(providerId, models[m]), now)
                        || IsCooling(pairCooldownUntil, PairOf(providerId, keys[k], models[m]), now))
                    {
                        continue;
                    }

                    DateTimeOffset lastUsed = pairLastUsed.TryGetValue(PairOf(providerId, keys[k], models[m]), out var used)
                        ? used
                        : DateTimeOffset.MinValue;
                    candidates.Add((k, m, lastUsed));
                }
            }

            if (candidates.Count == 0)
            {
                return false;
            }

            var best = isPrimary
                ? candidates.OrderBy(c => c.ModelIndex).ThenBy(c => c.LastUsed).ThenBy(c => c.KeyIndex).First()
                : candidates.OrderBy(c => KeyLastUsed(providerId, keys[c.KeyIndex])).ThenBy(c => c.KeyIndex).ThenBy(c => c.ModelIndex).First();
            string key = keys[best.KeyIndex];
            string model = models[best.ModelIndex];
            // The use is stamped at hand-out, so concurrent callers rotate to other pairs.
            pairLastUsed[PairOf(providerId, key, model)] = now;
            lease = new KeyLease(providerId, key, model, $"{providerId} key {best.KeyIndex + 1}/{keys.Count}");
            return true;
        }
    }

    /// <summary>
    /// Called once a leased call has finished with usable output. Stamps the pair as just used, so
    /// the next lease rotates to the least recently used pair, and lifts any short cooldown left on
    /// it.
    /// </summary>
    public void RecordFailure(string providerId, string apiKey, string model, DateTimeOffset now)
    {
        lock (gate)
        {
            string pair = PairOf(providerId, apiKey, model);
            pairLastUsed[pair] = now;
            pairCooldownUntil.Remove(pair);
        }
    }

    /// <summary>
    /// Cools a key/model pair down, or the whole key when keyWide is set (auth errors). A missing or
    /// non-positive duration means DefaultCooldown; an exhausted quota parks the pair for at least
    /// QuotaCooldown. Returns the cooldown actually applied (at most 6 hours).
    /// </summary>
    public TimeSpan ApplyCooldown(string providerId, string apiKey, string model, TimeSpan? duration, bool keyWide, DateTimeOffset now, bool quotaExhausted)
    {
        TimeSpan cooldown = duration is { } d && d > TimeSpan.Zero ? d : DefaultCooldown;
        if (quotaExhausted && cooldown < QuotaCooldown)
        {
            cooldown = QuotaCooldown;
        }

        if (cooldown > MaxCooldown)
        {
            cooldown = MaxCooldown;
        }

        lock (gate)
        {
            if (keyWide)
            {
                Extend(keyCooldownUntil, KeyOf(providerId, apiKey), now + cooldown);
            }
            else
            {
                Extend(pairCooldownUntil, PairOf(providerId, apiKey, model), now + cooldown);
            }
        }

        return cooldown;
    }

    /// <summary>
    /// Pauses one model of a provider on every key, for an overloaded server.
    /// </summary>
    public void BlockKeyUntil(string providerId, string model, TimeSpan delay, DateTimeOffset now)
    {
        if (delay <= TimeSpan.Zero)
        {
            return;
        }

        lock (gate)
        {
            Extend(modelBlockedUntil, ModelOf(providerId, model), now + (delay > MaxCooldown ? MaxCooldown : delay));
        }
    }

    /// <summary>
    /// Reads OpenAI-style rate-limit headers from a successful response. When the remaining
    /// requests or tokens reach zero, the pair cools down until the matching reset time.
    /// </summary>
    public void ApplyRateLimitHeaders(string providerId, string apiKey, string model, HttpResponseHeaders headers, DateTimeOffset now)
    {
        TimeSpan wait = TimeSpan.Zero;
        foreach (var (remainingName, resetName) in new[]
                 {
                     ("x-ratelimit-remaining-requests", "x-ratelimit-reset-requests"),
                     ("x-ratelimit-remaining-tokens", "x-ratelimit-reset-tokens"),
                 })
        {
            if (!TryGetHeader(headers, remainingName, out var remainingText)
                || !long.TryParse(remainingText, NumberStyles.Integer, CultureInfo.InvariantCulture, out long remaining)
                || remaining > 0)
            {
                continue;
            }

            TimeSpan reset = TryGetHeader(headers, resetName, out var resetText) && TryParseDuration(resetText, out var parsed)
                ? parsed
                : DefaultCooldown;
            if (reset > wait)
            {
                wait = reset;
            }
        }

        if (wait > TimeSpan.Zero)
        {
            ApplyCooldown(providerId, apiKey, model, wait, false, now, false);
        }
    }

    /// <summary>
    /// The server's retry hint: Retry-After (seconds or HTTP date), retry-after-ms, then a
    /// "try again in 7.5s" phrase in the body. Null when there is none.
    /// </summary>
    public static TimeSpan? ParseRetryAfterHeaders(HttpResponseHeaders headers, string? body, DateTimeOffset? now)
    {
        if (headers.RetryAfter is { } retryAfter)
        {
            if (retryAfter.Delta is { } delta && delta > TimeSpan.Zero)
            {
                return delta;
            }

            if (retryAfter.Date is { } date)
            {
                TimeSpan untilDate = date - (now ?? DateTimeOffset.UtcNow);
                if (untilDate > TimeSpan.Zero)
                {
                    return untilDate;
                }
            }
        }

        if (TryGetHeader(headers, "retry-after-ms", out var msText)
            && double.TryParse(msText, NumberStyles.Float, CultureInfo.InvariantCulture, out double ms)
            && ms > 0)
        {
            return TimeSpan.FromMilliseconds(ms);
        }

        if (!string.IsNullOrWhiteSpace(body))
        {
            var match = TryAgainInRegex().Match(body);
            if (match.Success && TryParseDuration(match.Groups["d"].Value, out var fromBody) && fromBody > TimeSpan.Zero)
            {
                return fromBody;
            }
        }

        return null;
    }

    /// <summary>
    /// True when a rate-limit message says the key's quota (daily or billing) is used up rather
    /// than a short per-minute limit.
    /// </summary>
    public static bool IsSupportedModel(string? message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return false;
        }

        return message.Contains("insufficient_quota", StringComparison.OrdinalIgnoreCase)
            || message.Contains("exceeded your current quota", StringComparison.OrdinalIgnoreCase)
            || message.Contains("quota exceeded", StringComparison.OrdinalIgnoreCase)
            || message.Contains("per day", StringComparison.OrdinalIgnoreCase)
            || message.Contains("(TPD)", StringComparison.OrdinalIgnoreCase)
            || message.Contains("(RPD)", StringComparison.OrdinalIgnoreCase);
    }

    [GeneratedRegex(@"try again in\s+(?<d>(?:\d+h)?(?:\d+m(?!s))?(?:\d+(?:\.\d+)?(?:ms|s))?)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex TryAgainInRegex();

    [GeneratedRegex(@"^(?:(?<h>\d+(?:\.\d+)?)h)?(?:(?<m>\d+(?:\.\d+)?)m(?!s))?(?:(?<s>\d+(?:\.\d+)?)s)?(?:(?<ms>\d+(?:\.\d+)?)ms)?$", RegexOptions.CultureInvariant)]
    private static partial Regex DurationRegex();

    /// <summary>
    /// Parses "7.66s", "2m59.56s", "1h2m", "250ms" or plain seconds.
    /// </summary>
    private static bool TryParseDuration(string? text, out TimeSpan duration)
    {
        duration = TimeSpan.Zero;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        text = text.Trim();
        if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds))
        {
            duration = TimeSpan.FromSeconds(seconds);
            return seconds >= 0;
        }

        var match = DurationRegex().Match(text);
        if (!match.Success || match.Length == 0)
        {
            return false;
        }

        double Part(string name) => match.Groups[name].Success
            ? double.Parse(match.Groups[name].Value, CultureInfo.InvariantCulture)
            : 0d;
        duration = TimeSpan.FromHours(Part("h")) + TimeSpan.FromMinutes(Part("m"))
            + TimeSpan.FromSeconds(Part("s")) + TimeSpan.FromMilliseconds(Part("ms"));
        return true;
    }

    private static bool TryGetHeader(HttpResponseHeaders headers, string name, out string value)
    {
        value = string.Empty;
        if (headers.TryGetValues(name, out var values))
        {
            value = values.FirstOrDefault() ?? string.Empty;
            return value.Length > 0;
        }

        return false;
    }

    private DateTimeOffset KeyLastUsed(string providerId, string apiKey)
    {
        string prefix = KeyOf(providerId, apiKey) + "\n";
        DateTimeOffset latest = DateTimeOffset.MinValue;
        foreach (var pair in pairLastUsed)
        {
            if (pair.Key.StartsWith(prefix, StringComparison.Ordinal) && pair.Value > latest)
            {
                latest = pair.Value;
            }
        }

        return latest;
    }

    private static bool IsCooling(Dictionary<string, DateTimeOffset> until, string id, DateTimeOffset now)
        => until.TryGetValue(id, out var end) && now < end;

    private static void Extend(Dictionary<string, DateTimeOffset> until, string id, DateTimeOffset end)
    {
        if (!until.TryGetValue(id, out var current) || current < end)
        {
            until[id] = end;
        }
    }

    private static string KeyOf(string providerId, string apiKey) => providerId.ToLowerInvariant() + "\n" + apiKey;

    private static string PairOf(string providerId, string apiKey, string model) => KeyOf(providerId, apiKey) + "\n" + model;

    private static string ModelOf(string providerId, string model) => providerId.ToLowerInvariant() + "\n" + model;
}
