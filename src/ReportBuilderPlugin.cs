using System;
using System.Linq;
using System.Threading.Tasks;
using LinqToDB;
using LinqToDB.Async;
using LinqToDB.Data;
using Microsoft.AspNetCore.Routing;
using Nop.Core;
using Nop.Core.Domain.Localization;
using Nop.Data;
using Nop.Data.Migrations;
using Nop.Plugin.Misc.ReportBuilder.Data.Migrations;
using Nop.Plugin.Misc.ReportBuilder.Licensing;
using Nop.Plugin.Misc.ReportBuilder.Services;
using Nop.Plugin.Misc.ReportBuilder.Services.ScheduleTasks;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Services.Security;

namespace Nop.Plugin.Misc.ReportBuilder;

/// <summary>
/// nopCommerce plugin entry point. Declares the plugin as a miscellaneous plugin (so it does not
/// drive the storefront UI) and owns the plugin lifecycle: table creation/removal, default
/// settings, localization seeding, and permission registration.
/// </summary>
public class ReportBuilderPlugin : BasePlugin, IMiscPlugin
{
    #region Fields

    private readonly ILanguageService _languageService;
    private readonly ILocalizationService _localizationService;
    private readonly ILogger _logger;
    private readonly IMigrationManager _migrationManager;
    private readonly INopDataProvider _dataProvider;
    private readonly IPermissionService _permissionService;
    private readonly IReportDefinitionService _reportDefinitionService;
    private readonly IRepository<Domain.ReportDefinition> _reportDefinitionRepository;
    private readonly IScheduleTaskService _scheduleTaskService;
    private readonly ISettingService _settingService;
    private readonly IWebHelper _webHelper;

    #endregion

    #region Ctor

    public ReportBuilderPlugin(
        ILanguageService languageService,
        ILocalizationService localizationService,
        ILogger logger,
        IMigrationManager migrationManager,
        INopDataProvider dataProvider,
        IPermissionService permissionService,
        IReportDefinitionService reportDefinitionService,
        IRepository<Domain.ReportDefinition> reportDefinitionRepository,
        IScheduleTaskService scheduleTaskService,
        ISettingService settingService,
        IWebHelper webHelper)
    {
        _languageService = languageService;
        _localizationService = localizationService;
        _logger = logger;
        _migrationManager = migrationManager;
        _dataProvider = dataProvider;
        _permissionService = permissionService;
        _reportDefinitionService = reportDefinitionService;
        _reportDefinitionRepository = reportDefinitionRepository;
        _scheduleTaskService = scheduleTaskService;
        _settingService = settingService;
        _webHelper = webHelper;
    }

    #endregion

    #region Private methods

    /// <summary>
    /// Installs the English (all languages) value for every resource key, then overrides it
    /// with the Spanish value for an existing Spanish-language row, hidden languages included.
    /// </summary>
    private async Task SeedLocaleResourcesAsync()
    {
        // Every key is first written with its English text so a language without its own
        // translation still resolves each resource.
        await _localizationService.AddOrUpdateLocaleResourceAsync(
            ReportBuilderLocaleResources.Resources.ToDictionary(entry => entry.Key, entry => entry.Value.English));

        // Passing true includes hidden languages; the first language whose SEO code is "mx" or
        // "es" wins, so only one Spanish language receives the overrides.
        var spanishLanguage = (await _languageService.GetAllLanguagesAsync(true)).FirstOrDefault(l =>
            l.UniqueSeoCode == "mx" || l.UniqueSeoCode == "es");
        // A missing Spanish language maps to id 0, which the next check treats as "skip the
        // Spanish pass".
        var spanishLanguageId = spanishLanguage?.Id ?? 0;
        if (spanishLanguageId != 0)
        {
            await _localizationService.AddOrUpdateLocaleResourceAsync(
                ReportBuilderLocaleResources.Resources.ToDictionary(entry => entry.Key, entry => entry.Value.Spanish),
                spanishLanguageId);
        }
    }

