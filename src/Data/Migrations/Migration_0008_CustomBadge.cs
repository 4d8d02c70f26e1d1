/*
 * Migration that, on update, sets the report list's custom badge resource in every language,
 * choosing Spanish or English text per language and replacing any existing row; Down is empty.
 */
using System.Linq;
using FluentMigrator;
using Nop.Core.Domain.Localization;
using Nop.Data;
using Nop.Data.Migrations;

namespace Nop.Plugin.Misc.ReportBuilder.Data.Migrations;

/// <summary>
/// Adds the report list custom badge locale resource.
/// </summary>
[NopMigration("2026/07/28 16:00:00",
    "Nop.Plugin.Misc.ReportBuilder report list custom badge locale resource",
    MigrationProcessType.Update)]
public class Migration_0008_CustomBadge : Migration
{
    private readonly INopDataProvider _dataProvider;

    public Migration_0008_CustomBadge(INopDataProvider dataProvider)
    {
        _dataProvider = dataProvider;
    }

    public override void Down()
    {
    }

    public override void Up()
    {
        string[] listResourceKeys =
        {
            "Plugins.Misc.ReportBuilder.List.CustomBadge"
        };

        // If the key is missing from ReportBuilderLocaleResources.Resources, this list is empty
        // and the loops write nothing.
        var desired = ReportBuilderLocaleResources.Resources
            .Where(resource => listResourceKeys.Contains(resource.Key))
            .ToList();

        var languages = _dataProvider.GetTable<Language>().ToList();
        var resources = _dataProvider.GetTable<LocaleStringResource>();

        foreach (var language in languages)
        {
            var culture = language.LanguageCulture ?? string.Empty;
            var seoCode = language.UniqueSeoCode ?? string.Empty;
            // Spanish applies to cultures beginning with "es" and to SEO codes "es" or "mx",
            // compared without case. All other languages, including ones with a null culture and
            // code, get English.
            var usesSpanish = culture.StartsWith("es", System.StringComparison.OrdinalIgnoreCase)
                || seoCode.Equals("mx", System.StringComparison.OrdinalIgnoreCase)
                || seoCode.Equals("es", System.StringComparison.OrdinalIgnoreCase);

            foreach (var resource in desired)
            {
                var resourceName = resource.Key;
                var value = usesSpanish ? resource.Value.Spanish : resource.Value.English;
                // Names are compared lowercased, so a stored row differing only in case is found
                // and deleted, and the insert then writes the key in this casing. Deleting before
                // inserting keeps a rerun from adding a second row for the same key and language.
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
