/*
 * Copies the license and trial entries of the shared resource table into every installed language,
 * choosing Spanish or English text for each language. Up first narrows the table to keys under the
 * license prefix. For each language it then deletes any row already holding one of those keys and
 * inserts a fresh one. Down does nothing.
 */
using FluentMigrator;
using Nop.Core.Domain.Localization;
using Nop.Data;
using Nop.Data.Migrations;

namespace Nop.Plugin.Misc.ReportBuilder.Data.Migrations;

/// <summary>
/// Adds resources required by the trial/license UI. Resources are not deleted on rollback.
/// </summary>
[NopMigration("2026/07/28 11:00:00", "Nop.Plugin.Misc.ReportBuilder license and trial locale resources", MigrationProcessType.Update)]
public class Migration_0003_LicenseResources : Migration
{
    private readonly INopDataProvider _dataProvider;

    public Migration_0003_LicenseResources(INopDataProvider dataProvider)
    {
        _dataProvider = dataProvider;
    }

    public override void Down()
    {
    }

    public override void Up()
    {
        // The prefix test is ordinal and so case-sensitive. It has no trailing dot, so any key
        // that merely begins with this text is included, not only keys under a License segment.
        var licenseResources = ReportBuilderLocaleResources.Resources
            .Where(resource => resource.Key.StartsWith("Plugins.Misc.ReportBuilder.License", StringComparison.Ordinal))
            .ToList();
        var languages = _dataProvider.GetTable<Language>().ToList();
        var existingResources = _dataProvider.GetTable<LocaleStringResource>();

        foreach (var language in languages)
        {
            var culture = language.LanguageCulture ?? string.Empty;
            var uniqueSeo = language.UniqueSeoCode ?? string.Empty;
            // A language counts as Spanish when its culture begins with es in any case (es-MX,
            // ES-es) or its SEO code is exactly mx or es. A null culture or code is read as empty,
            // so en-US with code en gets the English text.
            var isSpanish = culture.StartsWith("es", StringComparison.OrdinalIgnoreCase)
                            || uniqueSeo.Equals("mx", StringComparison.OrdinalIgnoreCase)
                            || uniqueSeo.Equals("es", StringComparison.OrdinalIgnoreCase);

            foreach (var (resourceName, (english, spanish)) in licenseResources)
            {
                var value = isSpanish ? spanish : english;
                var existing = existingResources.FirstOrDefault(x =>
                    x.ResourceName.ToLower() == resourceName.ToLower()
                    && x.LanguageId == language.Id);

                if (existing != null)
                    _dataProvider.DeleteEntity(existing);

                _dataProvider.InsertEntity(new LocaleStringResource
                {
                    ResourceName = resourceName,
                    ResourceValue = value,
                    LanguageId = language.Id
                });
            }
        }
    }
}
