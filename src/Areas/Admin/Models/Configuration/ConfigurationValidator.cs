/*
 * Rejects a configuration form whose three numeric limits are not strictly positive, and gives
 * each failing field the same localized message.
 */
using FluentValidation;
using Nop.Services.Localization;
using Nop.Web.Framework.Validators;

namespace Nop.Plugin.Misc.ReportBuilder.Areas.Admin.Models.Configuration;

/// <summary>
/// Save-time checks that the preview cap, export cap and query timeout are greater than zero.
/// </summary>
public class ConfigurationValidator : BaseNopValidator<ConfigurationModel>
{
    public ConfigurationValidator(ILocalizationService localizationService)
    {
        // The comparison is strict, so 0 fails along with any negative value and 1 is the smallest
        // accepted cap.
        _ = RuleFor(model => model.PreviewRowCap).GreaterThan(0)
            .WithMessageAwait(localizationService.GetResourceAsync("Plugins.Misc.ReportBuilder.Configure.Validation.GreaterThanZero"));

        _ = RuleFor(model => model.ExportRowCap).GreaterThan(0)
            .WithMessageAwait(localizationService.GetResourceAsync("Plugins.Misc.ReportBuilder.Configure.Validation.GreaterThanZero"));

        // The timeout uses the same resource key, so all three errors read identically.
        _ = RuleFor(model => model.QueryTimeoutSeconds).GreaterThan(0)
            .WithMessageAwait(localizationService.GetResourceAsync("Plugins.Misc.ReportBuilder.Configure.Validation.GreaterThanZero"));
    }
}
