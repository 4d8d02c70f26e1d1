// Stands in for the shop platform's setting service: settings stored per store, falling back to store 0.
using System.ComponentModel;
using System.Linq.Expressions;
using System.Reflection;
using LinqToDB;
using LinqToDB.Async;
using Nop.Core.Configuration;
using Nop.Core.Domain.Configuration;
using Nop.Data;

namespace Nop.Services.Configuration;

/// <summary>
/// Reads and writes settings.
/// </summary>
public interface ISettingService
{
    Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new();

    Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new();

    Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true)
        where T : ISettings, new();

    Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector,
        bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new();

    Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0)
        where T : ISettings, new();

    Task DeleteSettingAsync<T>() where T : ISettings, new();

    Task<string> GetSettingByKeyAsync(string key, int storeId = 0);

    Task SetSettingAsync(string key, string value, int storeId = 0);

    Task ClearCacheAsync();
}

/// <summary>
/// Settings as Setting rows named "{class}.{property}" in lower case; nothing is cached, so a read always
/// sees the last write.
/// </summary>
public class SettingService : ISettingService
{
    private readonly IRepository<Setting> _settingRepository;

    public SettingService(IRepository<Setting> settingRepository)
    {
        _settingRepository = settingRepository;
    }

    private static string Prefix<T>() => $"{typeof(T).Name}.".ToLowerInvariant();

    private static string Key<T>(string propertyName) => Prefix<T>() + propertyName.ToLowerInvariant();

    private static string Key<T, TPropType>(Expression<Func<T, TPropType>> keySelector)
        => Key<T>(((MemberExpression)keySelector.Body).Member.Name);

    private static IEnumerable<PropertyInfo> Properties<T>()
        => typeof(T).GetProperties().Where(property => property.CanRead && property.CanWrite);

    private Task<Setting> FindAsync(string key, int storeId)
        => _settingRepository.Table.FirstOrDefaultAsync(setting => setting.Name == key && setting.StoreId == storeId);

    public async Task<string> GetSettingByKeyAsync(string key, int storeId = 0)
    {
        key = key.ToLowerInvariant();
        var setting = await FindAsync(key, storeId);
        // This always falls back to the store 0 value when the store has none. The platform's
        // method does so only when asked to load the shared value.
        if (setting == null && storeId > 0)
            setting = await FindAsync(key, 0);
        return setting?.Value;
    }

    public async Task SetSettingAsync(string key, string value, int storeId = 0)
    {
        key = key.ToLowerInvariant();
        var setting = await FindAsync(key, storeId);
        if (setting == null)
        {
            await _settingRepository.InsertAsync(new Setting { Name = key, Value = value ?? string.Empty, StoreId = storeId });
            return;
        }

        setting.Value = value ?? string.Empty;
        await _settingRepository.UpdateAsync(setting);
    }

    public async Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new()
    {
        // One read of the class's rows for the store and for store 0; the store's own value wins.
        var prefix = Prefix<T>();
        var rows = await _settingRepository.Table
            .Where(setting => setting.Name.StartsWith(prefix) && (setting.StoreId == storeId || setting.StoreId == 0))
            .ToListAsync();

        var settings = new T();
        foreach (var property in Properties<T>())
        {
            var key = Key<T>(property.Name);
            var value = (rows.FirstOrDefault(setting => setting.Name == key && setting.StoreId == storeId)
                ?? rows.FirstOrDefault(setting => setting.Name == key && setting.StoreId == 0))?.Value;
            if (value == null)
                continue;

            var converter = TypeDescriptor.GetConverter(property.PropertyType);
            if (converter.IsValid(value))
                property.SetValue(settings, converter.ConvertFromInvariantString(value));
        }

        return settings;
    }

    private static string ValueOf<T>(T settings, string propertyName)
    {
        var property = typeof(T).GetProperty(propertyName)!;
        return TypeDescriptor.GetConverter(property.PropertyType).ConvertToInvariantString(property.GetValue(settings));
    }

    public async Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new()
    {
        foreach (var property in Properties<T>())
            await SetSettingAsync(Key<T>(property.Name), ValueOf(settings, property.Name), storeId);
    }

    /// <summary>
    /// The clearCache argument is ignored because this service keeps no cache. The platform's
    /// service clears its setting cache after the save when clearCache is true.
    /// </summary>
    public Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true)
        where T : ISettings, new()
        => SetSettingAsync(Key(keySelector), ValueOf(settings, ((MemberExpression)keySelector.Body).Member.Name), storeId);

    /// <summary>
    /// Writes the value for the store when overridden (or for store 0), and removes the store's own value
    /// otherwise, so the store falls back to store 0.
    /// </summary>
    public async Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector,
        bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new()
    {
        if (overrideForStore || storeId == 0)
        {
            await SaveSettingAsync(settings, keySelector, storeId, clearCache);
            return;
        }

        var setting = await FindAsync(Key(keySelector), storeId);
        if (setting != null)
            await _settingRepository.DeleteAsync(setting);
    }

    public async Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0)
        where T : ISettings, new()
        => await FindAsync(Key(keySelector), storeId) != null;

    public async Task DeleteSettingAsync<T>() where T : ISettings, new()
    {
        var prefix = Prefix<T>();
        foreach (var setting in await _settingRepository.Table.Where(setting => setting.Name.StartsWith(prefix)).ToListAsync())
            await _settingRepository.DeleteAsync(setting);
    }

    /// <summary>
    /// Does nothing here. The platform's service drops its cached settings, so later reads go back
    /// to the database.
    /// </summary>
    public Task ClearCacheAsync() => Task.CompletedTask;
}
