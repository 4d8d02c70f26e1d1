// Stands in for the shop platform's services that the plugin calls: schedule tasks, permissions, notifications,
// events, dates, prices, customers, currencies and stores.
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using LinqToDB;
using LinqToDB.Async;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Core.Domain.Security;
using Nop.Core.Domain.Stores;
using Nop.Core.Infrastructure;
using Nop.Data;

namespace Nop.Services.ScheduleTasks
{
    /// <summary>
    /// A task the scheduler runs.
    /// </summary>
    public interface IScheduleTask
    {
        Task ExecuteAsync();
    }

    /// <summary>
    /// ScheduleTask rows.
    /// </summary>
    public interface IScheduleTaskService
    {
        Task<ScheduleTask> GetTaskByTypeAsync(string type);

        Task<IList<ScheduleTask>> GetAllTasksAsync();

        Task InsertTaskAsync(ScheduleTask task);

        Task DeleteTaskAsync(ScheduleTask task);
    }

    public class ScheduleTaskService : IScheduleTaskService
    {
        private readonly IRepository<ScheduleTask> _taskRepository;

        public ScheduleTaskService(IRepository<ScheduleTask> taskRepository)
        {
            _taskRepository = taskRepository;
        }

        public Task<ScheduleTask> GetTaskByTypeAsync(string type)
            => _taskRepository.Table.FirstOrDefaultAsync(task => task.Type == type);

        public async Task<IList<ScheduleTask>> GetAllTasksAsync() => await _taskRepository.Table.ToListAsync();

        public Task InsertTaskAsync(ScheduleTask task) => _taskRepository.InsertAsync(task);

        public Task DeleteTaskAsync(ScheduleTask task) => _taskRepository.DeleteAsync(task);
    }
}

namespace Nop.Services.Security
{
    /// <summary>
    /// A permission and the roles that get it on install.
    /// </summary>
    public class PermissionConfig
    {
        public PermissionConfig(string name, string systemName, string category, params string[] defaultCustomerRoles)
        {
            Name = name;
            SystemName = systemName;
            Category = category;
            DefaultCustomerRoles = defaultCustomerRoles;
        }

        public string Name { get; }
        public string SystemName { get; }
        public string Category { get; }
        public string[] DefaultCustomerRoles { get; }
    }

    /// <summary>
    /// A set of permissions that the platform finds and installs.
    /// </summary>
    public interface IPermissionConfigManager
    {
        IList<PermissionConfig> AllConfigs { get; }
    }

    /// <summary>
    /// Permission records and checks.
    /// </summary>
    public interface IPermissionService
    {
        Task InsertPermissionsAsync();

        Task DeletePermissionAsync(string permissionSystemName);

        Task<bool> AuthorizeAsync(string permissionSystemName);
    }

    public class PermissionService : IPermissionService
    {
        private readonly IRepository<PermissionRecord> _permissionRepository;
        private readonly IRepository<PermissionRecordCustomerRoleMapping> _mappingRepository;
        private readonly IRepository<CustomerRole> _roleRepository;
        private readonly IRepository<CustomerCustomerRoleMapping> _customerRoleRepository;
        private readonly IWorkContext _workContext;

        public PermissionService(IRepository<PermissionRecord> permissionRepository,
            IRepository<PermissionRecordCustomerRoleMapping> mappingRepository,
            IRepository<CustomerRole> roleRepository,
            IRepository<CustomerCustomerRoleMapping> customerRoleRepository,
            IWorkContext workContext)
        {
            _permissionRepository = permissionRepository;
            _mappingRepository = mappingRepository;
            _roleRepository = roleRepository;
            _customerRoleRepository = customerRoleRepository;
            _workContext = workContext;
        }

        /// <summary>
        /// Stores every permission of each <see cref="IPermissionConfigManager"/> in the loaded assemblies that is
        /// not stored yet, granted to its default roles.
        /// </summary>
        public async Task InsertPermissionsAsync()
        {
            var managers = NopTypeFinder.FindClassesOf(typeof(IPermissionConfigManager));

            foreach (var config in managers.SelectMany(type => ((IPermissionConfigManager)Activator.CreateInstance(type)).AllConfigs))
            {
                if (await _permissionRepository.Table.AnyAsync(permission => permission.SystemName == config.SystemName))
                    continue;

                var permission = new PermissionRecord { Name = config.Name, SystemName = config.SystemName, Category = config.Category };
                await _permissionRepository.InsertAsync(permission);

                foreach (var role in await _roleRepository.Table.Where(role => config.DefaultCustomerRoles.Contains(role.SystemName)).ToListAsync())
                    await _mappingRepository.InsertAsync(new PermissionRecordCustomerRoleMapping { PermissionRecordId = permission.Id, CustomerRoleId = role.Id });
            }
        }