    /// <summary>
    /// Ensures the license-validation heartbeat scheduled task exists while enforcement
    /// is active, and removes it otherwise. The task runs on nop's own scheduler.
    /// </summary>
    private async Task EnsureHeartbeatScheduleTaskAsync()
    {
        // The assembly-qualified type string must match the Type inserted below and the one looked
        // up on uninstall, or the task is neither found nor removed.
        var task = await _scheduleTaskService.GetTaskByTypeAsync("Nop.Plugin.Misc.ReportBuilder.Services.ScheduleTasks.LicenseHeartbeatTask, Nop.Plugin.Misc.ReportBuilder");
        // With enforcement off, an existing task is deleted on install or update, so switching the
        // flag off in a release cleans up older installs.
        if (!ReportBuilderLicenseDefaults.EnforcementOn)
        {
            if (task != null)
                await _scheduleTaskService.DeleteTaskAsync(task);
            return;
        }

        // An existing task is left untouched, keeping any interval or enabled state an admin
        // changed in the scheduler.
        if (task == null)
        {
            // StopOnError is false so one failed run does not disable later runs; 21600 seconds is
            // a six-hour interval.
            await _scheduleTaskService.InsertTaskAsync(new()
            {
                Enabled = true,
                StopOnError = false,
                LastEnabledUtc = DateTime.UtcNow,
                Name = "Report Builder license validation",
                Type = "Nop.Plugin.Misc.ReportBuilder.Services.ScheduleTasks.LicenseHeartbeatTask, Nop.Plugin.Misc.ReportBuilder",
                Seconds = 21600
            });
        }
    }

    /// <summary>
    /// Seeds the built-in report templates exactly once per install — but only while no
    /// non-deleted seeded-template definition exists, so an admin who deletes a template
    /// does not have it resurrected on the next plugin update. The once-and-only-once policy
    /// is tracked via <see cref="ReportBuilderSettings.TemplatesSeeded"/>; install and update
    /// both run this, so an existing install that never ran the install path still gets
    /// its one-time seed through the update path. When the first language has a culture
    /// starting with "es" or a unique SEO code of "mx"/"es", the templates receive the
    /// Spanish labels; otherwise they get English.
    /// </summary>
    private async Task SeedReportTemplatesAsync()
    {
        var settings = await _settingService.LoadSettingAsync<ReportBuilderSettings>();
        // Once the flag is set, templates are never seeded again, even if every seeded template
        // has since been deleted.
        if (settings.TemplatesSeeded)
            return;

        // Any live seeded template counts as already seeded; the loop is skipped but the flag
        // below is still set.
        var anySeededTemplateExists = await _reportDefinitionRepository.Table.AnyAsync(
            definition => definition.IsSeededTemplate && !definition.Deleted);
        if (!anySeededTemplateExists)
        {
            // Template labels follow only the first language returned, not every installed
            // language, because the stored names are plain text rather than resource keys.
            var language = (await _languageService.GetAllLanguagesAsync()).FirstOrDefault();
            var isSpanish = language != null
                && ((language.LanguageCulture ?? string.Empty).StartsWith("es", StringComparison.OrdinalIgnoreCase)
                    || language.UniqueSeoCode == "mx" || language.UniqueSeoCode == "es");

            foreach (var template in ReportTemplateProvider.GetTemplates())
            {
                // The indexer throws if a template names a key missing from the resource table,
                // which aborts the whole seed before the flag is saved.
                var nameResource = ReportBuilderLocaleResources.Resources[template.NameResourceKey];
                var descriptionResource = ReportBuilderLocaleResources.Resources[template.DescriptionResourceKey];

                var reportDefinition = new Domain.ReportDefinition
                {
                    Name = isSpanish ? nameResource.Spanish : nameResource.English,
                    Description = isSpanish ? descriptionResource.Spanish : descriptionResource.English,
                    StoreId = 0,
                    OwnerCustomerId = 0,
                    IsShared = true,
                    IsSeededTemplate = true,
                    DefinitionJson = _reportDefinitionService.Serialize(template.Definition)
                };

                // A template that fails validation is logged and skipped; the others still insert
                // and the flag is still set, so a skipped template is not retried on later
                // updates.
                var errors = await _reportDefinitionService.InsertAsync(reportDefinition);
                if (errors.Count > 0)
                {
                    await _logger.ErrorAsync(
                        $"ReportBuilder: template '{template.Key}' failed validation and was skipped ({string.Join(", ", errors.Select(error => error.Code))}).");
                }
            }
        }

        // Only TemplatesSeeded is saved, so the full settings object loaded above does not
        // overwrite other keys changed meanwhile.
        settings.TemplatesSeeded = true;
        await _settingService.SaveSettingAsync(settings, s => s.TemplatesSeeded);
    }

    /// <summary>
    /// Drops the plugin's report-definition table when it exists, so the uninstall path is
    /// safe regardless of whether the installation finished its schema step.
    /// </summary>
    /// <typeparam name="TEntity">Entity type whose table should be dropped if present.</typeparam>
    private async Task DropTableIfExistsAsync<TEntity>() where TEntity : BaseEntity
    {
        // The pattern match tolerates a provider that returns no table object, so uninstall
        // proceeds whether or not the schema step ran.
        if (_dataProvider.GetTable<TEntity>() is ITable<TEntity> table)
            await table.DropAsync(false);
    }

