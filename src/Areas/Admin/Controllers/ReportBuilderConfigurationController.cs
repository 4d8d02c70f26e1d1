/*
 * Serves the admin settings page for the report builder plugin. The GET Configure action loads the
 * settings for the active store scope, adds the license state and renders the view. The POST
 * Configure action writes the edited values back with per-store overrides and then reuses the GET
 * action to redraw the page. Two license actions either store a new key or repeat the online
 * check. Each of them calls the heartbeat service, drops the license service's cached status,
 * posts notifications and redirects back to Configure. License data is read from and written to
 * the install-wide settings (store id 0), while the editable limits follow the store scope chosen
 * in the admin.
 */
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Plugin.Misc.ReportBuilder.Areas.Admin.Models.Configuration;
using Nop.Plugin.Misc.ReportBuilder.Licensing;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;

namespace Nop.Plugin.Misc.ReportBuilder.Areas.Admin.Controllers;

/// <summary>
/// Restricts the controller to the admin area, and the antiforgery attribute validates tokens on
/// the POST actions.
/// </summary>
[AuthorizeAdmin(false)]
[Area(AreaNames.ADMIN)]
[AutoValidateAntiforgeryToken]
public class ReportBuilderConfigurationController : BasePluginController
{
    #region Constructor

    private readonly ILicenseHeartbeatService _heartbeatService;
    private readonly ILocalizationService _localizationService;
    private readonly INotificationService _notificationService;
    private readonly IReportBuilderLicenseService _licenseService;
    private readonly ISettingService _settingService;
    private readonly IStoreContext _storeContext;