        public async Task DeletePermissionAsync(string permissionSystemName)
        {
            var permission = await _permissionRepository.Table.FirstOrDefaultAsync(p => p.SystemName == permissionSystemName);
            if (permission == null)
                return;

            await _mappingRepository.Table.Where(mapping => mapping.PermissionRecordId == permission.Id).DeleteAsync();
            await _permissionRepository.DeleteAsync(permission);
        }

        /// <summary>
        /// Whether one of the current customer's active roles holds the permission.
        /// </summary>
        public async Task<bool> AuthorizeAsync(string permissionSystemName)
        {
            var customer = await _workContext.GetCurrentCustomerAsync();
            if (customer == null)
                return false;

            return await (from permission in _permissionRepository.Table
                          join mapping in _mappingRepository.Table on permission.Id equals mapping.PermissionRecordId
                          join role in _roleRepository.Table on mapping.CustomerRoleId equals role.Id
                          join customerRole in _customerRoleRepository.Table on role.Id equals customerRole.CustomerRoleId
                          where permission.SystemName == permissionSystemName && role.Active && customerRole.CustomerId == customer.Id
                          select permission.Id).AnyAsync();
        }
    }
}

namespace Nop.Services.Messages
{
    /// <summary>
    /// A message shown on the next page.
    /// </summary>
    public record NotifyData(string Type, string Message);

    /// <summary>
    /// Messages for the admin.
    /// </summary>
    public interface INotificationService
    {
        void SuccessNotification(string message);

        void WarningNotification(string message);

        void ErrorNotification(string message);
    }

    /// <summary>
    /// Keeps the messages in TempData until a page shows them.
    /// </summary>
    public class NotificationService : INotificationService
    {
        public const string TempDataKey = "nop.notifications";

        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly ITempDataDictionaryFactory _tempDataDictionaryFactory;

        public NotificationService(IHttpContextAccessor httpContextAccessor, ITempDataDictionaryFactory tempDataDictionaryFactory)
        {
            _httpContextAccessor = httpContextAccessor;
            _tempDataDictionaryFactory = tempDataDictionaryFactory;
        }

        /// <summary>
        /// Takes the messages stored so far out of TempData.
        /// </summary>
        public static IList<NotifyData> Take(ITempDataDictionary tempData)
            => tempData[TempDataKey] is string json ? JsonSerializer.Deserialize<List<NotifyData>>(json) : new List<NotifyData>();

        private void Add(string type, string message)
        {
            var context = _httpContextAccessor.HttpContext;
            if (context == null)
                return;

            var tempData = _tempDataDictionaryFactory.GetTempData(context);
            var messages = Take(tempData);
            messages.Add(new NotifyData(type, message));
            tempData[TempDataKey] = JsonSerializer.Serialize(messages);
        }

        /// <summary>
        /// These methods take no encode flag and keep the message as given. The platform's
        /// notification methods HTML-encode the message unless told not to.
        /// </summary>
        public void SuccessNotification(string message) => Add("success", message);

        public void WarningNotification(string message) => Add("warning", message);

        public void ErrorNotification(string message) => Add("error", message);
    }
}

namespace Nop.Services.Events
{
    /// <summary>
    /// Handles one kind of event.
    /// </summary>
    public interface IConsumer<T>
    {
        Task HandleEventAsync(T eventMessage);
    }

    /// <summary>
    /// Hands an event to every registered consumer.
    /// </summary>
    public interface IEventPublisher
    {
        Task PublishAsync<TEvent>(TEvent @event);
    }

    public class EventPublisher : IEventPublisher
    {
        private readonly IServiceProvider _serviceProvider;

        public EventPublisher(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        public async Task PublishAsync<TEvent>(TEvent @event)
        {
            // An exception from a consumer ends the loop and reaches the caller, so later
            // consumers don't run. The platform's publisher logs each consumer's exception and
            // goes on to the next one.
            foreach (var consumer in _serviceProvider.GetServices<IConsumer<TEvent>>())
                await consumer.HandleEventAsync(@event);
        }
    }
}

namespace Nop.Services.Helpers
{
    /// <summary>
    /// Date conversions for the viewing user.
    /// </summary>
    public interface IDateTimeHelper
    {
        Task<DateTime> ConvertToUserTimeAsync(DateTime dt, DateTimeKind sourceDateTimeKind);
    }

