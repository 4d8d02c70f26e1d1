using System;
using System.Collections.Generic;

namespace Nop.Plugin.Misc.ReportBuilder.Licensing;

/// <summary>
/// Result of a license evaluation for the current site/store host.
/// </summary>
public sealed class ReportBuilderLicenseStatus
{
    /// <summary>Gates everything. True for a verified, unexpired(-ish), host-matched license or when failing open.</summary>
    public bool IsValid { get; init; }

    /// <summary>No valid signed license for this host (used by limit/gate predicates to fall back).</summary>
    public bool IsTrial => !IsValid;

    public bool IsExpired { get; init; }

    public bool IsInGracePeriod { get; init; }

    public bool IsDevelopmentHost { get; init; }

    public string Edition { get; init; }

    public string Tier { get; init; }

    public string Type { get; init; }

    public IReadOnlyList<string> LicensedDomains { get; init; } = Array.Empty<string>();

    public int MaxDomains { get; init; }

    /// <summary>Explicit expiry; null means perpetual.</summary>
    public DateTime? ExpiresAtUtc { get; init; }

    /// <summary>True when there is no expiry or the expiry is essentially year 2100.</summary>
    public bool IsPerpetual
    {
        get
        {
            if (!ExpiresAtUtc.HasValue)
            {
                return true;
            }

            // Either test suffices: any expiry in year 2100 or later, or more than 50 years from
            // now, reads as perpetual.
            return ExpiresAtUtc.Value.Year >= 2100 || ExpiresAtUtc.Value > DateTime.UtcNow.AddYears(50);
        }
    }

    public string LicensedTo { get; init; }

    public string CurrentHost { get; init; }

    /// <summary>True when a signed license payload was verified.</summary>
    public bool HasSignedLicense { get; init; }

    /// <summary>True when status was produced by the fail-open path (never identified a signed license).</summary>
    public bool IsFailOpen { get; init; }

    /// <summary>True when <see cref="IsValid"/> was forced off by a server-side revocation.</summary>
    public bool IsRevokedOnline { get; init; }

    /// <summary>
    /// Last online (CRL-style) validation status for this host: the server's status,
    /// Unknown, Invalid, Stale or None.
    /// </summary>
    public string OnlineStatus { get; init; } = "None";

    /// <summary>True when the server's response votes are allowed to gate validity.</summary>
    public bool OnlineEnforced { get; init; }

    /// <summary>True when the online layer has an opinion but enforcement is off.</summary>
    public bool IsOnlineObservation { get; init; }

    /// <summary>When the last successfully verified online response was received (UTC).</summary>
    public DateTime? OnlineReceivedAtUtc { get; init; }

    /// <summary>When validation was last attempted (UTC), successful or not.</summary>
    public DateTime? OnlineLastAttemptAtUtc { get; init; }

    /// <summary>Last client-side reason the online validation did not land.</summary>
    public string OnlineLastError { get; init; }

    /// <summary>
    /// Not valid and not fail-open; no licence fields set.
    /// </summary>
    public static ReportBuilderLicenseStatus Trial(string currentHost)
    {
        return new ReportBuilderLicenseStatus
        {
            IsValid = false,
            CurrentHost = currentHost
        };
    }

    /// <summary>
    /// Valid without a signed licence; HasSignedLicense stays false.
    /// </summary>
    public static ReportBuilderLicenseStatus FailOpen(string currentHost)
    {
        return new ReportBuilderLicenseStatus
        {
            IsValid = true,
            IsFailOpen = true,
            CurrentHost = currentHost
        };
    }
}