    public ReportBuilderConfigurationController(
        ILicenseHeartbeatService heartbeatService,
        ILocalizationService localizationService,
        INotificationService notificationService,
        IReportBuilderLicenseService licenseService,
        ISettingService settingService,
        IStoreContext storeContext)
    {
        _heartbeatService = heartbeatService;
        _localizationService = localizationService;
        _notificationService = notificationService;
        _licenseService = licenseService;
        _settingService = settingService;
        _storeContext = storeContext;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Adds the plugin's resource prefix, so the short key "License.Saved.Valid" is looked up as
    /// "Plugins.Misc.ReportBuilder.License.Saved.Valid".
    /// </summary>
    private async Task<string> ResourceAsync(string shortKey)
        => await _localizationService.GetResourceAsync("Plugins.Misc.ReportBuilder." + shortKey);

    /// <summary>
    /// Callers can pass whatever SendAsync returned: a null outcome or a check that did not run
    /// produces no message. Otherwise Succeeded chooses between a success notice and a warning.
    /// </summary>
    private async Task NotifyHeartbeatOutcomeAsync(LicenseHeartbeatOutcome outcome)
    {
        if (outcome is null || !outcome.Ran)
            return;

        if (outcome.Succeeded)
            _notificationService.SuccessNotification(await ResourceAsync("License.Online.Checked"));
        else
            _notificationService.WarningNotification(await ResourceAsync("License.Online.Unavailable"));
    }

    /// <summary>
    /// Flattens the license status, the trial saved-report usage and the install-wide settings into
    /// the view model. IsLicensed needs both a valid status and a signed license, so a valid trial
    /// still counts as unlicensed. Licensed domains are joined into one comma-separated string. The
    /// expiry date is formatted as year-month-day, and the online timestamps add hours, minutes and
    /// a UTC suffix. A null date stays null, and a blank PurchaseUrl setting falls back to a
    /// built-in default.
    /// </summary>
    private async Task<LicenseStatusModel> BuildLicenseModelAsync()
    {
        var status = await _licenseService.GetStatusAsync();
        var (savedUsed, savedQuota) = await _licenseService.GetTrialSavedReportUsageAsync();
        // Store id 0 reads the install-wide values, which is the same scope SaveLicense writes the
        // key to.
        var installSettings = await _settingService.LoadSettingAsync<ReportBuilderSettings>(0);

        return new LicenseStatusModel
        {
            IsLicensed = status.IsValid && status.HasSignedLicense,
            IsTrialActive = status.IsTrial,
            IsInGracePeriod = status.IsInGracePeriod,
            LicensedDomains = string.Join(", ", status.LicensedDomains),
            LicensedTo = status.LicensedTo,
            ExpiresAt = status.ExpiresAtUtc?.ToString("yyyy-MM-dd"),
            IsPerpetual = status.IsPerpetual,
            CurrentHost = status.CurrentHost,
            PurchaseUrl = string.IsNullOrWhiteSpace(installSettings.PurchaseUrl)
                ? "https://luviansolutions.com"
                : installSettings.PurchaseUrl,
            TrialSavedReportsUsed = savedUsed,
            TrialSavedReportsQuota = savedQuota,
            ShowOnlineValidation = ReportBuilderLicenseDefaults.EnforcementOn,
            OnlineStatus = status.OnlineStatus,
            IsRevokedOnline = status.IsRevokedOnline,
            IsOnlineObservation = status.IsOnlineObservation,
            OnlineReceivedAt = status.OnlineReceivedAtUtc?.ToString("yyyy-MM-dd HH:mm 'UTC'"),
            OnlineLastAttempt = status.OnlineLastAttemptAtUtc?.ToString("yyyy-MM-dd HH:mm 'UTC'"),
            OnlineLastError = status.OnlineLastError,
        };
    }

    #endregion

    #region Configuration

    /// <summary>
    /// This GET action is also called by the POST action, both after saving and when validation
    /// fails.
    /// </summary>
    [CheckPermission("Misc.ReportBuilder.Configuration")]
    public virtual async Task<IActionResult> Configure()
    {
        // The result is 0 when the admin is editing all stores, and in that case no override flags
        // are read.
        var storeId = await _storeContext.GetActiveStoreScopeConfigurationAsync();
        var settings = await _settingService.LoadSettingAsync<ReportBuilderSettings>(storeId);

        var model = new ConfigurationModel
        {
            ActiveStoreScopeConfiguration = storeId,
            PreviewRowCap = settings.PreviewRowCap,
            ExportRowCap = settings.ExportRowCap,
            QueryTimeoutSeconds = settings.QueryTimeoutSeconds,
            AllowSensitiveColumns = settings.AllowSensitiveColumns,
            CsvUseBom = settings.CsvUseBom,
            DeleteDataOnUninstall = settings.DeleteDataOnUninstall
        };

        // Override checkboxes only apply to a specific store. Each one reports whether a
        // store-level value exists for that setting. DeleteDataOnUninstall has no flag because it
        // is always saved install-wide.
        if (storeId > 0)
        {
            model.PreviewRowCap_OverrideForStore =
                await _settingService.SettingExistsAsync<ReportBuilderSettings, int>(settings, x => x.PreviewRowCap, storeId);
            model.ExportRowCap_OverrideForStore =
                await _settingService.SettingExistsAsync<ReportBuilderSettings, int>(settings, x => x.ExportRowCap, storeId);
            model.QueryTimeoutSeconds_OverrideForStore =
                await _settingService.SettingExistsAsync<ReportBuilderSettings, int>(settings, x => x.QueryTimeoutSeconds, storeId);
            model.AllowSensitiveColumns_OverrideForStore =
                await _settingService.SettingExistsAsync<ReportBuilderSettings, bool>(settings, x => x.AllowSensitiveColumns, storeId);
            model.CsvUseBom_OverrideForStore =
                await _settingService.SettingExistsAsync<ReportBuilderSettings, bool>(settings, x => x.CsvUseBom, storeId);
        }

        model.License = await BuildLicenseModelAsync();

        return View(ReportBuilderDefaults.AdminView("ReportBuilderConfiguration", "Configure"), model);
    }

    [HttpPost]
    [CheckPermission("Misc.ReportBuilder.Configuration")]
    public virtual async Task<IActionResult> Configure(ConfigurationModel model)
    {
        // When the posted model is invalid, the page is redrawn from the stored settings.
        if (!ModelState.IsValid)
        {
            return await Configure();
        }

        var storeId = await _storeContext.GetActiveStoreScopeConfigurationAsync();
        var settings = await _settingService.LoadSettingAsync<ReportBuilderSettings>(storeId);

        // The posted values are copied onto the loaded settings object because the save calls
        // below read each property from that instance.
        settings.PreviewRowCap = model.PreviewRowCap;
        settings.ExportRowCap = model.ExportRowCap;
        settings.QueryTimeoutSeconds = model.QueryTimeoutSeconds;
        settings.AllowSensitiveColumns = model.AllowSensitiveColumns;
        settings.CsvUseBom = model.CsvUseBom;
        settings.DeleteDataOnUninstall = model.DeleteDataOnUninstall;

        // When the store id is 0 or the override box is ticked, the value is stored for that
        // scope. Otherwise the store-level entry is deleted, so the store falls back to the
        // all-stores value.
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.PreviewRowCap, model.PreviewRowCap_OverrideForStore, storeId, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ExportRowCap, model.ExportRowCap_OverrideForStore, storeId, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.QueryTimeoutSeconds, model.QueryTimeoutSeconds_OverrideForStore, storeId, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.AllowSensitiveColumns, model.AllowSensitiveColumns_OverrideForStore, storeId, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.CsvUseBom, model.CsvUseBom_OverrideForStore, storeId, false);
        // This value is always saved at store 0, whatever scope is being edited.
        await _settingService.SaveSettingAsync(settings, x => x.DeleteDataOnUninstall, 0, false);

        // Every save above passes clearCache false, so this single clear makes all the changes
        // visible together.
        await _settingService.ClearCacheAsync();

        _notificationService.SuccessNotification(await _localizationService.GetResourceAsync("Admin.Plugins.Saved"));

        // Rebuilds the model through the GET action, so the page shows what was actually stored.
        return await Configure();
    }

