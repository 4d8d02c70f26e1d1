// Stands in for the shop platform's request contexts: the signed-in administrator, the working language, the
// current store, the admin's store scope and the store's address.
using LinqToDB;
using LinqToDB.Async;
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Stores;
using Nop.Data;

namespace Nop.Web.Framework;

/// <summary>
/// There is no sign-in: the first active administrator is the customer of every request.
/// </summary>
public class WebWorkContext(IRepository<Customer> customerRepository, IRepository<CustomerRole> roleRepository,
    IRepository<CustomerCustomerRoleMapping> customerRoleRepository, IRepository<Language> languageRepository) : IWorkContext
{
    private Customer _customer;
    private Language _language;

    public async Task<Customer> GetCurrentCustomerAsync()
        => _customer ??= await (from customer in customerRepository.Table
                                join customerRole in customerRoleRepository.Table on customer.Id equals customerRole.CustomerId
                                join role in roleRepository.Table on customerRole.CustomerRoleId equals role.Id
                                where role.SystemName == NopCustomerDefaults.AdministratorsRoleName && customer.Active && !customer.Deleted
                                orderby customer.Id
                                select customer).FirstOrDefaultAsync();

    /// <summary>
    /// The first published language.
    /// </summary>
    public async Task<Language> GetWorkingLanguageAsync()
        => _language ??= await languageRepository.Table.Where(language => language.Published)
            .OrderBy(language => language.DisplayOrder).ThenBy(language => language.Id).FirstOrDefaultAsync();
}

/// <summary>
/// The store whose host the request names (else the first store), and the store scope the admin picked.
/// </summary>
public class WebStoreContext(IHttpContextAccessor httpContextAccessor, IRepository<Store> storeRepository) : IStoreContext
{
    /// <summary>
    /// The cookie that holds the admin's store scope.
    /// </summary>
    public const string StoreScopeCookie = "nop.storescope";

    public async Task<Store> GetCurrentStoreAsync()
    {
        var stores = await storeRepository.Table.OrderBy(store => store.Id).ToListAsync();
        var host = httpContextAccessor.HttpContext?.Request.Host.Host;
        return stores.FirstOrDefault(store => host != null && store.Url != null
                   && Uri.TryCreate(store.Url, UriKind.Absolute, out var url) && url.Host.Equals(host, StringComparison.OrdinalIgnoreCase))
               ?? stores.FirstOrDefault();
    }

    /// <summary>
    /// 0 (all stores) on a single-store install; else the store picked in the admin layout, if it exists.
    /// </summary>
    public async Task<int> GetActiveStoreScopeConfigurationAsync()
    {
        if (await storeRepository.Table.CountAsync() < 2)
            return 0;

        var cookie = httpContextAccessor.HttpContext?.Request.Cookies[StoreScopeCookie];
        return int.TryParse(cookie, out var storeId) && await storeRepository.Table.AnyAsync(store => store.Id == storeId)
            ? storeId
            : 0;
    }
}

/// <summary>
/// The store's address from the request, or from the first store's Url outside a request.
/// </summary>
public class WebHelper(IHttpContextAccessor httpContextAccessor, IRepository<Store> storeRepository) : IWebHelper
{
    public string GetStoreLocation(bool? useSsl = null)
    {
        var request = httpContextAccessor.HttpContext?.Request;
        var location = request != null
            ? $"{request.Scheme}://{request.Host}{request.PathBase}"
            : storeRepository.Table.OrderBy(store => store.Id).Select(store => store.Url).FirstOrDefault() ?? string.Empty;

        return location.EndsWith('/') ? location : location + "/";
    }
}