    /// <summary>
    /// Converts to the server's time zone, which every user has here.
    /// </summary>
    public class DateTimeHelper : IDateTimeHelper
    {
        public Task<DateTime> ConvertToUserTimeAsync(DateTime dt, DateTimeKind sourceDateTimeKind)
        {
            dt = DateTime.SpecifyKind(dt, sourceDateTimeKind);
            // Converts to the server's time zone for every user and returns local times unchanged.
            // The platform converts to the current customer's time zone, or to the store's default
            // zone.
            return Task.FromResult(sourceDateTimeKind == DateTimeKind.Local ? dt : TimeZoneInfo.ConvertTimeFromUtc(dt.ToUniversalTime(), TimeZoneInfo.Local));
        }
    }
}

namespace Nop.Services.Catalog
{
    /// <summary>
    /// Price formatting.
    /// </summary>
    public interface IPriceFormatter
    {
        Task<string> FormatPriceAsync(decimal price, bool showCurrency, Currency targetCurrency, int languageId, bool priceIncludesTax, bool showTax);
    }

    /// <summary>
    /// Formats with the currency's custom format, else its display locale, else the amount and its code.
    /// </summary>
    public class PriceFormatter : IPriceFormatter
    {
        /// <summary>
        /// Ignores showCurrency, languageId, priceIncludesTax and showTax. The platform's formatter
        /// adds an including-tax or excluding-tax label to the text when showTax is set.
        /// </summary>
        public Task<string> FormatPriceAsync(decimal price, bool showCurrency, Currency targetCurrency, int languageId, bool priceIncludesTax, bool showTax)
        {
            string result;
            if (!string.IsNullOrEmpty(targetCurrency.CustomFormatting))
                result = price.ToString(targetCurrency.CustomFormatting, CultureInfo.InvariantCulture);
            else if (!string.IsNullOrEmpty(targetCurrency.DisplayLocale))
                result = price.ToString("C", new CultureInfo(targetCurrency.DisplayLocale));
            else
                result = $"{price.ToString("N", CultureInfo.InvariantCulture)} ({targetCurrency.CurrencyCode})";

            return Task.FromResult(result);
        }
    }
}

namespace Nop.Services.Customers
{
    /// <summary>
    /// Customers.
    /// </summary>
    public interface ICustomerService
    {
        Task<Customer> GetCustomerByIdAsync(int customerId);

        Task<string> GetCustomerFullNameAsync(Customer customer);
    }

    public class CustomerService : ICustomerService
    {
        private readonly IRepository<Customer> _customerRepository;

        public CustomerService(IRepository<Customer> customerRepository)
        {
            _customerRepository = customerRepository;
        }

        public Task<Customer> GetCustomerByIdAsync(int customerId) => _customerRepository.GetByIdAsync(customerId);

        public Task<string> GetCustomerFullNameAsync(Customer customer)
            => Task.FromResult($"{customer.FirstName} {customer.LastName}".Trim());
    }
}

namespace Nop.Services.Directory
{
    /// <summary>
    /// Currencies.
    /// </summary>
    public interface ICurrencyService
    {
        Task<Currency> GetCurrencyByIdAsync(int currencyId);
    }

    public class CurrencyService : ICurrencyService
    {
        private readonly IRepository<Currency> _currencyRepository;

        public CurrencyService(IRepository<Currency> currencyRepository)
        {
            _currencyRepository = currencyRepository;
        }

        public Task<Currency> GetCurrencyByIdAsync(int currencyId) => _currencyRepository.GetByIdAsync(currencyId);
    }
}

namespace Nop.Services.Stores
{
    /// <summary>
    /// Stores.
    /// </summary>
    public interface IStoreService
    {
        Task<Store> GetStoreByIdAsync(int storeId);

        Task<IList<Store>> GetAllStoresAsync();
    }

    public class StoreService : IStoreService
    {
        private readonly IRepository<Store> _storeRepository;

        public StoreService(IRepository<Store> storeRepository)
        {
            _storeRepository = storeRepository;
        }

        public Task<Store> GetStoreByIdAsync(int storeId) => _storeRepository.GetByIdAsync(storeId);

        /// <summary>
        /// Orders by id alone. The platform's service orders stores by display order first, then by
        /// id.
        /// </summary>
        public async Task<IList<Store>> GetAllStoresAsync() => await _storeRepository.Table.OrderBy(store => store.Id).ToListAsync();
    }
}
