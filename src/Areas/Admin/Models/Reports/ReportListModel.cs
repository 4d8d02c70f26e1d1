/*
 * Declares the paged list model that carries ReportModel items for the admin report list.
 */
using Nop.Web.Framework.Models;

namespace Nop.Plugin.Misc.ReportBuilder.Areas.Admin.Models.Reports;

public record ReportListModel : BasePagedListModel<ReportModel>
{
}
