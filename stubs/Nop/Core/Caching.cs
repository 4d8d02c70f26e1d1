// Stands in for the shop platform's cache manager: a memory cache that can drop keys by prefix.
using System.Collections.Concurrent;
using Microsoft.Extensions.Caching.Memory;

namespace Nop.Core.Caching;

/// <summary>
/// A cache key and how long its entry lives.
/// </summary>
public class CacheKey
{
    public CacheKey(string key)
    {
        Key = key;
    }

    public string Key { get; }

    public int CacheTime { get; set; } = 60;
}

/// <summary>
/// The application-wide cache.
/// </summary>
public interface IStaticCacheManager
{
    CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey);

    Task<T> GetAsync<T>(CacheKey key, Func<Task<T>> acquire);

    Task RemoveByPrefixAsync(string prefix);
}

/// <summary>
/// Memory cache that tracks its keys so that a prefix can be removed.
/// </summary>
public class MemoryCacheManager : IStaticCacheManager
{
    private readonly IMemoryCache _memoryCache;
    private readonly ConcurrentDictionary<string, byte> _keys = new();

    public MemoryCacheManager(IMemoryCache memoryCache)
    {
        _memoryCache = memoryCache;
    }

    public CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey)
        => new(cacheKey.Key.ToLowerInvariant()) { CacheTime = cacheKey.CacheTime };

    public async Task<T> GetAsync<T>(CacheKey key, Func<Task<T>> acquire)
    {
        if (_memoryCache.TryGetValue(key.Key, out T value))
            return value;

        value = await acquire();
        _memoryCache.Set(key.Key, value, TimeSpan.FromMinutes(key.CacheTime));
        _keys[key.Key] = 0;
        return value;
    }

    public Task RemoveByPrefixAsync(string prefix)
    {
        var keyPrefix = prefix.ToLowerInvariant();
        foreach (var key in _keys.Keys.Where(key => key.StartsWith(keyPrefix, StringComparison.Ordinal)))
        {
            _memoryCache.Remove(key);
            _keys.TryRemove(key, out _);
        }

        return Task.CompletedTask;
    }
}
