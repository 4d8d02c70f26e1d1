/*
 * Admin MVC endpoints for the report designer: open and save report definitions, preview and
 * export them, duplicate them and delete them. Every action that loads a stored definition first
 * checks that it is shared or owned by the current customer. Licensing gates creating new reports,
 * exporting seeded templates and duplicating. Preview and export always run the definition JSON
 * posted by the browser, not the stored copy. Sensitive fields reach execution only when both the
 * store setting and the view-sensitive permission allow them.
 */
using System.IO;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Plugin.Misc.ReportBuilder.Areas.Admin.Factories;
using Nop.Plugin.Misc.ReportBuilder.Areas.Admin.Models.Designer;
using Nop.Plugin.Misc.ReportBuilder.Domain;
using Nop.Plugin.Misc.ReportBuilder.Licensing;
using Nop.Plugin.Misc.ReportBuilder.Services;
using Nop.Plugin.Misc.ReportBuilder.Services.Export;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc;
using Nop.Web.Framework.Mvc.Filters;

namespace Nop.Plugin.Misc.ReportBuilder.Areas.Admin.Controllers;

[Area(AreaNames.ADMIN)]
[AuthorizeAdmin(false)]
[AutoValidateAntiforgeryToken]
public class ReportDesignerController : BasePluginController
{
    #region Fields

    /// <summary>
    /// One exporter per format; Export picks the one whose Format matches the request.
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

    #endregion

    #region Ctor

