using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using PS5Translator.Core.RemotePlay;

namespace App.LiveSession;

/// <summary>
/// PSN sign-in for Remote Play pairing, and the pairing-vault export file.
/// </summary>
public static partial class PsnOAuthService
{
    private const int VaultSchemaVersion = 1;

    /// <summary>
    /// The sign-in service's address (PSN is an outside service): the
    /// authorization code is POSTed to it as a form (grant_type, code) and the reply is read as
    /// {"onlineId", "accountId"}. Null means sign-in is unavailable.
    /// </summary>
    public static Uri? TokenEndpoint { get; set; }

    /// <summary>
    /// Exchanges the redirect link the browser ends on after the PSN login (or the bare
    /// authorization code) for the account: its numeric id, that id as Remote Play's Base64 and
    /// the online id.
    /// </summary>
    public static async Task<PsnOAuthAccountResult> ExchangeRedirectForAccountAsync(string redirect, HttpClient httpClient, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(httpClient);
        string code = ExtractAuthorizationCode(redirect);
        if (string.IsNullOrWhiteSpace(code))
        {
            throw new InvalidOperationException("The link holds no authorization code.");
        }

        Uri endpoint = TokenEndpoint ?? throw new InvalidOperationException("PSN sign-in is not available: no sign-in address is set.");
        using FormUrlEncodedContent form = new FormUrlEncodedContent(new[]
        {
            new KeyValuePair<string, string>("grant_type", "authorization_code"),
            new KeyValuePair<string, string>("code", code)
        });
        using HttpResponseMessage response = await httpClient.PostAsync(endpoint, form, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        string json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        using JsonDocument document = JsonDocument.Parse(json);
        JsonElement root = document.RootElement;
        string accountText = root.TryGetProperty("accountId", out JsonElement accountElement)
            ? (accountElement.ValueKind == JsonValueKind.Number ? accountElement.GetRawText() : accountElement.GetString() ?? string.Empty)
            : string.Empty;
        if (!ulong.TryParse(accountText.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out ulong accountId) || accountId == 0)
        {
            throw new InvalidOperationException("The sign-in reply holds no account id.");
        }

        string onlineId = root.TryGetProperty("onlineId", out JsonElement onlineElement) && onlineElement.ValueKind == JsonValueKind.String
            ? onlineElement.GetString() ?? string.Empty
            : string.Empty;
        return new PsnOAuthAccountResult(accountId, EncodeAccountId(accountId), onlineId);
    }

    /// <summary>
    /// The "code" query value of a redirect link; text that is not such a link is taken as the
    /// code itself.
    /// </summary>
    private static string ExtractAuthorizationCode(string redirect)
    {
        string text = redirect?.Trim() ?? string.Empty;
        if (!text.Contains('='))
        {
            return text;
        }

        foreach (string part in text.Substring(text.IndexOf('?') + 1).Split('&', '#'))
        {
            if (part.StartsWith("code=", StringComparison.Ordinal))
            {
                return Uri.UnescapeDataString(part.Substring(5));
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// The export file: the vault document (schema, active identity, consoles) as indented JSON.
    /// </summary>
    public static string SerializeVault(IReadOnlyList<Ps5PairingCredentials> consoles, Ps5PairingCredentials? active)
    {
        Ps5PairingVault vault = new Ps5PairingVault(VaultSchemaVersion, active?.IdentityKey, consoles.Where(c => c != null).ToList());
        return JsonSerializer.Serialize(vault, new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// Reads an export file: a vault document, a list of consoles or one console. Only entries
    /// with valid keys are returned; malformed JSON throws JsonException.
    /// </summary>
    public static List<Ps5PairingCredentials> ParseVault(string json)
    {
        using JsonDocument document = JsonDocument.Parse(json);
        JsonElement root = document.RootElement;
        List<Ps5PairingCredentials?> entries;
        if (root.ValueKind == JsonValueKind.Array)
        {
            entries = root.Deserialize<List<Ps5PairingCredentials?>>() ?? new List<Ps5PairingCredentials?>();
        }
        else if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty(nameof(Ps5PairingVault.Consoles), out _))
        {
            entries = root.Deserialize<Ps5PairingVault>()?.Consoles?.Cast<Ps5PairingCredentials?>().ToList() ?? new List<Ps5PairingCredentials?>();
        }
        else if (root.ValueKind == JsonValueKind.Object)
        {
            entries = new List<Ps5PairingCredentials?> { root.Deserialize<Ps5PairingCredentials>() };
        }
        else
        {
            entries = new List<Ps5PairingCredentials?>();
        }

        return entries.Where(c => c != null && c.HasValidKeys).Select(c => c!).ToList();
    }
}
