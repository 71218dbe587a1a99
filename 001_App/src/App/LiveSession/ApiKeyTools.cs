using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Shapes;
using App;
using App.Composition;
using PS5Translator.Core.Translation;

namespace App.LiveSession;

/// <summary>
/// The routing and proxy choices of the API key page, compared to tell whether the page has
/// unsaved changes.
/// </summary>
public sealed record ApiKeysSnapshot(int StrategyIndex, string Model, string Region, string Route, string TertiaryOption, string ProxyUrl, string ProxyPort)
{
    public bool IsSameAs(ApiKeysSnapshot other) => Equals(other);
}

/// <summary>Published on the bus after a provider's key list was stored.</summary>
public sealed record ApiKeyCountChanged(string ProviderId, int Count);

/// <summary>
/// Helpers of the API key page: splitting pasted key lists, the storage name and display name of
/// each provider's list, validating a key, and routing the stored keys into the key pool that the
/// live session leases from.
/// </summary>
public sealed class ApiKeyTools
{
    private static readonly char[] KeySeparators = { '\n', '\r', ',', ';', ' ', '\t' };

    private readonly JsonFileStore _store;
    private readonly HttpClient _http;

    public ApiKeyTools(JsonFileStore store, HttpClient http)
    {
        _store = store;
        _http = http;
    }

    /// <summary>
    /// Per provider id, the address a key is checked against (a GET with the key as bearer token;
    /// a 2xx answer means valid). No address is set by default: the outside provider is not
    /// called and a key is only checked for its form.
    /// </summary>
    public Dictionary<string, string> ValidationUrls { get; } = new(StringComparer.OrdinalIgnoreCase);

    private static string PrimaryProviderId => EmbeddedResourceStore.Lookup(225, 7487, 4, -475697351);
    private static string GeminiProviderId => EmbeddedResourceStore.Lookup(226, 7491, 6, -1738251919);
    private static string TertiaryProviderId => EmbeddedResourceStore.Lookup(2780, 88458, 8, -1513656837);

    public static string[] SplitKeys(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return Array.Empty<string>();
        }
        return text.Split(KeySeparators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    /// <summary>The secret-store name of a provider's key list (the names the page loads from).</summary>
    public static string GetStorageKey(string providerId)
    {
        if (providerId == PrimaryProviderId)
            return EmbeddedResourceStore.Lookup(2802, 88821, 12, -1616626309);
        if (providerId == TertiaryProviderId)
            return EmbeddedResourceStore.Lookup(2803, 88833, 16, -685064449);
        return EmbeddedResourceStore.Lookup(2801, 88807, 14, -444470737);
    }

    public static string GetProviderDisplayName(string providerId)
    {
        if (string.IsNullOrWhiteSpace(providerId))
            return string.Empty;
        return char.ToUpperInvariant(providerId[0]) + providerId.Substring(1);
    }

    /// <summary>A stored route is one of the page's three route ids (the provider ids).</summary>
    public static bool IsValidRoute(string? route)
    {
        if (string.IsNullOrWhiteSpace(route))
            return false;
        var value = route.Trim();
        return value.Equals(PrimaryProviderId, StringComparison.OrdinalIgnoreCase)
            || value.Equals(GeminiProviderId, StringComparison.OrdinalIgnoreCase)
            || value.Equals(TertiaryProviderId, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Loads the three stored key lists into the key pool. Strategy 0 keeps every provider's
    /// keys; any other strategy routes only the primary and Gemini lists.
    /// </summary>
    public async Task StartRoutingAsync(HttpClient http, RetryAwareKeyRotator? keyPool, int strategyIndex)
    {
        if (keyPool == null)
            return;
        foreach (var providerId in new[] { PrimaryProviderId, GeminiProviderId, TertiaryProviderId })
        {
            var stored = await _store.GetAsync(GetStorageKey(providerId), CancellationToken.None).ConfigureAwait(false);
            var keys = strategyIndex != 0 && providerId == TertiaryProviderId
                ? Array.Empty<string>()
                : SplitKeys(stored).Distinct(StringComparer.Ordinal).ToArray();
            keyPool.SetKeys(providerId, keys);
        }
    }

    public async Task<ApiKeyValidationResult> ValidateKeyAsync(string providerId, string key, CancellationToken cancellationToken = default)
    {
        var masked = SecretRedactor.MaskApiKey(key);
        if (string.IsNullOrWhiteSpace(key) || key.Length < 16 || key.Any(char.IsWhiteSpace))
        {
            return new ApiKeyValidationResult(false, masked, "Key format is not valid.");
        }
        if (!ValidationUrls.TryGetValue(providerId ?? string.Empty, out var url) || string.IsNullOrWhiteSpace(url))
        {
            return new ApiKeyValidationResult(true, masked, "Key stored (format checked).");
        }
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
            using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            return response.IsSuccessStatusCode
                ? new ApiKeyValidationResult(true, masked, "Key accepted.")
                : new ApiKeyValidationResult(false, masked, $"Key refused ({(int)response.StatusCode}).");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return new ApiKeyValidationResult(false, masked, ex.Message);
        }
    }
}

/// <summary>The controls of the API key and provider settings page.</summary>
public sealed class ProviderSettingsControls
{
    public TextBox KeyInputBox { get; set; }
    public TextBox SecondaryKeyInputBox { get; set; }
    public TextBox TertiaryKeyInputBox { get; set; }
    public Button AddKeyButton { get; set; }
    public Button SecondaryAddKeyButton { get; set; }
    public Button TertiaryAddKeyButton { get; set; }
    public ItemsControl KeyListItems { get; set; }
    public ItemsControl SecondaryKeyListItems { get; set; }
    public ItemsControl TertiaryKeyListItems { get; set; }
    public Border KeyListBorder { get; set; }
    public Border SecondaryKeyListBorder { get; set; }
    public Border TertiaryKeyListBorder { get; set; }
    public Ellipse StatusIndicator { get; set; }
    public Ellipse SecondaryStatusIndicator { get; set; }
    public Ellipse TertiaryStatusIndicator { get; set; }
    public TextBlock StatusText { get; set; }
    public TextBlock SecondaryStatusText { get; set; }
    public TextBlock TertiaryStatusText { get; set; }
    public TextBlock KeyHintText { get; set; }
    public TextBlock SecondaryKeyHintText { get; set; }
    public TextBlock TertiaryKeyHintText { get; set; }
    public TextBlock KeyCountText { get; set; }
    public TextBlock TertiaryLabelText { get; set; }
    public TextBlock FooterText { get; set; }
    public TextBlock FooterHintText { get; set; }
    public RadioButton RoutePrimaryRadio { get; set; }
    public RadioButton RouteFallbackRadio { get; set; }
    public RadioButton RouteDisabledRadio { get; set; }
    public ComboBox ProviderRoutingCombo { get; set; }
    public ComboBox ModelComboBox { get; set; }
    public ComboBox RegionComboBox { get; set; }
    public ComboBox RouteComboBox { get; set; }
    public ComboBox TertiaryComboBox { get; set; }
    public ComboBox PronounSidecarProviderCombo { get; set; }
    public TextBox ProxyUrlBox { get; set; }
    public TextBox ProxyPortBox { get; set; }
    public CheckBox PronounCheck { get; set; }
    public CheckBox PronounRewriteCheck { get; set; }
    public CheckBox ProfanitySoftenCheck { get; set; }
    public CheckBox PronounAiLearnCheck { get; set; }
    public Panel OptionsPanel { get; set; }
}
