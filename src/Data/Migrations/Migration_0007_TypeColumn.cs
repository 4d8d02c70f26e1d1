/*
 * Migration that, on update, writes the English or Spanish text of four report-list resources into
 * every language by deleting any existing row for each key and inserting a fresh one. Down does
 * nothing, so a rollback leaves the rewritten values in place.
 */
using System.Linq;
using FluentMigrator;
using Nop.Core.Domain.Localization;
using Nop.Data;
using Nop.Data.Migrations;

namespace Nop.Plugin.Misc.ReportBuilder.Data.Migrations;

/// <summary>
/// Adds Plugins.Misc.ReportBuilder.List.Fields.Type column header and export-downloads
/// list locale resources.
/// </summary>
[NopMigration("2026/07/28 15:00:00",
    "Nop.Plugin.Misc.ReportBuilder report list type and export locale resources",
    MigrationProcessType.Update)]
public class Migration_0007_TypeColumn : Migration
{
    private readonly INopDataProvider _dataProvider;

    public Migration_0007_TypeColumn(INopDataProvider dataProvider)
    {
        _dataProvider = dataProvider;
    }

    public override void Down()
    {
    }

    public override void Up()
    {
        // Keys absent from ReportBuilderLocaleResources.Resources are filtered out below and
        // skipped rather than inserted with an empty value.
        string[] listResourceKeys =
        {
            "Plugins.Misc.ReportBuilder.List.Fields.Type",
            "Plugins.Misc.ReportBuilder.List.Fields.Export",
            "Plugins.Misc.ReportBuilder.List.Export.Excel",
            "Plugins.Misc.ReportBuilder.List.Export.Csv"
        };

        var desired = ReportBuilderLocaleResources.Resources
            .Where(resource => listResourceKeys.Contains(resource.Key))
            .ToList();

        // Languages are loaded into memory, while resources stays a query, so each lookup below
        // runs as its own database query.
        var languages = _dataProvider.GetTable<Language>().ToList();
        var resources = _dataProvider.GetTable<LocaleStringResource>();

        foreach (var language in languages)
        {
            var culture = language.LanguageCulture ?? string.Empty;
            var seoCode = language.UniqueSeoCode ?? string.Empty;
            // A language gets Spanish text when its culture starts with "es" in any case or its
            // SEO code is "es" or "mx". Culture "es-MX", or "en-US" with code "mx", picks Spanish;
            // "en-US" with "en" picks English; a null culture or code counts as empty.
            var usesSpanish = culture.StartsWith("es", System.StringComparison.OrdinalIgnoreCase)
                || seoCode.Equals("mx", System.StringComparison.OrdinalIgnoreCase)
                || seoCode.Equals("es", System.StringComparison.OrdinalIgnoreCase);

            foreach (var resource in desired)
            {
                var resourceName = resource.Key;
                var value = usesSpanish ? resource.Value.Spanish : resource.Value.English;
                var existing = resources.FirstOrDefault(x =>
                    x.ResourceName.ToLower() == resourceName.ToLower() && x.LanguageId == language.Id);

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
