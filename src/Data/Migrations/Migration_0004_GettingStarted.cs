/*
 * Seeds the Getting Started page texts and their menu label into every installed language, with
 * Spanish text for Spanish languages and English for the rest. Up picks the matching entries from
 * the shared resource table. For each language it then deletes any row with the same key and
 * inserts the chosen value, so running it again replaces the rows rather than duplicating them.
 */
using FluentMigrator;
using Nop.Core.Domain.Localization;
using Nop.Data;
using Nop.Data.Migrations;

namespace Nop.Plugin.Misc.ReportBuilder.Data.Migrations;

/// <summary>
/// Adds the Getting Started page resources (en-US / es-MX). Like the other resource migrations,
/// rows are never deleted on rollback.
/// </summary>
[NopMigration("2026/07/28 12:00:00", "Nop.Plugin.Misc.ReportBuilder getting started locale resources", MigrationProcessType.Update)]
public class Migration_0004_GettingStarted : Migration
{
    private readonly INopDataProvider _dataProvider;

    public Migration_0004_GettingStarted(INopDataProvider dataProvider)
    {
        _dataProvider = dataProvider;
    }

    public override void Down()
    {
    }

    public override void Up()
    {
        // The menu label key sits under Menu rather than GettingStarted, so it is matched by exact
        // name alongside the prefix test. Both comparisons are ordinal and case-sensitive.
        var resources = ReportBuilderLocaleResources.Resources
            .Where(resource => resource.Key.StartsWith("Plugins.Misc.ReportBuilder.GettingStarted", StringComparison.Ordinal)
                               || resource.Key.Equals("Plugins.Misc.ReportBuilder.Menu.GettingStarted", StringComparison.Ordinal))
            .ToList();
        var languages = _dataProvider.GetTable<Language>().ToList();
        var existingResources = _dataProvider.GetTable<LocaleStringResource>();

        foreach (var language in languages)
        {
            var culture = language.LanguageCulture ?? string.Empty;
            var uniqueSeo = language.UniqueSeoCode ?? string.Empty;
            var isSpanish = culture.StartsWith("es", StringComparison.OrdinalIgnoreCase)
                            || uniqueSeo.Equals("mx", StringComparison.OrdinalIgnoreCase)
                            || uniqueSeo.Equals("es", StringComparison.OrdinalIgnoreCase);

            foreach (var (resourceName, (english, spanish)) in resources)
            {
                var value = isSpanish ? spanish : english;
                // Names are lower-cased on both sides, so a stored row that differs only in case
                // is still found and replaced. Languages are matched by id, so rows of other
                // languages stay untouched.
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
