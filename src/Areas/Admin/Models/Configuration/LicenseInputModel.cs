/*
 * Carries the one license key typed into the admin form, and the nullable string lets a blank
 * field bind.
 */
using Microsoft.AspNetCore.Mvc;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace Nop.Plugin.Misc.ReportBuilder.Areas.Admin.Models.Configuration;

/// <summary>
/// Input for entering a license key.
/// </summary>
public record LicenseInputModel : BaseNopModel
{
    #region Properties

    [NopResourceDisplayName("Plugins.Misc.ReportBuilder.License.Fields.LicenseKey")]
    public string? LicenseKey { get; set; }

    #endregion
}
