/*
 * Checks a license key offline. The key must have exactly three dot-separated parts, with the
 * first equal to LicensePrefix. The decoded payload must carry a valid ECDSA P-256/SHA-256
 * signature under EmbeddedPublicKeyBase64, and its JSON must name this plugin's product. Any
 * failed check or exception gives null.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Nop.Plugin.Misc.ReportBuilder.Licensing
{
    /// <summary>
    /// Missing JSON members leave the string, array and date properties null and MaxDomains at 0.
    /// </summary>
    internal sealed class LicensePayload
    {
        [JsonPropertyName("product")]
        public string Product { get; set; }

        [JsonPropertyName("edition")]
        public string Edition { get; set; }

        [JsonPropertyName("tier")]
        public string Tier { get; set; }

        [JsonPropertyName("domains")]
        public string[] Domains { get; set; }

        [JsonPropertyName("maxDomains")]
        public int MaxDomains { get; set; }

        [JsonPropertyName("type")]
        public string Type { get; set; }

        [JsonPropertyName("issuedAt")]
        public DateTime? IssuedAt { get; set; }

        [JsonPropertyName("expiresAt")]
        public DateTime? ExpiresAt { get; set; }

        [JsonPropertyName("licensedTo")]
        public string LicensedTo { get; set; }
    }

    internal static class LicenseVerifier
    {
        public static LicensePayload Verify(string licenseKey)
        {
            if (string.IsNullOrWhiteSpace(licenseKey))
                return null;

            try
            {
                var parts = licenseKey.Trim().Split('.');
                // A key such as "LSIG1.payload.signature" passes this check. A fourth part or a
                // prefix that differs in case is rejected.
                if (parts.Length != 3 || !string.Equals(parts[0], ReportBuilderLicenseDefaults.LicensePrefix, StringComparison.Ordinal))
                    return null;

                var payloadBytes = LicenseBase64Url.Decode(parts[1]);
                var signatureBytes = LicenseBase64Url.Decode(parts[2]);

                // The key is imported on every call, and an import failure lands in the catch as
                // null. The signature is checked over the raw decoded payload bytes before any
                // JSON parsing.
                using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
                ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(ReportBuilderLicenseDefaults.EmbeddedPublicKeyBase64), out _);
                if (!ecdsa.VerifyData(payloadBytes, signatureBytes, HashAlgorithmName.SHA256))
                    return null;

                var payload = JsonSerializer.Deserialize<LicensePayload>(payloadBytes);
                if (payload == null)
                    return null;

                // Only the product is checked here. Expiry, domains and MaxDomains are returned
                // unchecked for the caller to apply.
                if (!string.Equals(payload.Product, ReportBuilderLicenseDefaults.ProductSystemName, StringComparison.Ordinal))
                    return null;

                return payload;
            }
            catch
            {
                return null;
            }
        }
    }
}