    public ReportDesignerController(IEnumerable<IReportExportService> exportServices,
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

    #region Methods

    /// <summary>
    /// Default locale resource name.
    /// </summary>
    /// <param name="key">The resource key, without the plugin prefix</param>
    /// <returns>The locale resource name</returns>
    private static string Resource(string key)
    {
        return $"Plugins.Misc.ReportBuilder.{key}";
    }

    /// <summary>
    /// Is the sensitive-columns setting enabled?
    /// </summary>
    /// <param name="storeId">The store whose setting applies, or 0 for the shared one</param>
    /// <returns>True if the setting is enabled, otherwise false.</returns>
    private async Task<bool> IsSensitiveColumnsEnabledAsync(int storeId = 0)
    {
        // Uses the ReportBuilderSettings loaded for the given store; the default 0 asks for the
        // shared value.
        var settings = await _settingService.LoadSettingAsync<ReportBuilderSettings>(storeId);

        return settings.AllowSensitiveColumns;
    }

    /// <summary>
    /// Can the caller actually see sensitive data? This requires both the store setting AND the permission.
    /// </summary>
    /// <param name="storeId">The report's store</param>
    /// <returns>True when the caller can see sensitive fields, otherwise false.</returns>
    private async Task<bool> CanViewSensitiveDataAsync(int storeId)
    {
        // Both conditions must hold, and because && short-circuits, the permission check is
        // skipped when the setting is off.
        return await IsSensitiveColumnsEnabledAsync(storeId)
            && await _permissionService.AuthorizeAsync("Misc.ReportBuilder.ViewSensitiveData");
    }

    private static bool IsVisibleTo(ReportDefinition definition, int customerId)
    {
        // A report is reachable when it is shared with everyone or owned by this customer; all
        // load paths in this controller use this rule.
        return definition.IsShared || definition.OwnerCustomerId == customerId;
    }

    /// <summary>
    /// The "saved report cap" message used on the save guard.
    /// </summary>
    /// <returns>The resource value.</returns>
    private async Task<string> TrialCapMessageAsync()
    {
        // Fills the resource's first placeholder with the literal 1 before showing it as a model
        // error.
        return string.Format(await _localizationService.GetResourceAsync(Resource("License.Trial.SavedReportsCapReached")), 1);
    }

    private static string BuildFileName(string reportName, string extension)
    {
        // Blank or null names fall back to "report"; other names are trimmed first, so
        // BuildFileName("  ", ".csv") gives "report.csv".
        var baseName = string.IsNullOrWhiteSpace(reportName) ? "report" : reportName.Trim();
        // The invalid set comes from the host platform, so the result can differ between operating
        // systems; for example "Q1/Q2" becomes "Q1_Q2".
        foreach (var invalidChar in Path.GetInvalidFileNameChars())
        {
            baseName = baseName.Replace(invalidChar, '_');
        }

        return baseName + extension;
    }

    private async Task<IActionResult> PrepareAndShowEditViewAsync(ReportDesignerModel model, ReportDefinition definition)
    {
        // Passes the sensitive-columns setting loaded for store 0 and the permission result as two
        // separate flags; a null model asks the factory to build a fresh one.
        model = await _reportBuilderModelFactory.PrepareReportDesignerModelAsync(model, definition,
            await IsSensitiveColumnsEnabledAsync(), await _permissionService.AuthorizeAsync("Misc.ReportBuilder.ViewSensitiveData"));

        return View(ReportBuilderDefaults.AdminView("ReportDesigner", "Edit"), model);
    }

    #endregion

    #region Methods: Editor

    [CheckPermission("Misc.ReportBuilder.Manage")]
    public virtual async Task<IActionResult> Edit(int id = 0)
    {
        ReportDefinition definition = null;
        // An id of 0 or less opens an empty designer for a new report.
        if (id > 0)
        {
            definition = await _reportDefinitionService.GetByIdAsync(id);
            if (definition == null)
            {
                // Missing and unreachable reports both go back to the list without a message.
                return RedirectToAction("List", "ReportBuilder");
            }

            var customer = await _workContext.GetCurrentCustomerAsync();
            if (!IsVisibleTo(definition, customer.Id))
            {
                return RedirectToAction("List", "ReportBuilder");
            }
        }

        return await PrepareAndShowEditViewAsync(null, definition);
    }

    [HttpPost]
    [CheckPermission("Misc.ReportBuilder.Manage")]
    public virtual async Task<IActionResult> Edit(ReportDesignerModel model)
    {
        var customer = await _workContext.GetCurrentCustomerAsync();

        ReportDefinition definition = null;
        // A positive Id means an update; the stored row is reloaded so the visibility rule is
        // applied to the posted id.
        if (model.Id > 0)
        {
            definition = await _reportDefinitionService.GetByIdAsync(model.Id);
            if (definition == null || !IsVisibleTo(definition, customer.Id))
            {
                return RedirectToAction("List", "ReportBuilder");
            }
        }

        var isNewReport = definition == null;
        // The saved-report limit is only checked when creating; updating an existing report never
        // counts against it.
        if (isNewReport && !await _licenseService.IsWithinSavedReportLimitAsync(model.StoreId))
        {
            ModelState.AddModelError(string.Empty, await TrialCapMessageAsync());
        }

        // False when the license cap error above was added or model binding failed, in which case
        // nothing is written.
        if (ModelState.IsValid)
        {
            // New reports are owned by the customer who saves them; ownership of existing reports
            // is never changed here.
            definition ??= new ReportDefinition { OwnerCustomerId = customer.Id };
            definition.Name = model.Name.Trim();
            // A null description is stored as an empty string.
            definition.Description = model.Description?.Trim() ?? string.Empty;
            definition.IsShared = model.IsShared;
            definition.StoreId = model.StoreId;
            definition.DefinitionJson = model.DefinitionJson;

            // Id 0 means the entity has not been inserted yet. Both calls validate first and
            // return errors instead of throwing.
            var errors = definition.Id == 0
                ? await _reportDefinitionService.InsertAsync(definition)
                : await _reportDefinitionService.UpdateAsync(definition);

            if (errors.Count == 0)
            {
                _notificationService.SuccessNotification(
                    await _localizationService.GetResourceAsync(Resource("Designer.Saved")));

                // Redirects using definition.Id, so after an insert this depends on InsertAsync
                // setting the new identifier on the object.
                return RedirectToAction("Edit", new { id = definition.Id });
            }

            // Validation errors are turned into localized messages and shown at model level.
            foreach (var message in await _reportBuilderModelFactory.MapValidationErrorsAsync(errors))
            {
                ModelState.AddModelError(string.Empty, message);
            }
        }

        // Re-renders from the posted model with no definition, so the user's unsaved input is
        // kept.
        return await PrepareAndShowEditViewAsync(model, null);
    }

    /// <summary>
    /// Run the in-memory report.
    /// </summary>
    /// <returns>A <see cref="Task"/> containing the <see cref="JsonResult"/> with the grid rows, or validation errors when the definition is not valid</returns>
    [HttpPost]
    [CheckPermission(new[] { "Misc.ReportBuilder.Run", "Misc.ReportBuilder.Manage" })]
    public virtual async Task<IActionResult> Preview(ReportPreviewRequestModel model)
    {
        // Malformed JSON is reported through the same error mapping as other validation failures,
        // using the MalformedDefinition code.
        if (!_reportDefinitionService.TryDeserialize(model.DefinitionJson, out var definitionData))
        {
            var malformedMessages = await _reportBuilderModelFactory.MapValidationErrorsAsync(
            [
                new ReportValidationError(ReportValidationCodes.MalformedDefinition, string.Empty)
            ]);

            return Json(new { success = false, errors = malformedMessages });
        }

        // Negative page indexes are clamped, so -3 becomes 0; the sensitive check uses the store
        // posted with the request.
        var result = await _reportExecutionService.ExecutePreviewAsync(definitionData, model.StoreId, await CanViewSensitiveDataAsync(model.StoreId), Math.Max(model.PageIndex, 0));

        var gridModel = await _reportBuilderModelFactory.PreparePreviewGridModelAsync(result);

        return Json(new
        {
            success = gridModel.Success,
            columns = gridModel.Columns,
            rows = gridModel.Rows,
            totalCount = gridModel.TotalCount,
            pageIndex = gridModel.PageIndex,
            pageSize = gridModel.PageSize,
            errors = gridModel.Errors
        });
    }

    [HttpPost]
    [CheckPermission(new[] { "Misc.ReportBuilder.Run", "Misc.ReportBuilder.Manage" })]
    public virtual async Task<IActionResult> Export(ReportExportRequestModel model)
    {
        // Only "csv" (in any case) selects CSV; any other value, including null, falls back to
        // XLSX.
        var format = string.Equals(model.Format, "csv", StringComparison.OrdinalIgnoreCase)
            ? ReportExportFormat.Csv
            : ReportExportFormat.Xlsx;

        // First throws if no registered exporter has the chosen format.
        var exportService = _exportServices.First(service => service.Format == format);

        // A saved seeded template with licensing off may not export.
        ReportDefinition definition = null;
        // The stored definition is only used for the template lock and the last-run update; an
        // unreachable id leaves it null and the export still runs.
        if (model.Id > 0)
        {
            var customer = await _workContext.GetCurrentCustomerAsync();
            var stored = await _reportDefinitionService.GetByIdAsync(model.Id);
            if (stored != null && IsVisibleTo(stored, customer.Id))
            {
                definition = stored;
            }

            // Seeded templates stay unexportable until templates are unlocked for the template's
            // own store.
            if (definition != null && definition.IsSeededTemplate && !await _licenseService.AreTemplatesUnlockedAsync(definition.StoreId))
            {
                _notificationService.WarningNotification(
                    await _localizationService.GetResourceAsync(Resource("Templates.ExportLocked")));

                return RedirectAfterFailure(model);
            }
        }

        // Export rebuilds from the posted JSON.
        if (!_reportDefinitionService.TryDeserialize(model.DefinitionJson, out var definitionData))
        {
            _notificationService.ErrorNotification(
                await _localizationService.GetResourceAsync(Resource("Export.Failed")));

            return RedirectAfterFailure(model);
        }

        // Building the source validates the definition; failures come back in source.Errors rather
        // than as exceptions.
        var source = await _reportExecutionService.CreateExportSourceAsync(definitionData, model.StoreId, await CanViewSensitiveDataAsync(model.StoreId));
        if (!source.Success)
        {
            foreach (var message in await _reportBuilderModelFactory.MapValidationErrorsAsync(source.Errors))
            {
                _notificationService.ErrorNotification(message);
            }

            return RedirectAfterFailure(model);
        }

        var bytes = await exportService.ExportAsync(source, model.StoreId);

        // Run metadata is only touched for a reachable saved report, and only after the file bytes
        // were produced.
        if (definition != null)
        {
            await _reportDefinitionService.UpdateLastRunAsync(definition);
        }

        // The download name comes from the posted name, not the stored one.
        return File(bytes, exportService.ContentType, BuildFileName(model.Name, exportService.FileExtension));

        // Failures for a saved report return to its editor; unsaved ones return to the list.
        RedirectToActionResult RedirectAfterFailure(ReportExportRequestModel request)
        {
            return request.Id > 0
                ? RedirectToAction("Edit", new { id = request.Id })
                : RedirectToAction("List", "ReportBuilder");
        }
    }

    #endregion

    [HttpPost]
    [CheckPermission("Misc.ReportBuilder.Manage")]
    public virtual async Task<IActionResult> Duplicate(int id)
    {
        var definition = await _reportDefinitionService.GetByIdAsync(id);
        if (definition == null)
        {
            return RedirectToAction("List", "ReportBuilder");
        }

        var customer = await _workContext.GetCurrentCustomerAsync();
        // Same visibility rule as Edit, so a customer cannot copy another customer's private
        // report.
        if (!IsVisibleTo(definition, customer.Id))
        {
            return RedirectToAction("List", "ReportBuilder");
        }

        // The license may forbid duplication.
        if (!await _licenseService.CanDuplicateAsync(definition.StoreId))
        {
            _notificationService.WarningNotification(
                await _localizationService.GetResourceAsync(Resource("Templates.DuplicateLocked")));

            return RedirectToAction("Edit", new { id });
        }

        var suffix = await _localizationService.GetResourceAsync(Resource("List.CopySuffix"));

        // The copy is owned by the caller but keeps the source's sharing flag, store and schema
        // version; IsSeededTemplate is not copied.
        var copy = new ReportDefinition
        {
            Name = $"{definition.Name} {suffix}",
            Description = definition.Description,
            DataSourceKey = definition.DataSourceKey,
            StoreId = definition.StoreId,
            OwnerCustomerId = customer.Id,
            IsShared = definition.IsShared,
            DefinitionJson = definition.DefinitionJson,
            SchemaVersion = definition.SchemaVersion
        };

        // On validation failure the caller goes back to the original report's editor with each
        // message as an error notification.
        var errors = await _reportDefinitionService.InsertAsync(copy);
        if (errors.Count > 0)
        {
            foreach (var message in await _reportBuilderModelFactory.MapValidationErrorsAsync(errors))
            {
                _notificationService.ErrorNotification(message);
            }

            return RedirectToAction("Edit", new { id });
        }

        _notificationService.SuccessNotification(
            await _localizationService.GetResourceAsync(Resource("Designer.Duplicated")));

        // Relies on InsertAsync having set copy.Id.
        return RedirectToAction("Edit", new { id = copy.Id });
    }

    [HttpPost]
    [CheckPermission("Misc.ReportBuilder.Manage")]
    public virtual async Task<IActionResult> Delete(int id)
    {
        var definition = await _reportDefinitionService.GetByIdAsync(id);
        if (definition == null)
        {
            // A missing report returns the same empty result as a successful delete.
            return new NullJsonResult();
        }

        var customer = await _workContext.GetCurrentCustomerAsync();
        if (!IsVisibleTo(definition, customer.Id))
        {
            return await AccessDeniedJsonAsync();
        }

        // Seeded templates can never be deleted here, whatever the license state.
        if (definition.IsSeededTemplate)
        {
            return ErrorJson(await _localizationService.GetResourceAsync(Resource("Templates.CannotDelete")));
        }

        await _reportDefinitionService.DeleteAsync(definition);

        return new NullJsonResult();
    }
}