    #endregion

    #region Methods

    /// <summary>
    /// Gets the configuration page (admin navigation) URL for this plugin.
    /// </summary>
    /// <returns>The configuration page URL.</returns>
    public override string GetConfigurationPageUrl()
    {
        return $"{_webHelper.GetStoreLocation()}Admin/ReportBuilderConfiguration/Configure";
    }

    /// <summary>
    /// Installs the plugin: creates/updates its schema, registers its settings, default scheduled
    /// task, localized resources, permission records, and report templates.
    /// </summary>
    /// <returns>A task that represents the asynchronous install operation.</returns>
    public override async Task InstallAsync()
    {
        // Migrations run first because the settings, permissions and template inserts below depend
        // on the schema being present.
        _migrationManager.ApplyUpMigrations(typeof(Migration_0001_Schema).Assembly, MigrationProcessType.Installation);

        // Saving the whole settings object resets every stored value, including TemplatesSeeded to
        // false, so a reinstall seeds templates again.
        await _settingService.SaveSettingAsync(new ReportBuilderSettings
        {
            PreviewRowCap = ReportBuilderDefaults.DefaultPreviewRowCap,
            ExportRowCap = ReportBuilderDefaults.DefaultExportRowCap,
            QueryTimeoutSeconds = ReportBuilderDefaults.DefaultQueryTimeoutSeconds,
            AllowSensitiveColumns = true,
            CsvUseBom = true,
            DeleteDataOnUninstall = false,
            LicenseKey = string.Empty,
            PurchaseUrl = string.Empty
        });

        await SeedLocaleResourcesAsync();

        // Permissions are registered before the templates are seeded.
        await _permissionService.InsertPermissionsAsync();
        await EnsureHeartbeatScheduleTaskAsync();

        await SeedReportTemplatesAsync();

        await base.InstallAsync();
    }

    /// <summary>
    /// Updates the plugin: re-seeds locale resources, the heartbeat task (no-op while it
    /// already exists), and the report templates (no-op once seeded) so an existing install
    /// picks up everything new in an update.
    /// </summary>
    /// <param name="currentVersion">The installed version.</param>
    /// <param name="targetVersion">The version being installed.</param>
    /// <returns>A task that represents the asynchronous update operation.</returns>
    public override async Task UpdateAsync(string currentVersion, string targetVersion)
    {
        // Update reruns only the idempotent seeders; it does not apply migrations or reset
        // settings.
        await SeedLocaleResourcesAsync();
        await EnsureHeartbeatScheduleTaskAsync();

        await SeedReportTemplatesAsync();

        await base.UpdateAsync(currentVersion, targetVersion);
    }

    /// <summary>
    /// Uninstalls the plugin: drops its schema when data deletion is enabled, removes settings,
    /// the heartbeat task, locale resources, and the permission records.
    /// </summary>
    /// <returns>A task that represents the asynchronous uninstall operation.</returns>
    public override async Task UninstallAsync()
    {
        var settings = await _settingService.LoadSettingAsync<ReportBuilderSettings>();
        // The setting is read before the settings are deleted on the following lines; in the other
        // order it could no longer be read.
        if (settings.DeleteDataOnUninstall)
            await DropTableIfExistsAsync<Domain.ReportDefinition>();

        await _settingService.DeleteSettingAsync<ReportBuilderSettings>();

        var task = await _scheduleTaskService.GetTaskByTypeAsync("Nop.Plugin.Misc.ReportBuilder.Services.ScheduleTasks.LicenseHeartbeatTask, Nop.Plugin.Misc.ReportBuilder");
        if (task != null)
            await _scheduleTaskService.DeleteTaskAsync(task);

        // Deletion is by key prefix, so every resource starting with these prefixes is removed,
        // including keys not seeded here.
        await _localizationService.DeleteLocaleResourcesAsync("Plugins.Misc.ReportBuilder");
        await _localizationService.DeleteLocaleResourcesAsync("Security.Permission.Misc.ReportBuilder");

        // Each permission is deleted by system name from the shared list, so a permission missing
        // from that list stays behind.
        foreach (var systemName in Infrastructure.ReportBuilderPermissionConfigManager.AllPermissionSystemNames)
        {
            await _permissionService.DeletePermissionAsync(systemName);
        }

        await base.UninstallAsync();
    }

    #endregion
}
