// Stands in for the shop platform's plugin services: the descriptor comes from the plugin's plugin.json and the
// installed version is kept as a setting.
using System.Reflection;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Nop.Services.Configuration;

namespace Nop.Services.Plugins
{
    /// <summary>
    /// A plugin's lifecycle.
    /// </summary>
    public interface IPlugin
    {
        string GetConfigurationPageUrl();

        Task InstallAsync();

        Task UninstallAsync();

        Task UpdateAsync(string currentVersion, string targetVersion);
    }

    /// <summary>
    /// A plugin with nothing to do by default.
    /// </summary>
    public abstract class BasePlugin : IPlugin
    {
        public virtual string GetConfigurationPageUrl() => null;

        public virtual Task InstallAsync() => Task.CompletedTask;

        public virtual Task UninstallAsync() => Task.CompletedTask;

        public virtual Task UpdateAsync(string currentVersion, string targetVersion) => Task.CompletedTask;
    }

    /// <summary>
    /// The plugin.json descriptor.
    /// </summary>
    public class PluginDescriptor
    {
        public string SystemName { get; set; }
        public string Version { get; set; }
        public string FileName { get; set; }

        /// <summary>
        /// The plugin class in the assembly named by FileName.
        /// </summary>
        public Type PluginType => _pluginType ??= Assembly.Load(Path.GetFileNameWithoutExtension(FileName)).GetTypes()
            .First(type => typeof(IPlugin).IsAssignableFrom(type) && !type.IsAbstract);

        private Type _pluginType;
    }

    /// <summary>
    /// Plugin descriptors and their installed state.
    /// </summary>
    public interface IPluginService
    {
        /// <summary>
        /// The descriptor of an installed plugin, else null.
        /// </summary>
        Task<PluginDescriptor> GetPluginDescriptorBySystemNameAsync<TPlugin>(string systemName) where TPlugin : class, IPlugin;

        Task<string> GetInstalledVersionAsync(string systemName);

        Task SetInstalledVersionAsync(string systemName, string version);
    }

    public class PluginService : IPluginService
    {
        /// <summary>
        /// The plugin.json beside the application, read once.
        /// </summary>
        private static readonly Lazy<PluginDescriptor> _descriptor = new(() =>
            JsonSerializer.Deserialize<PluginDescriptor>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "plugin.json"))));

        private readonly ISettingService _settingService;

        public PluginService(ISettingService settingService)
        {
            _settingService = settingService;
        }

        private static string InstalledKey(string systemName) => $"plugins.installed.{systemName}";

        public static PluginDescriptor ReadDescriptor() => _descriptor.Value;

        public async Task<string> GetInstalledVersionAsync(string systemName)
        {
            var version = await _settingService.GetSettingByKeyAsync(InstalledKey(systemName));
            return string.IsNullOrEmpty(version) ? null : version;
        }

        public Task SetInstalledVersionAsync(string systemName, string version)
            => _settingService.SetSettingAsync(InstalledKey(systemName), version ?? string.Empty);

        public async Task<PluginDescriptor> GetPluginDescriptorBySystemNameAsync<TPlugin>(string systemName) where TPlugin : class, IPlugin
        {
            var descriptor = ReadDescriptor();
            return string.Equals(descriptor.SystemName, systemName, StringComparison.OrdinalIgnoreCase)
                   && await GetInstalledVersionAsync(systemName) != null
                ? descriptor
                : null;
        }
    }

    /// <summary>
    /// Loads installed plugins.
    /// </summary>
    public interface IPluginManager<TPlugin> where TPlugin : class, IPlugin
    {
        Task<TPlugin> LoadPluginBySystemNameAsync(string systemName);
    }

    public class PluginManager<TPlugin> : IPluginManager<TPlugin> where TPlugin : class, IPlugin
    {
        private readonly IPluginService _pluginService;
        private readonly IServiceProvider _serviceProvider;

        public PluginManager(IPluginService pluginService, IServiceProvider serviceProvider)
        {
            _pluginService = pluginService;
            _serviceProvider = serviceProvider;
        }

        public async Task<TPlugin> LoadPluginBySystemNameAsync(string systemName)
        {
            var descriptor = await _pluginService.GetPluginDescriptorBySystemNameAsync<TPlugin>(systemName);
            return descriptor == null ? null : ActivatorUtilities.CreateInstance(_serviceProvider, descriptor.PluginType) as TPlugin;
        }
    }
}

namespace Nop.Services.Common
{
    using Nop.Services.Plugins;

    /// <summary>
    /// A plugin that is neither a payment, shipping nor widget plugin.
    /// </summary>
    public interface IMiscPlugin : IPlugin
    {
    }
}
