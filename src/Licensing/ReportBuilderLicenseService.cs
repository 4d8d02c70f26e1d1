/*
 * Decides whether the report builder is licensed for a store's host and answers the plugin's gate
 * questions from that decision: saving more than one report, using templates and duplicating. A
 * host comes from the store's Url, else its first Hosts entry, else the request's store location,
 * and is normalized before use. The status for a host is built once and cached under a per-host
 * key until InvalidateCache removes every key with the shared prefix. Building a status combines
 * an offline check of the signed license key in settings with an online layer read from a signed
 * server response cached in the same settings. The gate methods and the status builder catch their
 * own exceptions and answer "allowed" rather than blocking.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Plugin.Misc.ReportBuilder.Services;
using Nop.Services.Configuration;
using Nop.Services.Logging;
using Nop.Services.Stores;

namespace Nop.Plugin.Misc.ReportBuilder.Licensing;

public class ReportBuilderLicenseService : IReportBuilderLicenseService
{
    private readonly ILogger _logger;
    private readonly IReportDefinitionService _reportDefinitionService;
    private readonly ISettingService _settingService;
    /// <summary>
    /// Holds the per-host license statuses built by BuildStatusAsync.
    /// </summary>
    private readonly IStaticCacheManager _staticCacheManager;
    private readonly IStoreContext _storeContext;
    private readonly IStoreService _storeService;
    /// <summary>
    /// Supplies the request's store location, the last fallback for a host and the only source for
    /// GetStatusAsync.
    /// </summary>
    private readonly IWebHelper _webHelper;

    public ReportBuilderLicenseService(
        ILogger logger,
        IReportDefinitionService reportDefinitionService,
        ISettingService settingService,
        IStaticCacheManager staticCacheManager,
        IStoreContext storeContext,
        IStoreService storeService,
        IWebHelper webHelper,
        Microsoft.AspNetCore.Hosting.IWebHostEnvironment webHostEnvironment)
    {
        _logger = logger;
        _reportDefinitionService = reportDefinitionService;
        _settingService = settingService;
        _staticCacheManager = staticCacheManager;
        _storeContext = storeContext;
        _storeService = storeService;
        _webHelper = webHelper;
    }

    // ---------------------------------------------------------------- helpers

    private static string NormalizeHost(string value)
    {
        // An empty result never matches a licensed domain in HostMatchesDomain.
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var trimmed = value.Trim().ToLowerInvariant();

        var schemeEnd = trimmed.IndexOf("://", StringComparison.Ordinal);
        if (schemeEnd >= 0)
        {
            trimmed = trimmed[(schemeEnd + 3)..];
        }

        var pathStart = trimmed.IndexOf('/');
        if (pathStart >= 0)
        {
            trimmed = trimmed[..pathStart];
        }

        // The port is cut after the path, so a colon inside a path is already gone by this point.
        var portStart = trimmed.IndexOf(':');
        if (portStart >= 0)
        {
            trimmed = trimmed[..portStart];
        }

        if (trimmed.StartsWith("www.", StringComparison.Ordinal))
        {
            trimmed = trimmed[4..];
        }

        // Dropping a trailing dot makes the fully qualified form "example.com." equal
        // "example.com".
        trimmed = trimmed.TrimEnd('.');

        // Canonicalize IDN hosts to punycode.
        try
        {
            // GetAscii throws on an empty or invalid name, and the catch below keeps the trimmed
            // text in that case.
            trimmed = new System.Globalization.IdnMapping().GetAscii(trimmed);
        }
        catch
        {
            // Already ASCII or malformed - keep the trimmed form.
        }

        return trimmed;
    }

    /// <summary>
    /// Worked example: host "shop.example.com" matches domain "example.com" through the
    /// ".example.com" suffix, while "badexample.com" does not, because the dot forces the match to
    /// start at a label boundary.
    /// </summary>
    private static bool HostMatchesDomain(string host, string domain)
    {
        if (string.IsNullOrEmpty(host) || string.IsNullOrEmpty(domain))
        {
            return false;
        }

        // Exact label-aligned match or subdomain of the licensed domain. Both sides
        // are already lower-cased and www.-stripped.
        return string.Equals(host, domain, StringComparison.Ordinal) ||
               host.EndsWith("." + domain, StringComparison.Ordinal);
    }

    private async Task<int> CountSavedReportsAsync()
    {
        // Page size 1 is enough because only TotalCount is read; deleted reports are counted too,
        // so deleting does not free a trial slot. Seeded templates are not the admin's own reports.
        var page = await _reportDefinitionService.GetAllAsync(excludeTemplates: true, pageIndex: 0, pageSize: 1, includeDeleted: true);
        // TotalCount is the full count of matching rows and does not depend on the page size.
        return page.TotalCount;
    }

    /// <summary>
    /// Never-throw boolean used by the fail-open gate predicates: if anything goes wrong,
    /// allow the action so the site is never hard-gated by a licensing problem.
    /// </summary>
    private async Task<bool> IsLicensedFailOpenAsync(int storeId)
    {
        try
        {
            var host = await ResolveStoreHostAsync(storeId);
            var status = await ResolveStatusForHostAsync(host);
            return status.IsValid;
        }
        catch
        {
            return true;
        }
    }

    // ------------------------------------------------------------- IReportBuilderLicenseService

    public virtual async Task<ReportBuilderLicenseStatus> GetStatusAsync()
    {
        // Uses the request's store location rather than a store record, so its host can differ
        // from the one the gate methods resolve for a storeId; it has no catch of its own.
        var host = NormalizeHost(_webHelper.GetStoreLocation());
        return await ResolveStatusForHostAsync(host);
    }

    /// <inheritdoc />
    public virtual async Task<bool> IsWithinSavedReportLimitAsync(int storeId)
    {
        try
        {
            var host = await ResolveStoreHostAsync(storeId);
            var status = await ResolveStatusForHostAsync(host);
            // A Trial-type, expired or non-matching license is invalid and falls through to the
            // count below.
            if (status.IsValid)
            {
                // Valid signed license: saving is ungated (Trial/Expired do not reach here
                // because they are not valid).
                return true;
            }

            // Without a valid license, saving is allowed only while no report has been saved: a
            // count of 0 gives true and a count of 1 gives false, which is the cap of 1 that
            // GetTrialSavedReportUsageAsync reports.
            return await CountSavedReportsAsync() < 1;
        }
        catch
        {
            // Fail open: never lock an admin out of their own reports.
            return true;
        }
    }

    /// <inheritdoc />
    public virtual async Task<bool> AreTemplatesUnlockedAsync(int storeId)
    {
        // Templates and duplication share one predicate, so a valid license or any evaluation
        // failure unlocks both.
        return await IsLicensedFailOpenAsync(storeId);
    }

    /// <inheritdoc />
    public virtual async Task<bool> CanDuplicateAsync(int storeId)
    {
        return await IsLicensedFailOpenAsync(storeId);
    }

    /// <inheritdoc />
    public virtual async Task<(int Used, int Cap)> GetTrialSavedReportUsageAsync()
    {
        try
        {
            // Returns the saved-report count paired with the fixed trial cap of 1.
            var used = await CountSavedReportsAsync();
            return (used, 1);
        }
        catch
        {
            // On error this reports nothing used, so the usage display does not count against the
            // admin.
            return (0, 1);
        }
    }

    /// <summary>
    /// Removes the cached statuses for every host at once; until this runs or the cache entry
    /// expires, changes to the license key or the online response settings are not seen.
    /// </summary>
    public virtual void InvalidateCache()
    {
        _staticCacheManager.RemoveByPrefixAsync("Nop.plugin.misc.reportbuilder.license.status");
    }

    // ----------------------------------------------------------------- internals-ish

    private async Task<ReportBuilderLicenseStatus> ResolveStatusForHostAsync(string host)
    {
        // The key includes the normalized host, so stores on different hosts are cached
        // separately; its prefix is the one InvalidateCache removes.
        var key = _staticCacheManager
            .PrepareKeyForDefaultCache(new CacheKey("Nop.plugin.misc.reportbuilder.license.status." + host));

        // The factory runs only on a cache miss, and a fail-open status produced by an error is
        // cached like any other result.
        return await _staticCacheManager.GetAsync(key, async () => await BuildStatusAsync(host));
    }

    private async Task<ReportBuilderLicenseStatus> BuildStatusAsync(string host)
    {
        try
        {
            // With enforcement off, every host is valid and settings are not read.
            if (!ReportBuilderLicenseDefaults.EnforcementOn)
            {
                return new ReportBuilderLicenseStatus
                {
                    IsValid = true,
                    CurrentHost = host
                };
            }

            var settings = await _settingService.LoadSettingAsync<ReportBuilderSettings>();
            // The online (CRL-style) layer evaluates independently and is attached to
            // whatever status the offline layer produces.
            var online = EvaluateOnlineLayer(host, settings);
            // A null payload is treated as unlicensed, but the online fields are still reported
            // with it.
            var payload = LicenseVerifier.Verify(settings.LicenseKey);

            if (payload == null)
            {
                return new ReportBuilderLicenseStatus
                {
                    IsValid = false,
                    CurrentHost = host,
                    OnlineStatus = online.Status,
                    OnlineEnforced = online.Enforce,
                    IsOnlineObservation = online.IsObservation,
                    OnlineReceivedAtUtc = online.ReceivedAt,
                    OnlineLastAttemptAtUtc = online.LastAttempt,
                    OnlineLastError = online.LastError
                };
            }

            // A null domain list becomes empty, blank entries are dropped, and the rest are
            // trimmed and lower-cased so they compare with the normalized host.
            var domains = (payload.Domains ?? Array.Empty<string>())
                .Where(d => !string.IsNullOrWhiteSpace(d))
                .Select(d => d.Trim().ToLowerInvariant())
                .ToArray();

            var now = DateTime.UtcNow;
            // A null ExpiresAt never expires. Worked example: expiry 10 days ago is expired but
            // within the 14-day grace period, so effectiveExpired stays false and the license can
            // stay valid; expiry 20 days ago is past grace and effectiveExpired is true.
            var expired = payload.ExpiresAt.HasValue && payload.ExpiresAt.Value < now;
            var inGrace = expired && payload.ExpiresAt!.Value.AddDays(14) >= now;
            var effectiveExpired = expired && !inGrace;

            // A Trial-type license never validates, even on a matching domain before expiry.
            var isTrialType = string.Equals(payload.Type, "Trial", StringComparison.OrdinalIgnoreCase);
            // A MaxDomains of zero or less means every listed domain counts. Otherwise only the
            // first MaxDomains entries count; with domains [a, b, c] and MaxDomains 2, c is
            // ignored.
            var maxDomains = payload.MaxDomains > 0 ? payload.MaxDomains : domains.Length;
            var matchesDomain =
                domains.Take(maxDomains).ToArray().Any(d => HostMatchesDomain(host, d));

            var isValid = matchesDomain && !isTrialType && !effectiveExpired;

            var isRevokedOnline = false;
            // The online layer can only void a license that is valid offline, and only when a
            // fresh verified response is present and its enforce flag is set; in observation mode
            // isValid is left as it is.
            if (isValid && online.Applicable && online.Enforce)
            {
                if (online.Revoked)
                {
                    isValid = false;
                    isRevokedOnline = true;
                }
                else if (online.NotFoundPersistent)
                {
                    // Persistent NotFound = license permanently deleted on the server.
                    isValid = false;
                }
            }

            // IsInGracePeriod is set only when the license would otherwise apply, meaning a
            // matching domain and not a trial; IsDevelopmentHost is always false here.
            return new ReportBuilderLicenseStatus
            {
                IsValid = isValid,
                HasSignedLicense = true,
                IsExpired = effectiveExpired,
                IsInGracePeriod = inGrace && matchesDomain && !isTrialType,
                IsDevelopmentHost = false,
                Edition = payload.Edition,
                Tier = payload.Tier,
                Type = payload.Type,
                LicensedDomains = domains,
                MaxDomains = maxDomains,
                ExpiresAtUtc = payload.ExpiresAt,
                LicensedTo = payload.LicensedTo,
                CurrentHost = host,
                IsRevokedOnline = isRevokedOnline,
                OnlineStatus = online.Status,
                OnlineEnforced = online.Enforce,
                IsOnlineObservation = online.IsObservation,
                OnlineReceivedAtUtc = online.ReceivedAt,
                OnlineLastAttemptAtUtc = online.LastAttempt,
                OnlineLastError = online.LastError
            };
        }
        catch (Exception ex)
        {
            await _logger.ErrorAsync(
                $"ReportBuilder: license evaluation failed for host '{host}'; failing open so nothing is gated.",
                ex);
            // The fail-open status is valid but carries no license details.
            return ReportBuilderLicenseStatus.FailOpen(host);
        }
    }

    private async Task<string> ResolveStoreHostAsync(int storeId)
    {
        try
        {
            Nop.Core.Domain.Stores.Store store;

            // A storeId of zero or less means the current store.
            if (storeId > 0)
            {
                store = await _storeService.GetStoreByIdAsync(storeId);
            }
            else
            {
                store = await _storeContext.GetCurrentStoreAsync();
            }

            if (store != null)
            {
                // The store's Url is preferred over its Hosts list.
                if (!string.IsNullOrWhiteSpace(store.Url))
                {
                    return NormalizeHost(store.Url);
                }

                if (!string.IsNullOrWhiteSpace(store.Hosts))
                {
                    var firstHost = store.Hosts
                        .Split(new[] { ',', ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                        .FirstOrDefault();

                    if (!string.IsNullOrWhiteSpace(firstHost))
                    {
                        return NormalizeHost(firstHost);
                    }
                }
            }
        }
        catch
        {
            // Fall through to the current request host.
        }

        // Reached when the store is missing, has neither Url nor Hosts, or the lookup threw.
        return NormalizeHost(_webHelper.GetStoreLocation());
    }

    /// <summary>
    /// Pure classification of the online (CRL-style) validation layer. Observation mode
    /// (Enforce = false) keeps the status fields populated but never voids validity on
    /// its own; the caller applies the enforcement semantics.
    /// </summary>
    private static OnlineLayerResult EvaluateOnlineLayer(string host, ReportBuilderSettings settings)
    {
        // An empty or unparsable attempt time becomes null. With RoundtripKind, a value carrying
        // no zone designator is treated as local time by ToUniversalTime.
        DateTime? lastAttempt = DateTime.TryParse(
            settings.OnlineValidationLastAttemptAtUtc,
            null,
            System.Globalization.DateTimeStyles.RoundtripKind,
            out var parsedAttempt)
            ? parsedAttempt.ToUniversalTime()
            : null;
        var lastError = string.IsNullOrEmpty(settings.OnlineValidationLastError)
            ? null
            : settings.OnlineValidationLastError;

        // Results returned without Applicable set can never void validity.
        if (string.IsNullOrWhiteSpace(settings.OnlineValidationResponse))
        {
            // No cached response yet (fresh install / fresh key). Observation-friendly:
            // no votes, no error implied.
            return new OnlineLayerResult
            {
                Status = "None",
                LastAttempt = lastAttempt,
                LastError = lastError
            };
        }

        // Binds the response to this exact host. No nonce or client timestamp is passed, so those
        // fields are not checked here; a bad signature or another host's response yields Invalid.
        var verified = ValidationResponseVerifier.Verify(settings.OnlineValidationResponse, host);
        if (verified == null)
        {
            return new OnlineLayerResult
            {
                Status = "Invalid",
                LastAttempt = lastAttempt,
                LastError = lastError
            };
        }

        // A verified response without a readable receive time is also classed Invalid.
        if (!DateTime.TryParse(
                settings.OnlineValidationReceivedAtUtc,
                null,
                System.Globalization.DateTimeStyles.RoundtripKind,
                out var receivedAtParsed))
        {
            return new OnlineLayerResult
            {
                Status = "Invalid",
                LastAttempt = lastAttempt,
                LastError = lastError
            };
        }

        var receivedAt = receivedAtParsed.ToUniversalTime();
        // Worked example: a response received 8 days ago exceeds the 7-day window and is stale;
        // one received 6 days ago is not.
        var now = DateTime.UtcNow;

        // If no successful validation in 7 days, the cached vote is ignored.
        var isStale = now - receivedAt > TimeSpan.FromDays(7);

        // Cached serverTime from the future beyond tolerance = bad clock/tampering.
        if (DateTime.TryParse(verified.ServerTime, null, System.Globalization.DateTimeStyles.RoundtripKind, out var serverTime) &&
            serverTime.ToUniversalTime() > now.AddDays(2))
        {
            // A server time more than 2 days ahead of the local clock also marks the response
            // stale.
            isStale = true;
        }

        // A missing status becomes Unknown, which is applicable but neither Revoked nor NotFound,
        // so it cannot void validity.
        var status = verified.Status ?? "Unknown";
        // Stale results are not applicable, but keep ReceivedAt for display.
        if (isStale)
        {
            return new OnlineLayerResult
            {
                Status = "Stale",
                ReceivedAt = receivedAt,
                LastAttempt = lastAttempt,
                LastError = lastError
            };
        }

        // NotFound counts as persistent only once the first-seen time recorded in settings is at
        // least 14 days old: 15 days gives true, 10 days gives false, and a missing or unreadable
        // first-seen time never does.
        var notFoundPersistent = false;
        if (status.Equals("NotFound", StringComparison.OrdinalIgnoreCase) &&
            DateTime.TryParse(
                settings.OnlineValidationNotFoundFirstSeenAtUtc,
                null,
                System.Globalization.DateTimeStyles.RoundtripKind,
                out var firstSeen))
        {
            notFoundPersistent = now - firstSeen.ToUniversalTime() >= TimeSpan.FromDays(14);
        }

        // Enforce comes from the signed payload, so the server decides whether its vote gates
        // validity.
        return new OnlineLayerResult
        {
            Status = status,
            Applicable = true,
            Enforce = verified.Enforce,
            Revoked = status.Equals("Revoked", StringComparison.OrdinalIgnoreCase),
            NotFoundPersistent = notFoundPersistent,
            ReceivedAt = receivedAt,
            LastAttempt = lastAttempt,
            LastError = lastError
        };
    }

    /// <summary>
    /// The default value has Applicable false and Enforce false, so it never voids validity; every
    /// return in EvaluateOnlineLayer sets Status.
    /// </summary>
    private readonly record struct OnlineLayerResult
    {
        public string Status { get; init; }

        /// <summary>
        /// True only for a fresh, verified response; BuildStatusAsync reads Enforce, Revoked and
        /// NotFoundPersistent only when this is set.
        /// </summary>
        public bool Applicable { get; init; }

        public bool Enforce { get; init; }

        public bool Revoked { get; init; }

        public bool NotFoundPersistent { get; init; }

        public DateTime? ReceivedAt { get; init; }

        public DateTime? LastAttempt { get; init; }

        public string LastError { get; init; }

        /// <summary>True when the online layer has an opinion but enforcement is off.</summary>
        public bool IsObservation => Applicable && !Enforce;
    }
}
