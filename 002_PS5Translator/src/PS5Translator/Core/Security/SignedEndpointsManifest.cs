/*
 * Holds an endpoint list with version, update time and base64 signature, read from short JSON
 * keys.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace PS5Translator.Core.Security;

public sealed class SignedEndpointsManifest
{
    [JsonPropertyName("v")]
    public int Version { get; set; } = 1;

    [JsonPropertyName("updated_utc")]
    public string UpdatedUtc { get; set; } = string.Empty;

    [JsonPropertyName("endpoints")]
    public List<string> Endpoints { get; set; } = new();

    [JsonPropertyName("sig_b64")]
    public string SignatureBase64 { get; set; } = string.Empty;

    /// <summary>
    /// Builds newline-separated v, updated_utc and comma-joined endpoints, leaving out the
    /// signature; endpoint order changes the payload.
    /// </summary>
    public string BuildCanonicalSigningPayload()
        => $"v={Version}\nupdated_utc={UpdatedUtc}\nendpoints={string.Join(',', Endpoints)}";
}
