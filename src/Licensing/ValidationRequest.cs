/*
 * Carries what a client sends to ask the server to validate one license for one domain, serialized
 * with System.Text.Json under the camelCase names in the attributes.
 */
using System.Text.Json.Serialization;

namespace Nop.Plugin.Misc.ReportBuilder.Licensing;

/// <summary>
/// Client → server online validation request.
/// </summary>
internal sealed class ValidationRequest
{
    [JsonPropertyName("schema")]
    public string Schema { get; set; }

    [JsonPropertyName("product")]
    public string Product { get; set; }

    [JsonPropertyName("domain")]
    public string Domain { get; set; }

    [JsonPropertyName("licenseKey")]
    public string LicenseKey { get; set; }

    /// <summary>
    /// The signed response echoes this value, and ValidationResponseVerifier.Verify rejects a
    /// mismatch when the caller passes the expected nonce.
    /// </summary>
    [JsonPropertyName("nonce")]
    public string Nonce { get; set; }

    [JsonPropertyName("clientTimestamp")]
    public string ClientTimestamp { get; set; }

    [JsonPropertyName("pluginVersion")]
    public string PluginVersion { get; set; }

    [JsonPropertyName("nopVersion")]
    public string NopVersion { get; set; }
}
