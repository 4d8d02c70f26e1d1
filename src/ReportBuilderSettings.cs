using Nop.Core.Configuration;

namespace Nop.Plugin.Misc.ReportBuilder;

/// <summary>
/// Plugin-wide settings edited on the Report Builder configuration page. Keys are persisted via
/// nop's setting service.
/// </summary>
public class ReportBuilderSettings : ISettings
{
    /// <summary>
    /// Gets or sets the maximum number of rows returned for an interactive preview.
    /// </summary>
    public int PreviewRowCap { get; set; }

    /// <summary>
    /// Gets or sets the maximum number of rows produced by a single export.
    /// </summary>
    public int ExportRowCap { get; set; }

    /// <summary>
    /// Gets or sets the CommandTimeout (in seconds) applied to every built query command.
    /// </summary>
    public int QueryTimeoutSeconds { get; set; }

    /// <summary>
    /// Gets or sets whether columns flagged as sensitive may be selected, previewed, or exported.
    /// </summary>
    public bool AllowSensitiveColumns { get; set; }

    /// <summary>
    /// Gets or sets whether CSV exports are written with a UTF-8 byte-order mark.
    /// </summary>
    public bool CsvUseBom { get; set; }

    /// <summary>
    /// Gets or sets whether uninstalling the plugin drops the plugin's runtime data tables.
    /// </summary>
    public bool DeleteDataOnUninstall { get; set; }

    /// <summary>
    /// Gets or sets whether the built-in report templates have already been seeded. Templates
    /// are seeded exactly once per install so an admin who deletes a template is never
    /// surprised by its reappearance after an update.
    /// </summary>
    public bool TemplatesSeeded { get; set; }

    /// <summary>
    /// Gets or sets the license key.
    /// </summary>
    public string LicenseKey { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the URL where a license can be purchased.
    /// </summary>
    public string PurchaseUrl { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the raw response last received from the online license validation.
    /// </summary>
    public string OnlineValidationResponse { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets when <see cref="OnlineValidationResponse"/> was received (UTC, empty if never).
    /// </summary>
    public string OnlineValidationReceivedAtUtc { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets when the license was first seen revoked (UTC, empty when not revoked).
    /// </summary>
    public string OnlineValidationRevokedFirstSeenAtUtc { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets when the license was first reported as not found (UTC, empty when not applicable).
    /// </summary>
    public string OnlineValidationNotFoundFirstSeenAtUtc { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets when the online validation was last attempted (UTC, empty if never).
    /// </summary>
    public string OnlineValidationLastAttemptAtUtc { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets a short description of the most recent failed validation attempt.
    /// </summary>
    public string OnlineValidationLastError { get; set; } = string.Empty;
}
