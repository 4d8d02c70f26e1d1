/*
 * Holds a display-ready view of license state: status flags, text values, trial usage counts and
 * the outcome of the last online check.
 */
using Nop.Web.Framework.Models;

namespace Nop.Plugin.Misc.ReportBuilder.Areas.Admin.Models.Configuration;

/// <summary>
/// Admin-facing snapshot of the license state.
/// </summary>
public record LicenseStatusModel : BaseNopModel
{
    #region Properties

    public bool IsLicensed { get; set; }

    public bool IsTrialActive { get; set; }

    public bool IsInGracePeriod { get; set; }

    public string? LicensedDomains { get; set; }

    public string? LicensedTo { get; set; }

    /// <summary>
    /// Expiry and the online timestamps are plain strings, so any date formatting happens before
    /// the model is filled.
    /// </summary>
    public string? ExpiresAt { get; set; }

    public bool IsPerpetual { get; set; }

    public string? CurrentHost { get; set; }

    public string? PurchaseUrl { get; set; }

    /// <summary>
    /// Read together with the quota below to show trial usage, such as 3 of 5 saved reports.
    /// </summary>
    public int TrialSavedReportsUsed { get; set; }

    public int TrialSavedReportsQuota { get; set; }

    public bool ShowOnlineValidation { get; set; }

    public string? OnlineStatus { get; set; }

    public bool IsRevokedOnline { get; set; }

    public bool IsOnlineObservation { get; set; }

    public string? OnlineReceivedAt { get; set; }

    public string? OnlineLastAttempt { get; set; }

    public string? OnlineLastError { get; set; }

    #endregion
}
