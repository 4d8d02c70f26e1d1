/*
 * Adds a Report Builder group to the admin sidebar whenever the admin menu is built.
 * HandleEventAsync checks that the plugin loads and creates a root node with no URL. It then
 * appends four child links built by BuildChildAsync, whose titles come from localized resources
 * keyed through Resource. The group is added at the end of the menu's top level.
 */
using Nop.Core.Domain.Customers;
using Nop.Services.Events;
using Nop.Services.Localization;
using Nop.Services.Plugins;
using Nop.Web.Framework.Events;
using Nop.Web.Framework.Menu;

namespace Nop.Plugin.Misc.ReportBuilder.Infrastructure;

/// <summary>
/// Registers the admin menu for the plugin. Consumers are DI-discovered automatically, so no
/// separate registration is needed. The whole menu is suppressed when the plugin cannot be loaded.
/// </summary>
public class ReportBuilderMenuEventConsumer : IConsumer<AdminMenuCreatedEvent>
{
    private readonly ILocalizationService _localizationService;
    private readonly IPluginManager<IPlugin> _pluginManager;

    public ReportBuilderMenuEventConsumer(ILocalizationService localizationService,
        IPluginManager<IPlugin> pluginManager)
    {
        _localizationService = localizationService;
        _pluginManager = pluginManager;
    }

    /// <summary>
    /// A child's system name is the shared prefix plus the suffix, so Reports gives
    /// Misc.ReportBuilder.Menu.Reports. The title is looked up through the localization service,
    /// and the URL is built from the controller and action.
    /// </summary>
    private async Task<AdminMenuItem> BuildChildAsync(AdminMenuCreatedEvent eventMessage, string systemNameSuffix,
        string resourceKey, string controller, string action, IList<string> permissions, string iconClass)
    {
        return new AdminMenuItem
        {
            SystemName = $"Misc.ReportBuilder.Menu.{systemNameSuffix}",
            Title = await _localizationService.GetResourceAsync(resourceKey),
            Url = eventMessage.GetMenuItemUrl(controller, action),
            Visible = true,
            IconClass = iconClass,
            PermissionNames = permissions
        };
    }

    /// <summary>
    /// Maps a short key to the full resource name, so Menu.Root becomes
    /// Plugins.Misc.ReportBuilder.Menu.Root.
    /// </summary>
    private static string Resource(string key)
    {
        return $"Plugins.Misc.ReportBuilder.{key}";
    }

    public async Task HandleEventAsync(AdminMenuCreatedEvent eventMessage)
    {
        var pluginDescriptor = await _pluginManager.LoadPluginBySystemNameAsync("Misc.ReportBuilder");
        if (pluginDescriptor is null)
            return;

        var root = new AdminMenuItem
        {
            SystemName = "Misc.ReportBuilder.Menu",
            Title = await _localizationService.GetResourceAsync(Resource("Menu.Root")),
            Visible = true,
            IconClass = "fas fa-table"
        };

        // Getting Started is placed first so onboarding is the plugin's front door.
        root.ChildNodes.Add(await BuildChildAsync(eventMessage, "GettingStarted",
            Resource("Menu.GettingStarted"), "ReportBuilder", "GettingStarted",
            new List<string> { ReportBuilderPermissionConfigManager.RUN_REPORTS, ReportBuilderPermissionConfigManager.MANAGE_REPORTS },
            "fas fa-graduation-cap"));

        // The list and Getting Started links carry both the run and manage permission names. New
        // Report below carries only manage, and Configuration only the configuration permission.
        root.ChildNodes.Add(await BuildChildAsync(eventMessage, "Reports",
            Resource("Menu.Reports"), "ReportBuilder", "List",
            new List<string> { ReportBuilderPermissionConfigManager.RUN_REPORTS, ReportBuilderPermissionConfigManager.MANAGE_REPORTS },
            "fas fa-list"));

        root.ChildNodes.Add(await BuildChildAsync(eventMessage, "NewReport",
            Resource("Menu.NewReport"), "ReportDesigner", "Edit",
            new List<string> { ReportBuilderPermissionConfigManager.MANAGE_REPORTS },
            "fas fa-plus"));

        root.ChildNodes.Add(await BuildChildAsync(eventMessage, "Configuration",
            Resource("Menu.Configuration"), "ReportBuilderConfiguration", "Configure",
            new List<string> { ReportBuilderPermissionConfigManager.CONFIGURATION },
            "fas fa-cog"));

        // The group lands after the entries already in the root's child list, since it is appended
        // to the end.
        eventMessage.RootMenuItem.ChildNodes.Add(root);
    }
}
