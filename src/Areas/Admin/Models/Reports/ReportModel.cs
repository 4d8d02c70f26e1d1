/*
 * Describes one row in the report list: names, sharing and template flags, column count, owner and
 * date text, plus per-row flags for delete, export and duplicate.
 */
using Nop.Web.Framework.Models;

namespace Nop.Plugin.Misc.ReportBuilder.Areas.Admin.Models.Reports;

/// <summary>
/// Represents a report list entry.
/// </summary>
public record ReportModel : BaseNopEntityModel
{
    #region Properties

    public string Name { get; set; }

    public string DataSourceName { get; set; }

    public string StoreName { get; set; }

    public bool IsShared { get; set; }

    public bool IsTemplate { get; set; }

    public bool CanDelete { get; set; }

    public bool CanExport { get; set; }

    public bool CanDuplicate { get; set; }

    public int ColumnCount { get; set; }

    public string OwnerName { get; set; }

    /// <summary>
    /// Dates are kept as text, so any formatting is done outside this model.
    /// </summary>
    public string LastRunOn { get; set; }

    public string CreatedOn { get; set; }

    #endregion
}
