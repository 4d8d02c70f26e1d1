// Stands in for the shop platform's installation and plugin lifecycle: the platform's schema and first rows on an
// empty database, then the plugin's install, update or uninstall.
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Stores;
using Nop.Data;
using Nop.Data.Migrations;
using Nop.Services.Configuration;
using Nop.Services.Plugins;

namespace Nop.Web;

public static class PlatformInstaller
{
    /// <summary>
    /// The platform's own texts that the plugin reads.
    /// </summary>
    private static readonly Dictionary<string, string> _platformResources = new()
    {
        ["Admin.Common.Yes"] = "Yes",
        ["Admin.Common.No"] = "No",
        ["Admin.Common.Save"] = "Save",
        ["Admin.Plugins.Saved"] = "The plugin has been updated successfully.",
        ["Admin.AccessDenied.Description"] = "You do not have permission to perform the selected operation."
    };

    /// <summary>
    /// Prepares the database and the plugin; true when the command line asked only for an uninstall.
    /// </summary>
    public static async Task<bool> RunAsync(IServiceProvider services, IConfiguration configuration, string[] args)
    {
        var migrationManager = services.GetRequiredService<IMigrationManager>();
        migrationManager.ApplyUpMigrations(typeof(BaseEntity).Assembly);

        var storeRepository = services.GetRequiredService<IRepository<Store>>();
        if (!storeRepository.Table.Any())
            await SeedAsync(services, configuration);

        var pluginService = services.GetRequiredService<IPluginService>();
        var descriptor = PluginService.ReadDescriptor();
        var plugin = (IPlugin)services.GetRequiredService(descriptor.PluginType);
        var installedVersion = await pluginService.GetInstalledVersionAsync(descriptor.SystemName);

        if (args.Contains("uninstall"))
        {
            if (installedVersion != null)
            {
                await plugin.UninstallAsync();
                migrationManager.ApplyDownMigrations(descriptor.PluginType.Assembly);
                await pluginService.SetInstalledVersionAsync(descriptor.SystemName, null);
            }

            return true;
        }

        if (installedVersion == null)
        {
            await plugin.InstallAsync();
        }
        else if (installedVersion != descriptor.Version)
        {
            migrationManager.ApplyUpMigrations(descriptor.PluginType.Assembly, MigrationProcessType.Update);
            await plugin.UpdateAsync(installedVersion, descriptor.Version);
        }

        await pluginService.SetInstalledVersionAsync(descriptor.SystemName, descriptor.Version);
        return false;
    }

    /// <summary>
    /// One store, one published English language, one administrator and the primary currency.
    /// </summary>
    private static async Task SeedAsync(IServiceProvider services, IConfiguration configuration)
    {
        await services.GetRequiredService<IRepository<Store>>().InsertAsync(new Store
        {
            Name = configuration["Store:Name"],
            Url = configuration["Store:Url"]
        });

        var language = new Language { LanguageCulture = "en-US", UniqueSeoCode = "en", Published = true, DisplayOrder = 1 };
        await services.GetRequiredService<IRepository<Language>>().InsertAsync(language);
        var resourceRepository = services.GetRequiredService<IRepository<LocaleStringResource>>();
        foreach (var (name, value) in _platformResources)
            await resourceRepository.InsertAsync(new LocaleStringResource { LanguageId = language.Id, ResourceName = name, ResourceValue = value });

        var role = new CustomerRole { SystemName = NopCustomerDefaults.AdministratorsRoleName, Active = true };
        await services.GetRequiredService<IRepository<CustomerRole>>().InsertAsync(role);
        var admin = new Customer
        {
            Email = "admin@yourstore.com",
            FirstName = "John",
            LastName = "Smith",
            Active = true,
            CreatedOnUtc = DateTime.UtcNow,
            LastActivityDateUtc = DateTime.UtcNow,
            RegisteredInStoreId = 1
        };
        await services.GetRequiredService<IRepository<Customer>>().InsertAsync(admin);
        await services.GetRequiredService<IRepository<CustomerCustomerRoleMapping>>()
            .InsertAsync(new CustomerCustomerRoleMapping { CustomerId = admin.Id, CustomerRoleId = role.Id });

        var currency = new Currency { CurrencyCode = "USD", DisplayLocale = "en-US" };
        await services.GetRequiredService<IRepository<Currency>>().InsertAsync(currency);
        await services.GetRequiredService<ISettingService>().SaveSettingAsync(new CurrencySettings { PrimaryStoreCurrencyId = currency.Id });
    }
}
