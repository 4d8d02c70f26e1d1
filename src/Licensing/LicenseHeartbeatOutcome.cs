namespace Nop.Plugin.Misc.ReportBuilder.Licensing;

/// <summary>
/// The result of one heartbeat round, as persisted by
/// <see cref="ILicenseHeartbeatService"/> for the configuration UI ("last checked" line).
/// Holds only display-safe diagnostics — never the license key or install id.
/// </summary>
public sealed record LicenseHeartbeatOutcome
{
    /// <summary>Whether the round actually ran (automatic checking switched on).</summary>
    public bool Ran { get; init; }

    /// <summary>
    /// Whether the round completed with a trusted (signature-verified) response and a persisted
    /// license state. <c>false</c> means transport or verification failure: last-good state kept.
    /// </summary>
    public bool Succeeded { get; init; }

    /// <summary>
    /// The informational status recorded for the round ("OK" | "Degraded" | "Blocked").
    /// <c>null</c> for failures that produced no trusted answer (transport, verification).
    /// </summary>
    public string Status { get; init; }

    /// <summary>
    /// The sanitized diagnostic behind a failure, such as a transport exception type name or a
    /// stable verification-failure token.
    /// </summary>
    public string Error { get; init; }

    /// <summary>A round that did not run because automatic checking is off (nothing was transmitted).</summary>
    public static LicenseHeartbeatOutcome Disabled() => new() { Ran = false };

    /// <summary>A successfully verified round with the recorded informational status.</summary>
    public static LicenseHeartbeatOutcome Ok(string status) =>
        new() { Ran = true, Succeeded = true, Status = status };

    /// <summary>A round that failed before a trusted answer could be accepted.</summary>
    public static LicenseHeartbeatOutcome Failed(string error) =>
        new() { Ran = true, Succeeded = false, Error = error };
}
