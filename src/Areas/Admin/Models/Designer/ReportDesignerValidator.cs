/*
 * Checks the designer form: name, data source and definition string are required, and name and
 * description are capped at 400 and 1000 characters.
 */
using FluentValidation;
using Nop.Services.Localization;
using Nop.Web.Framework.Validators;

namespace Nop.Plugin.Misc.ReportBuilder.Areas.Admin.Models.Designer;

public class ReportDesignerValidator : BaseNopValidator<ReportDesignerModel>
{
    public ReportDesignerValidator(ILocalizationService localizationService)
    {
        RuleFor(model => model.Name)
            .NotEmpty()
            .WithMessageAwait(localizationService.GetResourceAsync("Plugins.Misc.ReportBuilder.Designer.Fields.Name.Required"));

        // A null name fails only the rule above, because length limits pass null.
        RuleFor(model => model.Name)
            .MaximumLength(400);

        RuleFor(model => model.Description)
            .MaximumLength(1000);

        RuleFor(model => model.DataSourceKey)
            .NotEmpty()
            .WithMessageAwait(localizationService.GetResourceAsync("Plugins.Misc.ReportBuilder.Designer.Fields.DataSource.Required"));

        // Only non-emptiness is tested; the JSON is not parsed, so the column count named in the
        // message isn't checked here.
        RuleFor(model => model.DefinitionJson)
            .NotEmpty()
            .WithMessageAwait(localizationService.GetResourceAsync("Plugins.Misc.ReportBuilder.Designer.Validation.AtLeastOneColumn"));
    }
}
