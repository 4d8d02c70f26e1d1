/*
 * Seeds the curated-template texts and the template badge label into every installed language,
 * picking the Spanish or English string for each language. Up selects the entries from the shared
 * resource table, then for each language replaces each matching existing row with a new insert.
 * Down leaves everything in place.
 */
using FluentMigrator;
using Nop.Core.Domain.Localization;
using Nop.Data;
using Nop.Data.Migrations;

namespace Nop.Plugin.Misc.ReportBuilder.Data.Migrations;

/// <summary>
/// Adds locale resources for the curated report templates surfaced in the list view (the
/// template badge and the template texts).
/// </summary>
[NopMigration("2026/07/28 14:00:00", "Nop.Plugin.Misc.ReportBuilder report template locale resources", MigrationProcessType.Update)]
public class Migration_0006_TemplateResources : Migration
{
    private readonly INopDataProvider _dataProvider;

    public Migration_0006_TemplateResources(INopDataProvider dataProvider)
    {
        _dataProvider = dataProvider;
    }

    /// <summary>
    /// Rollback keeps the inserted rows. A later Up overwrites them through the same
    /// delete-then-insert step.
    /// </summary>
    public override void Down()
    {
    }

    public override void Up()
    {
        // The trailing dot limits the prefix to keys under a Templates segment. The badge key
        // lives under List, so it is added by an exact ordinal match.
        var resources = ReportBuilderLocaleResources.Resources
            .Where(resource => resource.Key.StartsWith("Plugins.Misc.ReportBuilder.Templates.", StringComparison.Ordinal)
                               || resource.Key.Equals("Plugins.Misc.ReportBuilder.List.TemplateBadge", StringComparison.Ordinal))
            .ToList();
        var languages = _dataProvider.GetTable<Language>().ToList();
        var existingResources = _dataProvider.GetTable<LocaleStringResource>();

        foreach (var language in languages)
        {
            var culture = language.LanguageCulture ?? string.Empty;
            var uniqueSeo = language.UniqueSeoCode ?? string.Empty;
            // For example, culture es-MX or SEO code mx selects the Spanish text, while fr-FR with
            // code fr falls back to English.
            var isSpanish = culture.StartsWith("es", StringComparison.OrdinalIgnoreCase)
                            || uniqueSeo.Equals("mx", StringComparison.OrdinalIgnoreCase)
                            || uniqueSeo.Equals("es", StringComparison.OrdinalIgnoreCase);

            foreach (var (resourceName, (english, spanish)) in resources)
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
