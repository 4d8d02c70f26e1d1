/*
 * Drives the plugin's install, version update, uninstall and scheduled heartbeat through the real
 * host, each test on its own temporary database from ShopFactory. Touching a factory's Server
 * starts the host, and that start is when the host runs the plugin lifecycle. A second factory
 * opened on the same DatabasePath stands for a restart, so what the first start wrote must survive
 * it and must not be written twice. Rows are read back through the host's repositories and
 * settings service in fresh scopes, while a raw SQLite connection checks schema facts that no
 * repository can show.
 */
using LinqToDB;
using LinqToDB.Async;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Configuration;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Core.Domain.Security;
using Nop.Data;
using Nop.Plugin.Misc.ReportBuilder;
using Nop.Plugin.Misc.ReportBuilder.Domain;
using Nop.Plugin.Misc.ReportBuilder.Licensing;
using Nop.Services.Configuration;
using Nop.Services.Plugins;
using Nop.Web;

namespace ReportBuilder.Tests;

/// <summary>
/// The plugin's install, update and uninstall, and its scheduled heartbeat, as the host runs them.
/// </summary>
public class HostLifecycleTests
{
    /// <summary>
    /// Assembly-qualified type name the installed schedule task row must carry, compared verbatim
    /// with ScheduleTask.Type.
    /// </summary>
    private const string HeartbeatType = "Nop.Plugin.Misc.ReportBuilder.Services.ScheduleTasks.LicenseHeartbeatTask, Nop.Plugin.Misc.ReportBuilder";

    /// <summary>
    /// Reads every row of one entity table through the host's repository in a scope of its own, so
    /// each call sees what earlier scopes have saved.
    /// </summary>
    private static Task<List<T>> AllAsync<T>(ShopFactory factory) where T : Nop.Core.BaseEntity
        => factory.WithScopeAsync(services => services.GetRequiredService<IRepository<T>>().Table.ToListAsync());

    private static Task<ReportBuilderSettings> SettingsAsync(ShopFactory factory)
        => factory.WithScopeAsync(services => services.GetRequiredService<ISettingService>().LoadSettingAsync<ReportBuilderSettings>());

    /// <summary>
    /// Asks the SQLite catalogue directly, because once the plugin's table is dropped there is no
    /// repository left to query it with.
    /// </summary>
    private static bool TableExists(ShopFactory factory)
    {
        using var connection = new SqliteConnection($"Data Source={factory.DatabasePath}");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "select count(*) from sqlite_master where type = 'table' and name = 'GALRATOR_ReportDefinition'";
        // sqlite_master holds one row per table, so a count of 1 means the table is present and 0
        // means it was dropped.
        return (long)command.ExecuteScalar()! == 1;
    }

    [Fact]
    public async Task First_start_installs_the_plugin_and_a_second_start_does_not_reinstall()
    {
        using var factory = new ShopFactory();
        // Reading Server builds and starts the host, and that start runs the install; without it
        // the database stays empty of plugin data.
        _ = factory.Server;

        var templates = await AllAsync<ReportDefinition>(factory);
        var settings = await SettingsAsync(factory);
        var resources = await AllAsync<LocaleStringResource>(factory);
        var permissions = await AllAsync<PermissionRecord>(factory);
        var mappings = await AllAsync<PermissionRecordCustomerRoleMapping>(factory);
        var task = (await AllAsync<ScheduleTask>(factory)).Single();

        // All ten seeded templates must be shared and have owner id 0, meaning no customer owns
        // them.
        Assert.Equal(10, templates.Count(t => t.IsSeededTemplate && t.IsShared && t.OwnerCustomerId == 0));
        Assert.Equal((200, 50000, 30, true, true, false, true), (settings.PreviewRowCap, settings.ExportRowCap, settings.QueryTimeoutSeconds,
            settings.AllowSensitiveColumns, settings.CsvUseBom, settings.DeleteDataOnUninstall, settings.TemplatesSeeded));
        Assert.Equal(ReportBuilderLocaleResources.Resources.Count, resources.Count(r => r.ResourceName.StartsWith("Plugins.Misc.ReportBuilder")
            || r.ResourceName.StartsWith("Security.Permission.Misc.ReportBuilder")));
        Assert.Equal(4, permissions.Count(p => p.SystemName.StartsWith("Misc.ReportBuilder.")));
        Assert.Equal(4, mappings.Count);
        // 21600 seconds is a heartbeat every six hours.
        Assert.Equal((HeartbeatType, 21600, true), (task.Type, task.Seconds, task.Enabled));

        // A second host on the same file acts as a restart; the template count staying at 10 shows
        // the install did not run again.
        using var restarted = new ShopFactory(factory.DatabasePath);
        _ = restarted.Server;
        Assert.Equal(10, (await AllAsync<ReportDefinition>(restarted)).Count);
        Assert.Equal("1.0.0", await restarted.WithScopeAsync(services =>
            services.GetRequiredService<IPluginService>().GetInstalledVersionAsync(ReportBuilderDefaults.SystemName)));
    }

