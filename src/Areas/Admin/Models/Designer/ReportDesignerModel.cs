/*
 * Carries the report designer form: name, description, sharing flag, chosen store and data source,
 * their option lists, and the report definition and catalog as JSON text.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace Nop.Plugin.Misc.ReportBuilder.Areas.Admin.Models.Designer;

/// <summary>
/// Represents the report designer editing model.
/// </summary>
public record ReportDesignerModel : BaseNopEntityModel
{
    #region Properties

    [NopResourceDisplayName("Plugins.Misc.ReportBuilder.Designer.Fields.Name")]
    public string Name { get; set; }

    [NopResourceDisplayName("Plugins.Misc.ReportBuilder.Designer.Fields.Description")]
    public string Description { get; set; }

    [NopResourceDisplayName("Plugins.Misc.ReportBuilder.Designer.Fields.IsShared")]
    public bool IsShared { get; set; }

    [NopResourceDisplayName("Plugins.Misc.ReportBuilder.Designer.Fields.Store")]
    public int StoreId { get; set; }

    /// <summary>
    /// Starts as an empty list, so a view can enumerate it before any stores are added.
    /// </summary>
    public IList<SelectListItem> AvailableStores { get; set; } = new List<SelectListItem>();

    public bool HasMultipleStores { get; set; }

    [NopResourceDisplayName("Plugins.Misc.ReportBuilder.Designer.Fields.DataSource")]
    public string DataSourceKey { get; set; }

    public IList<SelectListItem> AvailableDataSources { get; set; } = new List<SelectListItem>();

    /// <summary>
    /// The definition travels as one raw string; this model does not parse it, and the validator
    /// only requires it to be non-empty.
    /// </summary>
    public string DefinitionJson { get; set; }

    public string CatalogJson { get; set; }

    #endregion
}
