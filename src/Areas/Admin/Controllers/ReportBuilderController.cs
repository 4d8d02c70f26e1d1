/*
 * Admin controller for the report builder's designer pages: a getting-started view, the
 * saved-reports list and its JSON grid data, and export of a saved report. Export first loads the
 * definition and returns not-found unless the report is shared or owned by the current customer.
 * It then blocks seeded templates while they are locked and deserializes the stored JSON. Next it
 * asks the execution service for an export source and hands that source to the injected exporter
 * whose format matches. Sensitive columns reach an export only when the store setting and the
 * permission both allow them.
 */
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Plugin.Misc.ReportBuilder.Areas.Admin.Factories;
using Nop.Plugin.Misc.ReportBuilder.Areas.Admin.Models.Reports;
using Nop.Plugin.Misc.ReportBuilder.Licensing;
using Nop.Plugin.Misc.ReportBuilder.Services;
using Nop.Plugin.Misc.ReportBuilder.Services.Export;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;

namespace Nop.Plugin.Misc.ReportBuilder.Areas.Admin.Controllers;

[AuthorizeAdmin(false)]
[Area(AreaNames.ADMIN)]
[AutoValidateAntiforgeryToken]
public class ReportBuilderController : BasePluginController
{
    #region Constructor

    /// <summary>
    /// Holds every registered exporter; each export request picks one by its Format.
    /// </summary>
    private readonly IEnumerable<IReportExportService> _exportServices;
    private readonly ILocalizationService _localizationService;
    private readonly INotificationService _notificationService;
    private readonly IPermissionService _permissionService;
    private readonly IReportBuilderLicenseService _licenseService;
    private readonly IReportBuilderModelFactory _reportBuilderModelFactory;
    private readonly IReportDefinitionService _reportDefinitionService;
    private readonly IReportExecutionService _reportExecutionService;
    private readonly ISettingService _settingService;
    private readonly IWorkContext _workContext;

