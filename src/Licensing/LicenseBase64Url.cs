/*
 * Converts bytes to and from unpadded base64url text by swapping standard Base64's '+' and '/' for
 * '-' and '_', and restoring the padding before decoding.
 */
namespace Nop.Plugin.Misc.ReportBuilder.Licensing;

/// <summary>Base64url (RFC 4648 §5) helpers.</summary>
internal static class LicenseBase64Url
{
    public static string Encode(byte[] bytes)
        => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static byte[] Decode(string value)
    {
        var base64 = value.Replace('-', '+').Replace('_', '/');
        // Two leftover characters need "==" and three need "=", so "QQ" becomes "QQ==". A
        // remainder of 1 stays unpadded, and FromBase64String then throws FormatException.
        base64 = (base64.Length % 4) switch
        {
            2 => base64 + "==",
            3 => base64 + "=",
            _ => base64
        };

        return Convert.FromBase64String(base64);
    }
}