    #endregion

    #region License

    /// <summary>
    /// Trims the key, and a null key becomes empty, which clears it. The key is saved install-wide.
    /// The cached license status is dropped both before and after the heartbeat, so GetStatusAsync
    /// sees the new key and any online result.
    /// </summary>
    [HttpPost]
    [CheckPermission("Misc.ReportBuilder.Configuration")]
    public virtual async Task<IActionResult> SaveLicense(LicenseInputModel model)
    {
        var settings = await _settingService.LoadSettingAsync<ReportBuilderSettings>(0);
        settings.LicenseKey = model.LicenseKey?.Trim() ?? string.Empty;
        await _settingService.SaveSettingAsync(settings, s => s.LicenseKey, 0);
        _licenseService.InvalidateCache();

        var heartbeat = await _heartbeatService.SendAsync();
        _licenseService.InvalidateCache();

        var status = await _licenseService.GetStatusAsync();
        // A valid signed license shows a success notice. A non-empty key that does not validate
        // shows a trial warning. An empty key shows neither, leaving only the heartbeat message if
        // a check ran.
        if (status.IsValid && status.HasSignedLicense)
            _notificationService.SuccessNotification(await ResourceAsync("License.Saved.Valid"));
        else if (!string.IsNullOrEmpty(settings.LicenseKey))
            _notificationService.WarningNotification(await ResourceAsync("License.Saved.Trial"));

        await NotifyHeartbeatOutcomeAsync(heartbeat);

        // Redirects instead of returning a view, so reloading the page does not repost the form.
        return RedirectToAction("Configure");
    }

    /// <summary>Checks the stored key online on demand.</summary>
    [HttpPost]
    [CheckPermission("Misc.ReportBuilder.Configuration")]
    public virtual async Task<IActionResult> VerifyLicenseOnline()
    {
        var heartbeat = await _heartbeatService.SendAsync();
        // Dropping the cache after the send makes the next status read on Configure reflect the
        // online result.
        _licenseService.InvalidateCache();

        await NotifyHeartbeatOutcomeAsync(heartbeat);

        return RedirectToAction("Configure");
    }
    #endregion
}
