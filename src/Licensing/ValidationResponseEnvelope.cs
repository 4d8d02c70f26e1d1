using System.Text.Json.Serialization;

namespace Nop.Plugin.Misc.ReportBuilder.Licensing;

/// <summary>
/// Server → client online validation response envelope with a verifiable token inside.
/// </summary>
internal sealed class ValidationResponseEnvelope
{
    /// <summary>
    /// Holds the raw LSVR1 token string passed to ValidationResponseVerifier.
    /// </summary>
    [JsonPropertyName("response")]
    public string Response { get; set; }
}

/// <summary>
/// Signed inner payload of an LSVR1 token.
/// </summary>
internal sealed class ValidationResponsePayload
{
    [JsonPropertyName("schema")]
    public string Schema { get; set; }

    [JsonPropertyName("product")]
    public string Product { get; set; }

    [JsonPropertyName("domain")]
    public string Domain { get; set; }

    [JsonPropertyName("valid")]
    public bool Valid { get; set; }

    [JsonPropertyName("status")]
    public string Status { get; set; }

    [JsonPropertyName("expiresAt")]
    public string ExpiresAt { get; set; }

    /// <summary>
    /// Signed field; decides whether Revoked or persistent NotFound may void validity.
    /// </summary>
    [JsonPropertyName("enforce")]
    public bool Enforce { get; set; }

    [JsonPropertyName("nonce")]
    public string Nonce { get; set; }

    [JsonPropertyName("clientTimestamp")]
    public string ClientTimestamp { get; set; }

    /// <summary>
    /// Compared with the local clock to detect future-dated cached responses.
    /// </summary>
    [JsonPropertyName("serverTime")]
    public string ServerTime { get; set; }
}
