/*
 * Migration that, on update, rewrites eight trial-gating and template-lock resources in every
 * language with Spanish or English text, and removes two retired keys from each language. For each
 * language, each affected key is deleted if present and reinserted with the current value, then
 * any row for a retired key is deleted without replacement. Down is empty, so a rollback restores
 * neither the old values nor the removed keys.
 */
using System.Linq;
using FluentMigrator;
using Nop.Core.Domain.Localization;
using Nop.Data;
using Nop.Data.Migrations;

namespace Nop.Plugin.Misc.ReportBuilder.Data.Migrations;

/// <summary>
/// Rewrites the trial gating locale resources (template and saved-report limits) and retires
/// keys that are no longer used.
/// </summary>
[NopMigration("2026/07/28 17:00:00",
    "Nop.Plugin.Misc.ReportBuilder trial gating locale resources",
    MigrationProcessType.Update)]
public class Migration_0009_TrialGating : Migration
{
    private readonly INopDataProvider _dataProvider;

    public Migration_0009_TrialGating(INopDataProvider dataProvider)
    {
        _dataProvider = dataProvider;
    }

    public override void Down()
    {
    }

    public override void Up()
    {
        // Keys here that ReportBuilderLocaleResources.Resources does not define drop out of
        // desired and are not written.
        string[] affectedResourceKeys =
        {
            "Plugins.Misc.ReportBuilder.List.Fields.Duplicate",
            "Plugins.Misc.ReportBuilder.List.LicenseRequired",
            "Plugins.Misc.ReportBuilder.Templates.CannotDelete",
            "Plugins.Misc.ReportBuilder.Templates.ExportLocked",
            "Plugins.Misc.ReportBuilder.Templates.DuplicateLocked",
            "Plugins.Misc.ReportBuilder.License.Trial.TemplatesLocked",
            "Plugins.Misc.ReportBuilder.License.Trial.SavedReports",
            "Plugins.Misc.ReportBuilder.License.Trial.SavedReportsCapReached"
        };

        // These are only deleted and are never given a new value.
        string[] retiredResourceKeys =
        {
            "Plugins.Misc.ReportBuilder.Export.DemoWatermark",
            "Plugins.Misc.ReportBuilder.License.Trial.ExportsWatermarked"
        };

        var desired = ReportBuilderLocaleResources.Resources
            .Where(resource => affectedResourceKeys.Contains(resource.Key))
            .ToList();

        var languages = _dataProvider.GetTable<Language>().ToList();
        var resources = _dataProvider.GetTable<LocaleStringResource>();

        foreach (var language in languages)
        {
            var culture = language.LanguageCulture ?? string.Empty;
            var seoCode = language.UniqueSeoCode ?? string.Empty;
            // The culture prefix "es", or the SEO code "es" or "mx", compared case-insensitively,
            // selects Spanish. Anything else, including null fields, selects English.
            var usesSpanish = culture.StartsWith("es", System.StringComparison.OrdinalIgnoreCase)
                || seoCode.Equals("mx", System.StringComparison.OrdinalIgnoreCase)
                || seoCode.Equals("es", System.StringComparison.OrdinalIgnoreCase);

            foreach (var resource in desired)
            {
                var resourceName = resource.Key;
                var value = usesSpanish ? resource.Value.Spanish : resource.Value.English;
                // Lowercasing both sides finds a row whose stored name differs only in case.
                // Deleting before inserting keeps a rerun from adding a second row for the same
                // key and language.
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

            // Retire superseded keys; Down() is a no-op, so delete-only is safe here.
            foreach (var retiredKey in retiredResourceKeys)
            {
                // Uses the same case-insensitive lookup as above; a language with no row for the
                // key is left untouched.
                var existing = resources.FirstOrDefault(x =>
                    x.ResourceName.ToLower() == retiredKey.ToLower() && x.LanguageId == language.Id);

                if (existing != null)
                    _dataProvider.DeleteEntity(existing);
            }
        }
    }
}
