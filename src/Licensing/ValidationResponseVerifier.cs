/*
 * Accepts a token of three dot-separated parts: the literal LSVR1, a base64url payload and a
 * base64url signature. It verifies an ECDSA P-256 SHA-256 signature over the raw payload bytes
 * with the embedded public key, then deserializes the payload and checks its schema, product and
 * domain. Nonce and client timestamp are compared only when the caller supplies them. Any failure,
 * including an exception from decoding, key import or JSON parsing, returns null rather than
 * throwing.
 */
using System;
using System.Security.Cryptography;
using System.Text.Json;

namespace Nop.Plugin.Misc.ReportBuilder.Licensing;

/// <summary>
/// Verifies a signed LSVR1 validation response token.
/// </summary>
internal static class ValidationResponseVerifier
{
    public static ValidationResponsePayload Verify(
        string rawResponse,
        string expectedDomain,
        string expectedNonce = null,
        string expectedClientTimestamp = null)
    {
        if (string.IsNullOrWhiteSpace(rawResponse))
        {
            return null;
        }

        try
        {
            // Trimming first means surrounding whitespace in a stored setting does not spoil the
            // prefix; a token with an extra dot splits into more than three parts and is rejected.
            var parts = rawResponse.Trim().Split('.');
            if (parts.Length != 3)
            {
                return null;
            }

            if (!string.Equals(parts[0], "LSVR1", StringComparison.Ordinal))
            {
                return null;
            }

            var payloadBytes = LicenseBase64Url.Decode(parts[1]);
            var signatureBytes = LicenseBase64Url.Decode(parts[2]);

            using var ec = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            ec.ImportSubjectPublicKeyInfo(Convert.FromBase64String(ReportBuilderLicenseDefaults.EmbeddedPublicKeyBase64), out _);

            // The signature is checked before any JSON parsing, and .NET's VerifyData expects the
            // fixed-length r-and-s signature form by default.
            if (!ec.VerifyData(payloadBytes, signatureBytes, HashAlgorithmName.SHA256))
            {
                return null;
            }

            var payload = JsonSerializer.Deserialize<ValidationResponsePayload>(payloadBytes);
            if (payload == null)
            {
                return null;
            }

            if (!string.Equals(payload.Schema, "LSVR1", StringComparison.Ordinal))
            {
                return null;
            }

            if (!string.Equals(payload.Product, "Misc.ReportBuilder", StringComparison.Ordinal))
            {
                return null;
            }

            // Replay protection: the signed response must be for the exact domain the
            // client asked about. The caller may additionally bind nonce/clientTimestamp.
            if (!string.Equals((payload.Domain ?? string.Empty).Trim(), (expectedDomain ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            // A null expected value skips this check, as it does for the client timestamp below.
            if (expectedNonce != null && !string.Equals(payload.Nonce, expectedNonce, StringComparison.Ordinal))
            {
                return null;
            }

            if (expectedClientTimestamp != null && !string.Equals(payload.ClientTimestamp, expectedClientTimestamp, StringComparison.Ordinal))
            {
                return null;
            }

            return payload;
        }
        catch
        {
            return null;
        }
    }
}
