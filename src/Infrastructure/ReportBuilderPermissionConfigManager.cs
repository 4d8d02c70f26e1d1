using Nop.Core.Domain.Customers;
using Nop.Services.Security;

namespace Nop.Plugin.Misc.ReportBuilder.Infrastructure;

/// <summary>
/// Registers the plugin's permission keys at the plugin layer rather than extending the core
/// NopPermissionProvider, following the standard nopCommerce plugin pattern.
/// </summary>
public class ReportBuilderPermissionConfigManager : IPermissionConfigManager
{
    public const string CATEGORY = "ReportBuilder";

    public const string MANAGE_REPORTS = "Misc.ReportBuilder.Manage";
    public const string RUN_REPORTS = "Misc.ReportBuilder.Run";
    public const string VIEW_SENSITIVE_DATA = "Misc.ReportBuilder.ViewSensitiveData";
    public const string CONFIGURATION = "Misc.ReportBuilder.Configuration";

    /// <summary>
    /// Each access builds a new list; all four permissions are granted only to the Administrators
    /// role by default.
    /// </summary>
    public IList<PermissionConfig> AllConfigs => new List<PermissionConfig>
    {
        new("Report Builder. Manage reports", MANAGE_REPORTS, CATEGORY,
            new[] { NopCustomerDefaults.AdministratorsRoleName }),
        new("Report Builder. Run reports", RUN_REPORTS, CATEGORY,
            new[] { NopCustomerDefaults.AdministratorsRoleName }),
        new("Report Builder. View sensitive data", VIEW_SENSITIVE_DATA, CATEGORY,
            new[] { NopCustomerDefaults.AdministratorsRoleName }),
        new("Report Builder. Manage the configuration", CONFIGURATION, CATEGORY,
            new[] { NopCustomerDefaults.AdministratorsRoleName })
    };

    /// <summary>
    /// The full set of permission system names this plugin registers.
    /// </summary>
    public static IReadOnlyList<string> AllPermissionSystemNames => new[]
    {
        MANAGE_REPORTS,
        RUN_REPORTS,
        VIEW_SENSITIVE_DATA,
        CONFIGURATION
    };
}
