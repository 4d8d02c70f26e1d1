// Stands in for the shop platform's localization, languages and log.
using LinqToDB;
using LinqToDB.Async;
using Nop.Core;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Logging;
using Nop.Data;

namespace Nop.Services.Localization
{
    /// <summary>
    /// Resource texts per language.
    /// </summary>
    public interface ILocalizationService
    {
        Task<string> GetResourceAsync(string resourceKey);

        Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources, int? languageId = null);

        Task DeleteLocaleResourcesAsync(string resourceNamePrefix);
    }

    /// <summary>
    /// Resource texts from LocaleStringResource rows; a key with no row comes back as the key.
    /// </summary>
    public class LocalizationService : ILocalizationService
    {
        private readonly IRepository<Language> _languageRepository;
        private readonly IRepository<LocaleStringResource> _resourceRepository;
        private readonly IWorkContext _workContext;

        public LocalizationService(IRepository<Language> languageRepository,
            IRepository<LocaleStringResource> resourceRepository,
            IWorkContext workContext)
        {
            _languageRepository = languageRepository;
            _resourceRepository = resourceRepository;
            _workContext = workContext;
        }

        public async Task<string> GetResourceAsync(string resourceKey)
        {
            var language = await _workContext.GetWorkingLanguageAsync();
            var name = (resourceKey ?? string.Empty).Trim().ToLowerInvariant();
            var resource = language == null
                ? null
                : await _resourceRepository.Table.FirstOrDefaultAsync(r => r.LanguageId == language.Id && r.ResourceName.ToLower() == name);

            return resource?.ResourceValue ?? resourceKey;
        }

        public async Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources, int? languageId = null)
        {
            var languageIds = languageId.HasValue
                ? new List<int> { languageId.Value }
                : await _languageRepository.Table.Select(language => language.Id).ToListAsync();

            foreach (var id in languageIds)
            {
                var existing = (await _resourceRepository.Table.Where(r => r.LanguageId == id).ToListAsync())
                    .GroupBy(r => r.ResourceName.ToLowerInvariant())
                    .ToDictionary(group => group.Key, group => group.First());

                foreach (var (name, value) in resources)
                {
                    if (existing.TryGetValue(name.ToLowerInvariant(), out var resource))
                    {
                        resource.ResourceValue = value;
                        await _resourceRepository.UpdateAsync(resource);
                    }
                    else
                    {
                        // Stores the name as given, keeping its case, and reads match it
                        // regardless of case. The platform's service stores resource names trimmed
                        // and in lower case.
                        await _resourceRepository.InsertAsync(new LocaleStringResource { LanguageId = id, ResourceName = name, ResourceValue = value });
                    }
                }
            }
        }

        public async Task DeleteLocaleResourcesAsync(string resourceNamePrefix)
        {
            var prefix = resourceNamePrefix.ToLowerInvariant();
            await _resourceRepository.Table
                .Where(r => r.ResourceName.ToLower().StartsWith(prefix))
                .DeleteAsync();
        }
    }

    /// <summary>
    /// Installed languages.
    /// </summary>
    public interface ILanguageService
    {
        Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false);
    }

    public class LanguageService : ILanguageService
    {
        private readonly IRepository<Language> _languageRepository;

        public LanguageService(IRepository<Language> languageRepository)
        {
            _languageRepository = languageRepository;
        }

        /// <summary>
        /// Published languages, or all of them with showHidden, in display order.
        /// </summary>
        public async Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false)
            => await _languageRepository.Table
                .Where(language => showHidden || language.Published)
                .OrderBy(language => language.DisplayOrder).ThenBy(language => language.Id)
                .ToListAsync();
    }
}

namespace Nop.Services.Logging
{
    /// <summary>
    /// The application log.
    /// </summary>
    public interface ILogger
    {
        Task WarningAsync(string message, Exception exception = null);

        Task ErrorAsync(string message, Exception exception = null);
    }

    /// <summary>
    /// Writes Log rows.
    /// </summary>
    public class DefaultLogger : ILogger
    {
        private readonly IRepository<Log> _logRepository;

        public DefaultLogger(IRepository<Log> logRepository)
        {
            _logRepository = logRepository;
        }

        /// <summary>
        /// Records only the level, the messages and the time. The platform's logger also records
        /// the customer, the IP address and the page and referrer URLs of the request.
        /// </summary>
        private Task InsertAsync(LogLevel level, string message, Exception exception)
            => _logRepository.InsertAsync(new Log
            {
                LogLevelId = (int)level,
                ShortMessage = message,
                FullMessage = exception?.ToString() ?? string.Empty,
                CreatedOnUtc = DateTime.UtcNow
            });

        public Task WarningAsync(string message, Exception exception = null)
            => InsertAsync(LogLevel.Warning, message, exception);

        public Task ErrorAsync(string message, Exception exception = null)
            => InsertAsync(LogLevel.Error, message, exception);
    }
}
