/*
 * Shapes a report preview exchange. The request sends a report definition as JSON, a store and a
 * page index. The grid returns column headers, rows of text cells, paging figures and any errors.
 */
using System.Collections.Generic;
using Nop.Web.Framework.Models;

namespace Nop.Plugin.Misc.ReportBuilder.Areas.Admin.Models.Designer;

public partial record ReportPreviewGridModel : BaseNopModel
{
    public bool Success { get; set; }

    public IList<string> Columns { get; set; } = new List<string>();

    public IList<string[]> Rows { get; set; } = new List<string[]>();

    public int TotalCount { get; set; }

    public int PageIndex { get; set; }

    public int PageSize { get; set; }

    public IList<string> Errors { get; set; } = new List<string>();
}

public partial record ReportPreviewRequestModel : BaseNopModel
{
    public string DefinitionJson { get; set; }

    public int StoreId { get; set; }

    public int PageIndex { get; set; }
}
