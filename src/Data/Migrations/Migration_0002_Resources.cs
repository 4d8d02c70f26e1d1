using FluentMigrator;
using Nop.Core.Domain.Localization;
using Nop.Data;
using Nop.Data.Migrations;

namespace Nop.Plugin.Misc.ReportBuilder.Data.Migrations;

[NopMigration("2026/07/28 10:00:00", "Nop.Plugin.Misc.ReportBuilder locale resources (en-US base and es-MX override)", MigrationProcessType.Update)]
public class Migration_0002_Resources : Migration
{
    private readonly INopDataProvider _dataProvider;

    public Migration_0002_Resources(INopDataProvider dataProvider)
    {
        _dataProvider = dataProvider;
    }

    /// <summary>
    /// Intentional no-op: the plugin's resource rows are left in place on rollback.
    /// </summary>
    public override void Down()
    {
    }

    /// <summary>
    /// Seeds every plugin resource into each installed language: Spanish languages get the
    /// Spanish text, all others get English. Existing rows with the same key are replaced.
    /// </summary>
    public override void Up()
    {
        // Languages are materialised up front; a language added after this runs gets none of these
        // texts from this migration.
        var languages = _dataProvider.GetTable<Language>().ToList();
        var existingResources = _dataProvider.GetTable<LocaleStringResource>();

        foreach (var language in languages)
        {
            var culture = language.LanguageCulture ?? string.Empty;
            var uniqueSeo = language.UniqueSeoCode ?? string.Empty;
            // Spanish is chosen when the culture starts with "es" or the SEO code is "mx" or "es";
            // a missing culture or code counts as non-Spanish.
            var isSpanish = culture.StartsWith("es", StringComparison.OrdinalIgnoreCase)
                            || uniqueSeo.Equals("mx", StringComparison.OrdinalIgnoreCase)
                            || uniqueSeo.Equals("es", StringComparison.OrdinalIgnoreCase);

            foreach (var (resourceName, (english, spanish)) in ReportBuilderLocaleResources.Resources)
            {
                var value = isSpanish ? spanish : english;

                // The name match ignores case, so a row whose key differs only by case is replaced
                // rather than duplicated.
                var existing = existingResources.FirstOrDefault(x =>
                    x.ResourceName.ToLower() == resourceName.ToLower()
                    && x.LanguageId == language.Id);
                // Delete then insert makes reruns idempotent: each language ends with exactly one
                // row per key, and any edited value is overwritten.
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
