// STAND-IN for the PSN sign-in and presence client (an outside service that is not rebuilt).
// It keeps the signed-in account in memory and, only when Endpoint is set, asks that address for
// the account and presence as plain JSON, so tests can point it at a 127.0.0.1 listener.
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using PronounGuides;

namespace DictionaryCatalog;

public sealed class PsnAuthClient : IDisposable
{
    private readonly ITranslationClient secretStore;
    private readonly HttpClient authHttpClient;
    private readonly HttpClient apiHttpClient;
    private readonly bool ownsClients;
    private readonly Func<DateTimeOffset> clock;
    private PsnAccountInfo? account;

    public PsnAuthClient(ITranslationClient secretStore, HttpClient? authHttpClient, HttpClient? apiHttpClient, Func<DateTimeOffset>? clock)
    {
        this.secretStore = secretStore;
        ownsClients = authHttpClient == null || apiHttpClient == null;
        this.authHttpClient = authHttpClient ?? new HttpClient();
        this.apiHttpClient = apiHttpClient ?? this.authHttpClient;
        this.clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>Base address of the sign-in service; null means sign-in is unavailable.</summary>
    public Uri? Endpoint { get; set; }

    public Task<PsnAccountInfo?> GetAccountAsync(CancellationToken cancellationToken) => Task.FromResult(account);

    /// <summary>POSTs the auth input to {Endpoint}signin and reads {"onlineId","accountId","accountIdBase64"}.</summary>
    public async Task<(PsnAccountInfo Account, PresenceStatus? Status)> SignInAsync(string authInput, Func<PsnAccountInfo, string?>? offlineTitleKeyResolver, CancellationToken cancellationToken)
    {
        Uri endpoint = Endpoint ?? throw new InvalidOperationException("PSN sign-in is not available: no sign-in address is set.");
        using var response = await authHttpClient.PostAsJsonAsync(new Uri(endpoint, "signin"), new { authInput }, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var dto = await response.Content.ReadFromJsonAsync<AccountDto>(cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("Empty sign-in reply.");
        DateTimeOffset now = clock();
        account = new PsnAccountInfo(dto.OnlineId ?? string.Empty, dto.AccountId ?? string.Empty, dto.AccountIdBase64 ?? string.Empty, now, now.AddDays(60));
        offlineTitleKeyResolver?.Invoke(account);
        return (account, await GetSessionAsync(cancellationToken).ConfigureAwait(false));
    }

    /// <summary>GETs {Endpoint}presence; null when no one is signed in or no address is set.</summary>
    public async Task<PresenceStatus?> GetSessionAsync(CancellationToken cancellationToken)
    {
        if (account == null || Endpoint == null)
        {
            return null;
        }

        var dto = await apiHttpClient.GetFromJsonAsync<PresenceDto>(new Uri(Endpoint, "presence"), cancellationToken).ConfigureAwait(false);
        return dto == null
            ? null
            : new PresenceStatus(dto.Availability, dto.OnlineStatus, dto.Platform, dto.NpTitleId, dto.TitleName, dto.Format, dto.ImmersionType, dto.GameStatus, clock());
    }

    public Task ClearVaultAsync(CancellationToken cancellationToken)
    {
        account = null;
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        if (ownsClients)
        {
            authHttpClient.Dispose();
        }
    }

    private sealed record AccountDto(
        [property: JsonPropertyName("onlineId")] string? OnlineId,
        [property: JsonPropertyName("accountId")] string? AccountId,
        [property: JsonPropertyName("accountIdBase64")] string? AccountIdBase64);

    private sealed record PresenceDto(
        [property: JsonPropertyName("availability")] string Availability,
        [property: JsonPropertyName("onlineStatus")] string OnlineStatus,
        [property: JsonPropertyName("platform")] string Platform,
        [property: JsonPropertyName("npTitleId")] string NpTitleId,
        [property: JsonPropertyName("titleName")] string TitleName,
        [property: JsonPropertyName("format")] string Format,
        [property: JsonPropertyName("immersionType")] string ImmersionType,
        [property: JsonPropertyName("gameStatus")] string GameStatus);
}
