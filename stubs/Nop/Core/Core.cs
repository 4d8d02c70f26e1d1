// Stands in for the shop platform's Nop.Core assembly: only the types and members the plugin calls.
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Stores;

namespace Nop.Core
{
    /// <summary>
    /// Base class for every entity: an identity key named Id.
    /// </summary>
    public abstract class BaseEntity
    {
        public int Id { get; set; }
    }

    /// <summary>
    /// An entity that is only flagged when deleted.
    /// </summary>
    public interface ISoftDeletedEntity
    {
        bool Deleted { get; set; }
    }

    /// <summary>
    /// One page of items with the total count of the whole query.
    /// </summary>
    public interface IPagedList<T> : IList<T>
    {
        int TotalCount { get; }
    }

    /// <summary>
    /// A page of items already loaded.
    /// </summary>
    public class PagedList<T> : List<T>, IPagedList<T>
    {
        public PagedList(IList<T> items, int totalCount)
        {
            AddRange(items);
            TotalCount = totalCount;
        }

        public int TotalCount { get; }
    }

    /// <summary>
    /// The signed-in customer and the working language.
    /// </summary>
    public interface IWorkContext
    {
        Task<Customer> GetCurrentCustomerAsync();
        Task<Language> GetWorkingLanguageAsync();
    }

    /// <summary>
    /// The current store and the store scope an admin configures.
    /// </summary>
    public interface IStoreContext
    {
        Task<Store> GetCurrentStoreAsync();
        Task<int> GetActiveStoreScopeConfigurationAsync();
    }

    /// <summary>
    /// Request helpers.
    /// </summary>
    public interface IWebHelper
    {
        /// <summary>
        /// The store's base address, ending with a slash.
        /// </summary>
        string GetStoreLocation(bool? useSsl = null);
    }

    /// <summary>
    /// Content types.
    /// </summary>
    public static class MimeTypes
    {
        public const string TextCsv = "text/csv";
        public const string TextXlsx = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
    }

    /// <summary>
    /// Async projection over a loaded sequence.
    /// </summary>
    public static class AsyncEnumerableExtensions
    {
        public static async IAsyncEnumerable<TResult> SelectAwait<TSource, TResult>(this IEnumerable<TSource> source,
            Func<TSource, ValueTask<TResult>> selector)
        {
            foreach (var item in source)
                yield return await selector(item);
        }
    }
}

namespace Nop.Core.Configuration
{
    /// <summary>
    /// Marks a class whose properties are stored as settings.
    /// </summary>
    public interface ISettings
    {
    }
}

namespace Nop.Core.Infrastructure
{
    using System.Reflection;
    using Microsoft.AspNetCore.Builder;
    using Microsoft.Extensions.Configuration;
    using Microsoft.Extensions.DependencyInjection;

    /// <summary>
    /// Finds classes in the platform's assembly and in every loaded assembly that references it (the plugins);
    /// each assembly is read once.
    /// </summary>
    public static class NopTypeFinder
    {
        private static readonly Dictionary<Assembly, Type[]> _types = new();

        public static IList<Type> FindClassesOf(Type baseType)
        {
            lock (_types)
            {
                foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies().Where(assembly => !assembly.IsDynamic && !_types.ContainsKey(assembly)))
                {
                    var isNop = assembly == typeof(NopTypeFinder).Assembly || assembly.GetReferencedAssemblies().Any(name => name.Name == "Nop");
                    try
                    {
                        _types[assembly] = isNop ? assembly.GetTypes() : [];
                    }
                    catch (ReflectionTypeLoadException exception)
                    {
                        _types[assembly] = exception.Types.Where(type => type != null).ToArray();
                    }
                }

                return _types.Values.SelectMany(types => types)
                    .Where(type => type.IsClass && !type.IsAbstract && baseType.IsAssignableFrom(type))
                    .ToList();
            }
        }
    }

    /// <summary>
    /// A plugin's hook into the application's start.
    /// </summary>
    public interface INopStartup
    {
        void ConfigureServices(IServiceCollection services, IConfiguration configuration);
        void Configure(IApplicationBuilder application);
        int Order { get; }
    }
}