    [Fact]
    public async Task A_version_change_applies_the_update_migrations_and_reseeds_each_resource_once()
    {
        using var factory = new ShopFactory();
        await factory.WithScopeAsync(async services =>
        {
            // Recording an older installed version makes the next start see a version change and
            // take the update path.
            await services.GetRequiredService<IPluginService>().SetInstalledVersionAsync(ReportBuilderDefaults.SystemName, "0.9.0");
            // An unpublished Spanish language must still receive its own translations when
            // resources are reseeded.
            await services.GetRequiredService<IRepository<Language>>().InsertAsync(new Language { UniqueSeoCode = "es", Published = false });
        });

        using var updated = new ShopFactory(factory.DatabasePath);
        _ = updated.Server;

        var resources = await AllAsync<LocaleStringResource>(updated);
        var menuRoot = resources.Where(r => r.ResourceName == "Plugins.Misc.ReportBuilder.Menu.Root").Select(r => r.ResourceValue).OrderBy(v => v);
        // One value per language for the menu root, so the update seeded both the Spanish and the
        // English entry.
        Assert.Equal(["Constructor de reportes", "Report Builder"], menuRoot);
        // Grouping by language and lower-cased name catches duplicates even when two names differ
        // only in letter case.
        Assert.DoesNotContain(resources.GroupBy(r => (r.LanguageId, r.ResourceName.ToLowerInvariant())), group => group.Count() > 1);
        Assert.Equal(10, (await AllAsync<ReportDefinition>(updated)).Count);
        Assert.Single(await AllAsync<ScheduleTask>(updated));
        using var connection = new SqliteConnection($"Data Source={factory.DatabasePath}");
        connection.Open();
        using var command = connection.CreateCommand();
        // Counts the migration journal rows whose description names the plugin; nine are expected
        // once the update has run.
        command.CommandText = "select count(*) from VersionInfo where Description like 'Nop.Plugin.Misc.ReportBuilder%'";
        Assert.Equal(9L, command.ExecuteScalar());
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Uninstall_removes_the_plugin_and_drops_the_table_only_when_asked(bool deleteData)
    {
        using var factory = new ShopFactory();
        await factory.WithScopeAsync(async services =>
        {
            var settingService = services.GetRequiredService<ISettingService>();
            // Saves only the DeleteDataOnUninstall property, the one switch that decides whether
            // the table is dropped.
            await settingService.SaveSettingAsync(new ReportBuilderSettings { DeleteDataOnUninstall = deleteData }, s => s.DeleteDataOnUninstall);
            // Runs the uninstall command the way the host's installer would, inside the same
            // scope, and expects it to report success.
            Assert.True(await PlatformInstaller.RunAsync(services, services.GetRequiredService<IConfiguration>(), ["uninstall"]));
        });

        Assert.DoesNotContain(await AllAsync<Setting>(factory), s => s.Name.StartsWith("reportbuildersettings."));
        Assert.DoesNotContain(await AllAsync<LocaleStringResource>(factory), r => r.ResourceName.Contains("Misc.ReportBuilder"));
        Assert.Empty(await AllAsync<PermissionRecord>(factory));
        Assert.Empty(await AllAsync<ScheduleTask>(factory));
        // With deleteData false the table must outlive the uninstall; with true it must be gone.
        Assert.Equal(!deleteData, TableExists(factory));

        // Starting again after the uninstall installs afresh, and it must seed 10 templates both
        // into the kept table and into a recreated one.
        using var reinstalled = new ShopFactory(factory.DatabasePath);
        _ = reinstalled.Server;
        Assert.Equal(10, (await AllAsync<ReportDefinition>(reinstalled)).Count);
    }

    [Fact]
    public async Task The_scheduled_heartbeat_records_the_refused_attempt()
    {
        using var factory = new ShopFactory();
        _ = factory.Server;

        var settings = await SettingsAsync(factory);
        // The heartbeat runs in the background, so this polls up to 100 times at 200 ms (about 20
        // seconds) for the refused round to land.
        for (var wait = 0; wait < 100 && settings.OnlineValidationLastError != "HTTP 403"; wait++)
        {
            await Task.Delay(200);
            settings = await SettingsAsync(factory);
        }

        Assert.Equal("HTTP 403", settings.OnlineValidationLastError);
        Assert.NotEmpty(settings.OnlineValidationLastAttemptAtUtc);
        // A refused attempt stores the error and the time of the attempt but keeps no response
        // body.
        Assert.Empty(settings.OnlineValidationResponse);
        // The licence status read after the refused round shows it, not the status cached before it.
        var status = await factory.WithScopeAsync(services => services.GetRequiredService<IReportBuilderLicenseService>().GetStatusAsync());
        Assert.Equal(("HTTP 403", "None", false), (status.OnlineLastError, status.OnlineStatus, status.IsValid));
    }
}
