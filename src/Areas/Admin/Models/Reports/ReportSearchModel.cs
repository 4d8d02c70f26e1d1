/*
 * Holds the report list filter: a selected data source key and the list of data source options to
 * choose from.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace Nop.Plugin.Misc.ReportBuilder.Areas.Admin.Models.Reports;

/// <summary>
/// Represents a report search model.
/// </summary>
public record ReportSearchModel : BaseSearchModel
{
    #region Properties

    [NopResourceDisplayName("Plugins.Misc.ReportBuilder.List.SearchDataSource")]
    public string SearchDataSourceKey { get; set; }

    /// <summary>
    /// Starts empty so the view can render it before options are added.
    /// </summary>
    public IList<SelectListItem> AvailableDataSources { get; set; } = new List<SelectListItem>();

    #endregion
}
