// Stands in for the shop platform's service registration.
using FluentMigrator.Runner;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Directory;
using Nop.Data;
using Nop.Data.Migrations;
using Nop.Services.Catalog;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Events;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Framework;

namespace Nop;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers the platform's services over the SQLite database of the connection string.
    /// </summary>
    public static IServiceCollection AddNopStandIn(this IServiceCollection services, string connectionString)
    {
        services.AddHttpContextAccessor();
        services.AddMemoryCache();
        services.AddHttpClient();
        services.AddSingleton<IStaticCacheManager, MemoryCacheManager>();

        services.AddScoped<INopDataProvider>(_ => new SqliteNopDataProvider(connectionString));
        services.AddScoped(typeof(IRepository<>), typeof(EntityRepository<>));
        services.AddFluentMigratorCore()
            .ConfigureRunner(runner => runner.AddSQLite().WithGlobalConnectionString(connectionString));
        services.AddScoped<IMigrationManager, MigrationManager>();

        services.AddScoped<IWorkContext, WebWorkContext>();
        services.AddScoped<IStoreContext, WebStoreContext>();
        services.AddScoped<IWebHelper, WebHelper>();
        services.AddScoped<ISettingService, SettingService>();
        // Loads the currency settings once per scope, for store 0. The platform's own registration
        // loads each settings class for the current store instead.
        services.AddScoped(provider => provider.GetRequiredService<ISettingService>().LoadSettingAsync<CurrencySettings>().GetAwaiter().GetResult());
        services.AddScoped<ILocalizationService, LocalizationService>();
        services.AddScoped<ILanguageService, LanguageService>();
        services.AddScoped<ILogger, DefaultLogger>();
        services.AddScoped<IPluginService, PluginService>();
        services.AddScoped(typeof(IPluginManager<>), typeof(PluginManager<>));
        services.AddScoped<IScheduleTaskService, ScheduleTaskService>();
        services.AddScoped<IPermissionService, PermissionService>();
        services.AddScoped<INotificationService, NotificationService>();
        services.AddScoped<IEventPublisher, EventPublisher>();
        services.AddScoped<IDateTimeHelper, DateTimeHelper>();
        services.AddScoped<IPriceFormatter, PriceFormatter>();
        services.AddScoped<ICustomerService, CustomerService>();
        services.AddScoped<ICurrencyService, CurrencyService>();
        services.AddScoped<IStoreService, StoreService>();

        return services;
    }
}
