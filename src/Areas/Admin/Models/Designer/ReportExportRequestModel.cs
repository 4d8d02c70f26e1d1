/*
 * Holds one report export request: report id and name, the definition as JSON text, a store id and
 * an output format string.
 */
using Nop.Web.Framework.Models;

namespace Nop.Plugin.Misc.ReportBuilder.Areas.Admin.Models.Designer;

/// <summary>
/// Represents a report export request.
/// </summary>
public record ReportExportRequestModel : BaseNopModel
{
    public int Id { get; set; }

    public string Name { get; set; }

    public string DefinitionJson { get; set; }

    public int StoreId { get; set; }

    public string Format { get; set; }
}
