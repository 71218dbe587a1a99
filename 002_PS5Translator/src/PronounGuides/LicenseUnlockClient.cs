/*
 * Tracks how long translation work is active and asks licensing servers for signed leases that
 * unlock the app. The static half keeps a set of active owners, the summed active time and the
 * last-sync markers, all guarded by ActivityLock. SetTranslationActive writes that state,
 * GetActivityTotals reads it, and ReportTelemetryAsync records each successful report so that
 * IsSyncDue and CanRefreshLease can measure from it. On the instance side, the two public unlock
 * entry points call EntitlementManager.Activate and then UnlockByKeyAsync. That method tries the
 * configured endpoints in order, then any new ones from a signed manifest, and stops at the first
 * verified upgrade notice, 401/403 rejection or verified lease. When none of those comes back, it
 * answers from the entitlement state already stored.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using App;
using DictionaryCatalog;
using PS5Translator.Core.Security;
using Support;

namespace PronounGuides;

/// <summary>
/// One instance holds an HttpClient, a verification key and an endpoint list. The activity counters
/// are static, so every instance and caller shares them.
/// </summary>
public sealed class LicenseUnlockClient
{
    /// <summary>
    /// Raised after the lock is released, with the new state. It fires only when the owner count
    /// moves between zero and non-zero. Exceptions thrown by handlers are swallowed.
    /// </summary>
    public static event Action<bool>? TranslationActivityChanged;

    /// <summary>
    /// Sum of finished active spans only. The open span that began at activeSinceTimestamp is added
    /// in whenever totals are read.
    /// </summary>
    private static TimeSpan accumulatedActiveTime;

    /// <summary>
    /// Stopwatch timestamp at which the current active span began. Zero means no span is open.
    /// </summary>
    private static long activeSinceTimestamp;

    /// <summary>
    /// Active seconds sent in the last successful telemetry report, and it never decreases. Zero
    /// means nothing has been reported, which IsSyncDue treats as due at once.
    /// </summary>
    private static long lastSyncedActiveSeconds;

    /// <summary>
    /// Stopwatch timestamp of the last successful telemetry report. Zero means none has happened
    /// yet.
    /// </summary>
    private static long lastSyncTimestamp;

    /// <summary>
    /// Uptime is measured from here. It is set when the type is initialized, not necessarily when
    /// the process started.
    /// </summary>
    private static readonly long ProcessStartTimestamp = Stopwatch.GetTimestamp();

    /// <summary>
    /// The first 16 characters of a fresh GUID. It is fixed for the life of the process, so every
    /// unlock attempt and telemetry report of one run carries the same value.
    /// </summary>
    public static readonly string SessionId = FormatSessionGuid(Guid.NewGuid(), HashHelper.LookupString(431, 8696, 1, -1348806665)).Substring(0, 16);

    /// <summary>
    /// The only lock for the owner set and the four activity and sync fields above.
    /// </summary>
    private static readonly object ActivityLock = new object();

    /// <summary>
    /// Uses reference equality, so two owners whose Equals says they match are still counted
    /// separately, and removing one never removes the other.
    /// </summary>
    private static readonly HashSet<object> ActiveOwners = new HashSet<object>(ReferenceEqualityComparer.Instance);

    /// <summary>
    /// Used by every instance whose constructor is not given its own key.
    /// </summary>
    private static readonly ReadOnlyMemory<byte> DefaultPublicKeyBytes = ParsePublicKeyHex(HashHelper.LookupString(2173, 55297, 64, -1133893103));

    /// <summary>
    /// With no custom list, this is tried first and FallbackEndpoint second.
    /// </summary>
    public static readonly string PrimaryEndpoint = HashHelper.LookupString(2174, 55361, 33, -6299067);

    /// <summary>
    /// Telemetry always goes here, even when custom unlock endpoints were given.
    /// </summary>
    public static readonly string TelemetryEndpoint = HashHelper.LookupString(2175, 55394, 46, -2049469447);

    public static readonly string FallbackEndpoint = HashHelper.LookupString(2176, 55440, 62, -1624827173);

    /// <summary>
    /// Used when the constructor receives a null or blank list URL.
    /// </summary>
    public static readonly string DefaultEndpointListUrl = HashHelper.LookupString(2177, 55502, 83, -843374399);

    private readonly HttpClient httpClient;

    private readonly ReadOnlyMemory<byte> publicKey;

    private readonly IReadOnlyList<string> endpoints;

    private readonly string endpointListUrl;

    /// <summary>
    /// Applies to each single endpoint attempt and to the manifest fetch, not to a whole unlock. It
    /// defaults to 4 seconds.
    /// </summary>
    private readonly TimeSpan endpointRequestTimeout;

    /// <summary>
    /// When not blank, it replaces the operating-system value sent as the platform in both kinds of
    /// payload.
    /// </summary>
    private readonly string? userAgentProduct;

    /// <summary>
    /// True only when no custom endpoints were given. Both UnlockByKeyAsync and
    /// ReportTelemetryAsync check the device hash only in that case.
    /// </summary>
    private readonly bool usesDefaultEndpoints;

    /// <summary>
    /// True while at least one owner is registered.
    /// </summary>
    public static bool IsTranslationCurrentlyActive
    {
        get
        {
            lock (ActivityLock)
            {
                return ActiveOwners.Count > 0;
            }
        }
    }

    /// <summary>
    /// Registers or removes an owner, and null is ignored. Adding the same owner twice counts once,
    /// and removing an absent owner changes nothing. Example: A on opens a span and fires the
    /// event; B on changes nothing; A off leaves the span open; B off closes the span, adds its
    /// length to accumulatedActiveTime and fires the event with false.
    /// </summary>
    public static void SetTranslationActive(object? owner, bool active)
    {
        if (owner == null)
        {
            return;
        }
        bool changed = false;
        bool isActive = false;
        lock (ActivityLock)
        {
            bool wasActive = ActiveOwners.Count > 0;
            if (active)
            {
                ActiveOwners.Add(owner);
            }
            else
            {
                ActiveOwners.Remove(owner);
            }
            isActive = ActiveOwners.Count > 0;
            // Only the call that takes the count from zero to one opens a span.
            if (!wasActive & isActive)
            {
                activeSinceTimestamp = Stopwatch.GetTimestamp();
                changed = true;
            }
            else if (wasActive && !isActive && activeSinceTimestamp != 0L)
            {
                accumulatedActiveTime += Stopwatch.GetElapsedTime(activeSinceTimestamp);
                activeSinceTimestamp = 0L;
                changed = true;
            }
        }
        // Handlers run outside the lock, so they never run while other threads wait on
        // ActivityLock.
        if (changed)
        {
            try
            {
                TranslationActivityChanged?.Invoke(isActive);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Uptime and active time are both measured against the same timestamp, truncated to whole
    /// seconds, floored at zero, and active time is capped at uptime. Example: uptime 125.9 s gives
    /// 125; accumulated 100.7 s plus an open span of 20.5 s gives 121; the result is (125, 121).
    /// </summary>
    public static (long uptimeSeconds, long activeSeconds) GetActivityTotals()
    {
        lock (ActivityLock)
        {
            long now = Stopwatch.GetTimestamp();
            TimeSpan uptime = Stopwatch.GetElapsedTime(ProcessStartTimestamp, now);
            long uptimeSeconds = Math.Max(0L, (long)uptime.TotalSeconds);
            TimeSpan activeTime = accumulatedActiveTime;
            if (ActiveOwners.Count > 0 && activeSinceTimestamp != 0L)
            {
                activeTime += Stopwatch.GetElapsedTime(activeSinceTimestamp, now);
            }
            long activeSeconds = Math.Max(0L, (long)activeTime.TotalSeconds);
            return (uptimeSeconds, Math.Min(uptimeSeconds, activeSeconds));
        }
    }

    /// <summary>
    /// The same uptime figure as GetActivityTotals, computed without taking the lock.
    /// </summary>
    public static long GetElapsedSeconds()
    {
        return Math.Max(0L, (long)Stopwatch.GetElapsedTime(ProcessStartTimestamp).TotalSeconds);
    }

    public static long GetActiveSeconds()
    {
        return GetActivityTotals().activeSeconds;
    }

    /// <summary>
    /// The totals are read first, then the lock is taken again, so the figures may move slightly
    /// between the two steps. A sync is never due while no owner is active, and is due at once if
    /// nothing has been reported yet. Otherwise it needs both 30 more active seconds and 3 minutes
    /// since the last report. Example: last synced 200, active 235, last report 4 minutes ago gives
    /// true; active 225 gives false.
    /// </summary>
    public static bool IsSyncDue()
    {
        long activeSeconds = GetActivityTotals().activeSeconds;
        lock (ActivityLock)
        {
            if (ActiveOwners.Count == 0)
            {
                return false;
            }
            if (lastSyncedActiveSeconds == 0L)
            {
                return true;
            }
            if (activeSeconds - lastSyncedActiveSeconds < 30L)
            {
                return false;
            }
            return lastSyncTimestamp == 0L || Stopwatch.GetElapsedTime(lastSyncTimestamp) >= TimeSpan.FromMinutes(3.0);
        }
    }

    /// <summary>
    /// Does not require an active owner. It needs at least 5 active seconds beyond the last synced
    /// figure and at least 15 seconds since the last report, or no report yet. Example: never
    /// synced with 3 active seconds gives false; 6 active seconds gives true.
    /// </summary>
    public static bool CanRefreshLease()
    {
        long activeSeconds = GetActiveSeconds();
        lock (ActivityLock)
        {
            if (activeSeconds - lastSyncedActiveSeconds < 5L)
            {
                return false;
            }
            if (lastSyncTimestamp != 0L && Stopwatch.GetElapsedTime(lastSyncTimestamp) < TimeSpan.FromSeconds(15.0))
            {
                return false;
            }
            return true;
        }
    }

    public static ReadOnlyMemory<byte> DefaultEd25519PublicKey => DefaultPublicKeyBytes;

    /// <summary>
    /// A null httpClient throws ArgumentNullException. A null or empty custom list selects
    /// PrimaryEndpoint then FallbackEndpoint, a given key replaces the built-in one, and a blank
    /// list URL or null timeout selects the defaults.
    /// </summary>
    public LicenseUnlockClient(
        HttpClient httpClient,
        IReadOnlyList<string>? customEndpoints = null,
        string? endpointListUrl = null,
        ReadOnlyMemory<byte>? customEd25519PublicKey = null,
        TimeSpan? endpointRequestTimeout = null,
        string? userAgentProduct = null)
    {
        ArgumentNullException.ThrowIfNull(httpClient, HashHelper.LookupString(2172, 55287, 10, -492276723));
        this.httpClient = httpClient;
        publicKey = customEd25519PublicKey ?? DefaultEd25519PublicKey;
        usesDefaultEndpoints = customEndpoints == null || customEndpoints.Count == 0;
        endpoints = ((customEndpoints != null && customEndpoints.Count > 0) ? customEndpoints : new ArrayReadOnlyList<string>(new string[] { PrimaryEndpoint, FallbackEndpoint }));
        this.endpointListUrl = (string.IsNullOrWhiteSpace(endpointListUrl) ? DefaultEndpointListUrl : endpointListUrl);
        this.endpointRequestTimeout = endpointRequestTimeout ?? TimeSpan.FromSeconds(4.0);
        this.userAgentProduct = userAgentProduct;
    }

    /// <summary>
    /// Activates entitlement for request and loads stored lease data against this instance's key.
    /// Unless bypassLease is set, a cached lease that is not yet due for renewal is returned as
    /// success without any network call. Otherwise the stored key is read from request and sent
    /// through UnlockByKeyAsync. Any exception, including cancellation, is caught and answered from
    /// the stored entitlement status instead of being rethrown.
    /// </summary>
    public async Task<LicenseUnlockResult> UnlockWithRequestAsync(ITranslationClient request, string appSemanticVersion = "1.0.0", CancellationToken cancellationToken = default, bool bypassLease = false)
    {
        try
        {
            EntitlementManager.Activate(request, null);
            await EntitlementManager.ApplyLeaseBytesAsync(publicKey, cancellationToken).ConfigureAwait(false);
            if (!bypassLease)
            {
                SignedUnlockLease? cachedLease = EntitlementManager.GetCurrentLease(null);
                if (cachedLease != null && !IsRenewalDue(cachedLease, DateTimeOffset.UtcNow))
                {
                    return new LicenseUnlockResult(
                        true,
                        HashHelper.LookupString(2187, 55762, 11, -715657147),
                        cachedLease.Tier,
                        HashHelper.LookupString(2188, 55773, 57, -942775145),
                        cachedLease,
                        false,
                        false,
                        cachedLease.MinVersion,
                        cachedLease.LatestVersion,
                        cachedLease.StoreUrl);
                }
            }
            // Reads the key under the same name that UnlockWithVersionAsync writes after a
            // successful unlock.
            string licenseKey = await request.Translate(HashHelper.LookupString(2183, 55679, 24, -2028829011), cancellationToken).ConfigureAwait(false);
            return await UnlockByKeyAsync(licenseKey, appSemanticVersion, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Fallback when anything above throws: success with the current lease if the status is
            // still unlocked, otherwise failure carrying the status details.
            RuntimeEntitlementStatus status = EntitlementManager.GetEntitlementStatus(null);
            if (!status.IsUnlocked)
            {
                return new LicenseUnlockResult(
                    false,
                    HashHelper.LookupString(2189, 55830, 16, -181367617),
                    HashHelper.LookupString(2190, 55846, 6, -616491583),
                    status.Message,
                    null,
                    status.IsForceUpdateRequired,
                    status.IsLeaseExpiredOrTampered,
                    status.RequiredMinVersion,
                    status.LatestVersion,
                    status.StoreUrl);
            }
            return new LicenseUnlockResult(
                true,
                HashHelper.LookupString(2191, 55852, 23, -718628287),
                status.Tier,
                HashHelper.LookupString(2192, 55875, 32, -635685705),
                EntitlementManager.GetCurrentLease(null),
                false,
                false);
        }
    }

    /// <summary>
    /// A blank key fails at once, without activation or any network call. The key is trimmed, and
    /// only that trimmed form is used and stored. Exceptions from UnlockByKeyAsync or from
    /// request.Convert are not caught here and reach the caller.
    /// </summary>
    public async Task<LicenseUnlockResult> UnlockWithVersionAsync(ITranslationClient request, string licenseKey, string appSemanticVersion = "1.0.0", CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(licenseKey))
        {
            return new LicenseUnlockResult(
                false,
                HashHelper.LookupString(2184, 55703, 10, -1900816737),
                HashHelper.LookupString(2185, 55713, 4, -401991133),
                HashHelper.LookupString(2186, 55717, 45, -1575630089),
                null);
        }
        EntitlementManager.Activate(request, null);
        string trimmedLicenseKey = licenseKey.Trim();
        LicenseUnlockResult unlockResult = await UnlockByKeyAsync(trimmedLicenseKey, appSemanticVersion, cancellationToken).ConfigureAwait(false);
        // The key is written back through request only when the unlock returned a lease, so a
        // rejected key is never stored.
        if (unlockResult.Success && unlockResult.Lease != null)
        {
            await request.Convert(HashHelper.LookupString(2183, 55679, 24, -2028829011), trimmedLicenseKey, cancellationToken).ConfigureAwait(false);
        }
        return unlockResult;
    }

    /// <summary>
    /// Never caches a result itself. Successful leases are handed to
    /// EntitlementManager.UploadLeaseAsync, and verified upgrade notices to
    /// ApplyVersionRequirementAsync, before the result is returned.
    /// </summary>
    public async Task<LicenseUnlockResult> UnlockByKeyAsync(string licenseKey, string appSemanticVersion = "1.0.0", CancellationToken cancellationToken = default)
    {
        string deviceId = EntitlementManager.GetDeviceHash();
        // With the built-in endpoints, a device hash that passes IsValidHwidHash ends the unlock
        // as a failure before any request is made.
        if (usesDefaultEndpoints && EntitlementManager.IsValidHwidHash(deviceId))
        {
            return new LicenseUnlockResult(
                false,
                HashHelper.LookupString(2193, 55907, 22, -538432661),
                HashHelper.LookupString(2185, 55713, 4, -401991133),
                HashHelper.LookupString(2194, 55929, 70, -636203257),
                null);
        }
        EndpointAttemptOutcome outcome;
        // Configured endpoints are tried in order, and blank entries are skipped. Each outcome
        // either ends the method (verified notice, definitive rejection, verified lease) or moves
        // on to the next endpoint.
        for (int index = 0; index < endpoints.Count; index++)
        {
            string endpoint = endpoints[index];
            if (string.IsNullOrWhiteSpace(endpoint))
            {
                continue;
            }
            outcome = await TryEndpointAsync(endpoint, deviceId, licenseKey, appSemanticVersion, cancellationToken).ConfigureAwait(false);
            if (outcome.ForceUpdateNotice != null)
            {
                await EntitlementManager.ApplyVersionRequirementAsync(
                    outcome.ForceUpdateNotice.MinVersion,
                    outcome.ForceUpdateNotice.LatestVersion,
                    outcome.ForceUpdateNotice.StoreUrl,
                    outcome.ForceUpdateNotice.Error,
                    outcome.ForceUpdateNotice.IssuedAtUnix,
                    cancellationToken).ConfigureAwait(false);
                // The source label depends on whether the first configured endpoint answered. When
                // the notice carries no error text, the message is built around its LatestVersion.
                return new LicenseUnlockResult(
                    false,
                    index == 0 ? HashHelper.LookupString(2196, 56019, 22, -1236246021) : HashHelper.LookupString(2195, 55999, 20, -1373311641),
                    HashHelper.LookupString(2190, 55846, 6, -616491583),
                    string.IsNullOrWhiteSpace(outcome.ForceUpdateNotice.Error) ? HashHelper.LookupString(2197, 56041, 56, -1262173161) + outcome.ForceUpdateNotice.LatestVersion + HashHelper.LookupString(2198, 56097, 33, -371108735) : outcome.ForceUpdateNotice.Error,
                    null,
                    true,
                    false,
                    outcome.ForceUpdateNotice.MinVersion,
                    outcome.ForceUpdateNotice.LatestVersion,
                    outcome.ForceUpdateNotice.StoreUrl);
            }
            if (outcome.DefinitiveAuthRejection)
            {
                // The source field is the endpoint URL that rejected the key. Later endpoints are
                // not tried.
                return new LicenseUnlockResult(
                    false,
                    endpoint,
                    HashHelper.LookupString(2185, 55713, 4, -401991133),
                    outcome.ErrorMessage ?? HashHelper.LookupString(2199, 56130, 81, -1642216319),
                    null);
            }
            if (outcome.Ok && outcome.Lease != null)
            {
                await EntitlementManager.UploadLeaseAsync(outcome.Lease, cancellationToken).ConfigureAwait(false);
                return new LicenseUnlockResult(
                    true,
                    index == 0 ? HashHelper.LookupString(2201, 56227, 18, -30850205) : HashHelper.LookupString(2200, 56211, 16, -593216427),
                    outcome.Lease.Tier,
                    HashHelper.LookupString(2202, 56245, 56, -1713992637),
                    outcome.Lease,
                    false,
                    false,
                    outcome.Lease.MinVersion,
                    outcome.Lease.LatestVersion,
                    outcome.Lease.StoreUrl);
            }
        }
        // Runs only after every configured endpoint failed without a decisive answer. A failed
        // manifest fetch gives an empty list, which skips this loop.
        IReadOnlyList<string> discoveredEndpoints = await FetchEndpointListAsync(deviceId, cancellationToken).ConfigureAwait(false);
        foreach (string item in discoveredEndpoints)
        {
            // Skips manifest entries already in the configured list, compared case-insensitively,
            // so no endpoint is tried twice.
            if (endpoints.Contains(item, StringComparer.OrdinalIgnoreCase))
            {
                continue;
            }
            outcome = await TryEndpointAsync(item, deviceId, licenseKey, appSemanticVersion, cancellationToken).ConfigureAwait(false);
            if (outcome.ForceUpdateNotice != null)
            {
                await EntitlementManager.ApplyVersionRequirementAsync(
                    outcome.ForceUpdateNotice.MinVersion,
                    outcome.ForceUpdateNotice.LatestVersion,
                    outcome.ForceUpdateNotice.StoreUrl,
                    outcome.ForceUpdateNotice.Error,
                    outcome.ForceUpdateNotice.IssuedAtUnix,
                    cancellationToken).ConfigureAwait(false);
                // Unlike the configured loop, the notice's error text is passed through unchanged
                // even when it is blank.
                return new LicenseUnlockResult(
                    false,
                    HashHelper.LookupString(2203, 56301, 21, -1051489621),
                    HashHelper.LookupString(2190, 55846, 6, -616491583),
                    outcome.ForceUpdateNotice.Error,
                    null,
                    true,
                    false,
                    outcome.ForceUpdateNotice.MinVersion,
                    outcome.ForceUpdateNotice.LatestVersion,
                    outcome.ForceUpdateNotice.StoreUrl);
            }
            if (outcome.DefinitiveAuthRejection)
            {
                return new LicenseUnlockResult(
                    false,
                    item,
                    HashHelper.LookupString(2185, 55713, 4, -401991133),
                    outcome.ErrorMessage ?? HashHelper.LookupString(2204, 56322, 34, -941541943),
                    null);
            }
            if (outcome.Ok && outcome.Lease != null)
            {
                await EntitlementManager.UploadLeaseAsync(outcome.Lease, cancellationToken).ConfigureAwait(false);
                return new LicenseUnlockResult(
                    true,
                    HashHelper.LookupString(2205, 56356, 17, -77169087),
                    outcome.Lease.Tier,
                    HashHelper.LookupString(2206, 56373, 43, -1257399519),
                    outcome.Lease,
                    false,
                    false,
                    outcome.Lease.MinVersion,
                    outcome.Lease.LatestVersion,
                    outcome.Lease.StoreUrl);
            }
        }
        // No endpoint gave a decisive answer, so the stored state decides. A non-blank key with no
        // cached lease fails; a status that is not unlocked fails with its message; otherwise
        // success is reported from the cached lease, or from the status tier.
        RuntimeEntitlementStatus status = EntitlementManager.GetEntitlementStatus(null);
        SignedUnlockLease? leaseCache = EntitlementManager.GetCurrentLease(null);
        if (!string.IsNullOrWhiteSpace(licenseKey) && leaseCache == null)
        {
            return new LicenseUnlockResult(
                false,
                HashHelper.LookupString(2207, 56416, 7, -878092525),
                HashHelper.LookupString(2185, 55713, 4, -401991133),
                HashHelper.LookupString(2208, 56423, 94, -175140239),
                null,
                status.IsForceUpdateRequired,
                status.IsLeaseExpiredOrTampered,
                status.RequiredMinVersion,
                status.LatestVersion,
                status.StoreUrl);
        }
        if (!status.IsUnlocked)
        {
            return new LicenseUnlockResult(
                false,
                HashHelper.LookupString(2209, 56517, 21, -204756703),
                HashHelper.LookupString(2190, 55846, 6, -616491583),
                status.Message,
                null,
                status.IsForceUpdateRequired,
                status.IsLeaseExpiredOrTampered,
                status.RequiredMinVersion,
                status.LatestVersion,
                status.StoreUrl);
        }
        return new LicenseUnlockResult(
            true,
            (leaseCache != null) ? HashHelper.LookupString(2211, 56552, 12, -2048414359) : HashHelper.LookupString(2210, 56538, 14, -1284573685),
            leaseCache?.Tier ?? status.Tier,
            HashHelper.LookupString(2212, 56564, 54, -1398400847),
            leaseCache,
            false,
            false,
            leaseCache?.MinVersion,
            leaseCache?.LatestVersion,
            leaseCache?.StoreUrl);
    }

    /// <summary>
    /// Never throws: any failure, timeout or unusable body yields null. It returns a hint only when
    /// the reply names a game-data unit or a latest app version.
    /// </summary>
    public async Task<TelemetryVersionHint?> ReportTelemetryAsync(string appSemanticVersion = "1.0.0", string? activeGameId = null, CancellationToken cancellationToken = default)
    {
        try
        {
            string deviceId = EntitlementManager.GetDeviceHash();
            // The same device-hash check as UnlockByKeyAsync, here ending the report silently.
            if (usesDefaultEndpoints && EntitlementManager.IsValidHwidHash(deviceId))
            {
                return null;
            }
            // The platform is userAgentProduct when not blank; otherwise the operating system is
            // checked in the order Windows, iOS, macOS, else a default.
            string platform = (!string.IsNullOrWhiteSpace(userAgentProduct) ? userAgentProduct : (OperatingSystem.IsWindows() ? HashHelper.LookupString(383, 8034, 7, -1292472545) : (OperatingSystem.IsIOS() ? HashHelper.LookupString(384, 8041, 9, -212543203) : (OperatingSystem.IsMacOS() ? HashHelper.LookupString(379, 8016, 9, -306397833) : HashHelper.LookupString(214, 4710, 5, -265505957)))));
            (long uptimeSeconds, long activeSeconds) = GetActivityTotals();
            string tier = EntitlementManager.GetEntitlementStatus(null).Tier;
            // A blank app version is replaced by a fixed value, and a blank game id is sent as an
            // empty string; other text values are trimmed.
            Dictionary<string, object> payload = new Dictionary<string, object>
            {
                [HashHelper.LookupString(2213, 56618, 4, -708378981)] = deviceId,
                [HashHelper.LookupString(756, 22813, 8, -2071502637)] = platform,
                [HashHelper.LookupString(2214, 56622, 11, -931185961)] = (string.IsNullOrWhiteSpace(appSemanticVersion) ? HashHelper.LookupString(386, 8059, 5, -1717885581) : appSemanticVersion.Trim()),
                [HashHelper.LookupString(2215, 56633, 10, -670129759)] = SessionId,
                [HashHelper.LookupString(2216, 56643, 10, -660267253)] = uptimeSeconds,
                [HashHelper.LookupString(2217, 56653, 13, -426362903)] = activeSeconds,
                [HashHelper.LookupString(2218, 56666, 7, -1975644567)] = (string.IsNullOrWhiteSpace(activeGameId) ? "" : activeGameId.Trim()),
                [HashHelper.LookupString(2219, 56673, 4, -1655028499)] = tier
            };
            using CancellationTokenSource timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // One 2-second limit, linked to the caller's token, covers both the send and the body
            // read.
            timeoutSource.CancelAfter(TimeSpan.FromSeconds(2.0));
            using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, TelemetryEndpoint);
            request.Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, HashHelper.LookupString(1606, 48646, 16, -1280811207));
            using HttpResponseMessage response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseContentRead, timeoutSource.Token).ConfigureAwait(false);
            // The response Date header is passed on with the device hash even when the status is
            // not a success.
            DateHeaderSink.TryApplyObservedTime(response.Headers.Date, deviceId);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }
            // Sync markers are recorded before the body is read, so a report whose body later
            // fails to parse still counts as synced.
            lock (ActivityLock)
            {
                // Math.Max keeps the synced figure from moving backwards if an older report
                // completes after a newer one.
                lastSyncedActiveSeconds = Math.Max(lastSyncedActiveSeconds, activeSeconds);
                lastSyncTimestamp = Stopwatch.GetTimestamp();
            }
            string responseBody = await response.Content.ReadAsStringAsync(timeoutSource.Token).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(responseBody))
            {
                return null;
            }
            using JsonDocument document = JsonDocument.Parse(responseBody);
            JsonElement jsonElement = document.RootElement;
            // Each of the three fields is taken only when present as a JSON string, then trimmed;
            // a missing field or another kind gives an empty string.
            string gameDataUnitName = (jsonElement.TryGetProperty(
                    HashHelper.LookupString(2220, 56677, 7, -1464379845),
                    out JsonElement firstValue) && (firstValue.ValueKind == JsonValueKind.String) ? (firstValue.GetString()?.Trim() ?? string.Empty) : string.Empty);

            string latestAppVersion = (jsonElement.TryGetProperty(
                    HashHelper.LookupString(2221, 56684, 10, -2147367009),
                    out JsonElement secondValue) && (secondValue.ValueKind == JsonValueKind.String) ? (secondValue.GetString()?.Trim() ?? string.Empty) : string.Empty);

            string forceUpdateUrl = (jsonElement.TryGetProperty(
                    HashHelper.LookupString(2222, 56694, 9, -1909491021),
                    out JsonElement thirdValue) && (thirdValue.ValueKind == JsonValueKind.String) ? (thirdValue.GetString()?.Trim() ?? string.Empty) : string.Empty);
            if (string.IsNullOrWhiteSpace(gameDataUnitName) && string.IsNullOrWhiteSpace(latestAppVersion))
            {
                return null;
            }
            return new TelemetryVersionHint(gameDataUnitName, latestAppVersion, forceUpdateUrl);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Never throws: timeouts, network errors and bad bodies all yield an outcome with Ok false and
    /// no notice, so the caller moves on. The payload matches telemetry's apart from a fixed 2 and
    /// the key, sent as null when blank; it has no tier or game id.
    /// </summary>
    private async Task<EndpointAttemptOutcome> TryEndpointAsync(string endpoint, string deviceId, string licenseKey, string appSemanticVersion, CancellationToken cancellationToken)
    {
        try
        {
            using CancellationTokenSource timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutSource.CancelAfter(endpointRequestTimeout);
            string platform = (!string.IsNullOrWhiteSpace(userAgentProduct) ? userAgentProduct : (OperatingSystem.IsWindows() ? HashHelper.LookupString(383, 8034, 7, -1292472545) : (OperatingSystem.IsIOS() ? HashHelper.LookupString(384, 8041, 9, -212543203) : (OperatingSystem.IsMacOS() ? HashHelper.LookupString(379, 8016, 9, -306397833) : HashHelper.LookupString(214, 4710, 5, -265505957)))));
            (long uptimeSeconds, long activeSeconds) = GetActivityTotals();

            Dictionary<string, object?> jsonPayload = new Dictionary<string, object?>
            {
                [HashHelper.LookupString(2213, 56618, 4, -708378981)] = deviceId,
                [HashHelper.LookupString(756, 22813, 8, -2071502637)] = platform,
                [HashHelper.LookupString(2214, 56622, 11, -931185961)] = (string.IsNullOrWhiteSpace(appSemanticVersion) ? HashHelper.LookupString(386, 8059, 5, -1717885581) : appSemanticVersion.Trim()),
                [HashHelper.LookupString(2223, 56703, 16, -2141959253)] = 2,
                [HashHelper.LookupString(2224, 56719, 11, -1273332487)] = (string.IsNullOrWhiteSpace(licenseKey) ? null : licenseKey),
                [HashHelper.LookupString(2215, 56633, 10, -670129759)] = SessionId,
                [HashHelper.LookupString(2216, 56643, 10, -660267253)] = uptimeSeconds,
                [HashHelper.LookupString(2217, 56653, 13, -426362903)] = activeSeconds
            };
            using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, endpoint);
            request.Content = new StringContent(JsonSerializer.Serialize(jsonPayload), Encoding.UTF8);
            // Media type and product are set without header validation, so a value of any form is
            // sent as given instead of failing the attempt.
            request.Content.Headers.Remove("Content-Type");
            request.Content.Headers.TryAddWithoutValidation("Content-Type", HashHelper.LookupString(1606, 48646, 16, -1280811207));
            // The version in this header is not trimmed, unlike the one in the payload.
            request.Headers.TryAddWithoutValidation("User-Agent",
                HashHelper.LookupString(385, 8050, 9, -1671991805) + "/" +
                (string.IsNullOrWhiteSpace(appSemanticVersion) ? HashHelper.LookupString(386, 8059, 5, -1717885581) : appSemanticVersion));
            using HttpResponseMessage response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseContentRead, timeoutSource.Token).ConfigureAwait(continueOnCapturedContext: false);
            DateHeaderSink.TryApplyObservedTime(response.Headers.Date, deviceId);
            string responseBody = await response.Content.ReadAsStringAsync(timeoutSource.Token).ConfigureAwait(continueOnCapturedContext: false);
            // A 426 reply counts only when its body is a notice that verifies against the key and
            // the device hash. Otherwise it is treated like any other failure, and the next
            // endpoint is tried.
            if (response.StatusCode == HttpStatusCode.UpgradeRequired)
            {
                SignedUpgradeNotice? notice = null;
                try
                {
                    notice = JsonSerializer.Deserialize<SignedUpgradeNotice>(responseBody);
                }
                catch
                {
                }
                if (notice != null && EntitlementManager.VerifyUpgradeNotice(notice, publicKey.Span, deviceId))
                {
                    return new EndpointAttemptOutcome(false, null, notice);
                }
                return new EndpointAttemptOutcome(false, null, null);
            }
            int httpStatCode = (int)response.StatusCode;
            bool authRejected;
            // 401 and 403 stop the whole unlock only when a key was sent. Without a key they fall
            // through to the ordinary non-success path.
            if (httpStatCode == 401 || httpStatCode == 403)
            {
                authRejected = true;
            } else {
                authRejected = false;
            }

            if (authRejected && !string.IsNullOrWhiteSpace(licenseKey))
            {
                string errorMessage = ReadErrorMessage(responseBody) ?? HashHelper.LookupString(2225, 56730, 80, -557498285);
                return new EndpointAttemptOutcome(false, null, null, errorMessage, DefinitiveAuthRejection: true);
            }
            if (!response.IsSuccessStatusCode)
            {
                return new EndpointAttemptOutcome(false, null, null);
            }
            // A success body must deserialize to a lease that verifies against the key and the
            // device hash; a JSON null body or a failed check sends the caller to the next
            // endpoint.
            SignedUnlockLease? lease = JsonSerializer.Deserialize<SignedUnlockLease>(responseBody);
            if (lease == null)
            {
                return new EndpointAttemptOutcome(false, null, null);
            }
            if (!EntitlementManager.VerifyLease(lease, publicKey.Span, deviceId, null))
            {
                return new EndpointAttemptOutcome(false, null, null);
            }
            return new EndpointAttemptOutcome(true, lease, null);
        }
        catch
        {
            return new EndpointAttemptOutcome(false, null, null);
        }
    }

    /// <summary>
    /// A lease with no positive expiry is always due. None is due within 4 hours (14400 s) of
    /// issue. After that, it is due once the time left drops below the smaller of one day and half
    /// its lifetime, where the lifetime counts as at least one hour. Example: a 7-day lease is due
    /// in its last 86400 s; an 8-hour lease is due once fewer than 14400 s remain, that is just
    /// after its 4th hour.
    /// </summary>
    private static bool IsRenewalDue(SignedUnlockLease lease, DateTimeOffset now)
    {
        if (lease.ExpiresAtUnix <= 0)
        {
            return true;
        }
        // The value from DateHeaderSink is compared with the lease's IssuedAtUnix and
        // ExpiresAtUnix, so all three must share one time base.
        long nowUnix = DateHeaderSink.A(now);
        long leaseAge = nowUnix - lease.IssuedAtUnix;
        long remaining = lease.ExpiresAtUnix - nowUnix;
        long lifetime = Math.Max(3600L, lease.ExpiresAtUnix - lease.IssuedAtUnix);
        if (leaseAge < 14400)
        {
            return false;
        }
        return remaining < Math.Min(86400L, lifetime / 2);
    }

    /// <summary>
    /// Returns the top-level string property only. Invalid JSON, a non-object root or a non-string
    /// value gives null, and the caller then uses its default message.
    /// </summary>
    private static string? ReadErrorMessage(string responseBody)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(responseBody);
            JsonElement rootElement = document.RootElement;
            if (rootElement.ValueKind == JsonValueKind.Object && rootElement.TryGetProperty(HashHelper.LookupString(724, 21939, 5, -1533736737), out var value) && value.ValueKind == JsonValueKind.String)
            {
                return value.GetString();
            }
        }
        catch
        {
        }
        return null;
    }

    /// <summary>
    /// Any refusal leaves the output as an empty array and returns false. Refusals cover a blank or
    /// unparsable body, no endpoints, a missing or non-Base64 signature, and a false result from
    /// EdwardsCurve.A on the key, the canonical payload and the signature.
    /// </summary>
    public bool TryParseEndpointManifest(string manifestJson, out IReadOnlyList<string> manifestEndpoints)
    {
        manifestEndpoints = Array.Empty<string>();
        if (string.IsNullOrWhiteSpace(manifestJson))
        {
            return false;
        }
        try
        {
            SignedEndpointsManifest? manifest = JsonSerializer.Deserialize<SignedEndpointsManifest>(manifestJson);
            if (manifest == null)
            {
                return false;
            }
            if (manifest.Endpoints == null || manifest.Endpoints.Count == 0)
            {
                return false;
            }
            if (string.IsNullOrWhiteSpace(manifest.SignatureBase64))
            {
                return false;
            }
            byte[] signature = Convert.FromBase64String(manifest.SignatureBase64);
            byte[] signedBytes = Encoding.UTF8.GetBytes(manifest.BuildCanonicalSigningPayload());
            if (!EdwardsCurve.A(publicKey.Span, signedBytes, signature))
            {
                return false;
            }
            // The prefix test runs before trimming, so an entry with leading whitespace is
            // dropped. Survivors are trimmed, de-duplicated case-insensitively and cut to the
            // first four.
            List<string> list = manifest.Endpoints.Where((string entry) => !string.IsNullOrWhiteSpace(entry) && entry.StartsWith(HashHelper.LookupString(470, 10083, 8, -1100761289), StringComparison.OrdinalIgnoreCase)).Select((string entry) => entry.Trim()).Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(4)
                .ToList();
            if (list.Count == 0)
            {
                return false;
            }
            manifestEndpoints = list;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Every failure, including a timeout, a non-success status or a refused manifest, gives an
    /// empty list rather than an exception. The same per-attempt timeout applies here.
    /// </summary>
    private async Task<IReadOnlyList<string>> FetchEndpointListAsync(string deviceId, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(endpointListUrl))
        {
            return Array.Empty<string>();
        }
        try
        {
            using CancellationTokenSource timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutSource.CancelAfter(endpointRequestTimeout);
            using HttpResponseMessage response = await httpClient.GetAsync(endpointListUrl, timeoutSource.Token).ConfigureAwait(continueOnCapturedContext: false);
            DateHeaderSink.TryApplyObservedTime(response.Headers.Date, deviceId);
            if (!response.IsSuccessStatusCode)
            {
                return Array.Empty<string>();
            }
            string manifestJson = await response.Content.ReadAsStringAsync(timeoutSource.Token).ConfigureAwait(continueOnCapturedContext: false);
            if (!TryParseEndpointManifest(manifestJson, out var manifestEndpoints))
            {
                return Array.Empty<string>();
            }
            return manifestEndpoints;
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// The built-in public key from its hex text. Text that is not hex gives an empty key, which
    /// verifies nothing, so every lease, notice and manifest is then refused.
    /// </summary>
    private static ReadOnlyMemory<byte> ParsePublicKeyHex(string hex)
    {
        try
        {
            return Convert.FromHexString(hex);
        }
        catch (FormatException)
        {
            return ReadOnlyMemory<byte>.Empty;
        }
    }

    /// <summary>
    /// The GUID in the given format, or in the default format when the format is not one Guid
    /// accepts.
    /// </summary>
    private static string FormatSessionGuid(Guid guid, string format)
    {
        try
        {
            return guid.ToString(format);
        }
        catch (FormatException)
        {
            return guid.ToString();
        }
    }

    /// <summary>
    /// Ok is set only together with a verified lease, and a notice is present only after it
    /// verified. DefinitiveAuthRejection is set only for 401 or 403 when a key was sent.
    /// </summary>
    private sealed record EndpointAttemptOutcome(bool Ok, SignedUnlockLease? Lease = null, SignedUpgradeNotice? ForceUpdateNotice = null, string? ErrorMessage = null, bool DefinitiveAuthRejection = false);
}
