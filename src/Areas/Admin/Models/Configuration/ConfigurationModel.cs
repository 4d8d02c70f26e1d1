/*
 * Carries the report builder's settings between the admin configuration page and its controller.
 * Each per-store value travels with its own _OverrideForStore flag, which is read with
 * ActiveStoreScopeConfiguration to decide which values are saved for the chosen store scope.
 */
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;
using Nop.Plugin.Misc.ReportBuilder;

namespace Nop.Plugin.Misc.ReportBuilder.Areas.Admin.Models.Configuration;

public partial record ConfigurationModel : BaseNopModel
{
    /// <summary>
    /// Store scope the form edits. The override flags below are read against it.
    /// </summary>
    public int ActiveStoreScopeConfiguration { get; set; }

    [NopResourceDisplayName("Plugins.Misc.ReportBuilder.Settings.PreviewRowCap")]
    public int PreviewRowCap { get; set; }
    public bool PreviewRowCap_OverrideForStore { get; set; }

    [NopResourceDisplayName("Plugins.Misc.ReportBuilder.Settings.ExportRowCap")]
    public int ExportRowCap { get; set; }
    public bool ExportRowCap_OverrideForStore { get; set; }

    [NopResourceDisplayName("Plugins.Misc.ReportBuilder.Settings.QueryTimeoutSeconds")]
    public int QueryTimeoutSeconds { get; set; }
    public bool QueryTimeoutSeconds_OverrideForStore { get; set; }

    [NopResourceDisplayName("Plugins.Misc.ReportBuilder.Settings.AllowSensitiveColumns")]
    public bool AllowSensitiveColumns { get; set; }
    public bool AllowSensitiveColumns_OverrideForStore { get; set; }

    [NopResourceDisplayName("Plugins.Misc.ReportBuilder.Settings.CsvUseBom")]
    public bool CsvUseBom { get; set; }
    public bool CsvUseBom_OverrideForStore { get; set; }

    /// <summary>
    /// This setting has no _OverrideForStore partner, so it is edited as one value for every store
    /// scope.
    /// </summary>
    [NopResourceDisplayName("Plugins.Misc.ReportBuilder.Settings.DeleteDataOnUninstall")]
    public bool DeleteDataOnUninstall { get; set; }

    /// <summary>
    /// Created up front so views can read the license status without a null check.
    /// </summary>
    public LicenseStatusModel License { get; set; } = new LicenseStatusModel();
}