    public ReportBuilderController(
        IEnumerable<IReportExportService> exportServices,
        ILocalizationService localizationService,
        INotificationService notificationService,
        IPermissionService permissionService,
        IReportBuilderLicenseService licenseService,
        IReportBuilderModelFactory reportBuilderModelFactory,
        IReportDefinitionService reportDefinitionService,
        IReportExecutionService reportExecutionService,
        ISettingService settingService,
        IWorkContext workContext)
    {
        _exportServices = exportServices;
        _localizationService = localizationService;
        _notificationService = notificationService;
        _permissionService = permissionService;
        _licenseService = licenseService;
        _reportBuilderModelFactory = reportBuilderModelFactory;
        _reportDefinitionService = reportDefinitionService;
        _reportExecutionService = reportExecutionService;
        _settingService = settingService;
        _workContext = workContext;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Builds only the full resource key; the caller still passes it to the localization service.
    /// </summary>
    private static string Resource(string key) => "Plugins.Misc.ReportBuilder." + key;

    /// <summary>
    /// A report is visible to everyone if shared, otherwise only to its owner.
    /// </summary>
    private static bool IsVisibleTo(Domain.ReportDefinition definition, int customerId)
        => definition.IsShared || definition.OwnerCustomerId == customerId;

    /// <summary>
    /// Both the report's store setting and the permission must hold; the setting alone never
    /// exposes sensitive columns.
    /// </summary>
    private async Task<bool> CanViewSensitiveDataAsync(int storeId)
    {
        var settings = await _settingService.LoadSettingAsync<ReportBuilderSettings>(storeId);
        return settings.AllowSensitiveColumns && await _permissionService.AuthorizeAsync("Misc.ReportBuilder.ViewSensitiveData");
    }

    /// <summary>
    /// A blank name falls back to "report", and each character that is invalid in file names
    /// becomes an underscore. For example, "Sales/Q1" with ".csv" gives "Sales_Q1.csv".
    /// </summary>
    private static string BuildFileName(string reportName, string extension)
    {
        var baseName = string.IsNullOrWhiteSpace(reportName) ? "report" : reportName.Trim();
        foreach (var invalid in Path.GetInvalidFileNameChars())
            baseName = baseName.Replace(invalid, '_');

        return baseName + extension;
    }

    #endregion

    #region Designer

    [CheckPermission(new[] { "Misc.ReportBuilder.Run", "Misc.ReportBuilder.Manage" })]
    public virtual IActionResult GettingStarted()
        => View(ReportBuilderDefaults.AdminView("ReportBuilder", "GettingStarted"));

    [CheckPermission(new[] { "Misc.ReportBuilder.Run", "Misc.ReportBuilder.Manage" })]
    public virtual async Task<IActionResult> List()
    {
        // Prepares the empty search model that the grid later posts back to the POST List action.
        var model = await _reportBuilderModelFactory.PrepareReportSearchModelAsync(new ReportSearchModel());
        return View(ReportBuilderDefaults.AdminView("ReportBuilder", "List"), model);
    }

    /// <summary>Data source for the Saved reports grid.</summary>
    [HttpPost]
    [CheckPermission(new[] { "Misc.ReportBuilder.Run", "Misc.ReportBuilder.Manage" })]
    public virtual async Task<IActionResult> List(ReportSearchModel searchModel)
    {
        var customer = await _workContext.GetCurrentCustomerAsync();
        // Passes the current customer's id to the factory together with the search filters.
        var model = await _reportBuilderModelFactory.PrepareReportListModelAsync(searchModel, customer.Id);
        return Json(model);
    }

    #endregion

    #region Export

    [CheckPermission(new[] { "Misc.ReportBuilder.Run", "Misc.ReportBuilder.Manage" })]
    public virtual async Task<IActionResult> ExportById(int id, ReportExportFormat format)
    {
        var definition = await _reportDefinitionService.GetByIdAsync(id);
        if (definition is null)
            return NotFound();

        var customer = await _workContext.GetCurrentCustomerAsync();
        // A report the user cannot see returns NotFound, the same result as an unknown id.
        if (!IsVisibleTo(definition, customer.Id))
            return NotFound();

        // Built-in templates can only be exported while templates are unlocked for the store.
        if (definition.IsSeededTemplate && !await _licenseService.AreTemplatesUnlockedAsync(definition.StoreId))
        {
            _notificationService.WarningNotification(await _localizationService.GetResourceAsync(Resource("Templates.ExportLocked")));
            return RedirectToAction("List");
        }

        // Stored JSON that cannot be read ends in a generic failure notice and a redirect to the
        // list.
        if (!_reportDefinitionService.TryDeserialize(definition.DefinitionJson, out var data))
        {
            _notificationService.ErrorNotification(await _localizationService.GetResourceAsync(Resource("Export.Failed")));
            return RedirectToAction("List");
        }

        // First throws if no exporter is registered for the requested format.
        var exportService = _exportServices.First(service => service.Format == format);
        // Sensitive-column access is decided by the report's own store settings, not by the
        // admin's store scope.
        var source = await _reportExecutionService.CreateExportSourceAsync(data, definition.StoreId, await CanViewSensitiveDataAsync(definition.StoreId));
        if (!source.Success)
        {
            // Maps the validation errors to display messages and shows each one as a separate
            // error notification.
            foreach (var error in await _reportBuilderModelFactory.MapValidationErrorsAsync(source.Errors))
                _notificationService.ErrorNotification(error);
            return RedirectToAction("List");
        }

        var bytes = await exportService.ExportAsync(source, definition.StoreId);
        // The last-run time is updated only after the export bytes have been produced.
        await _reportDefinitionService.UpdateLastRunAsync(definition);
        return File(bytes, exportService.ContentType, BuildFileName(definition.Name, exportService.FileExtension));
    }

    #endregion
}
