using Nop.Plugin.Misc.ReportBuilder.Areas.Admin.Models.Designer;
using Nop.Plugin.Misc.ReportBuilder.Areas.Admin.Models.Reports;
using Nop.Plugin.Misc.ReportBuilder.Domain;
using Nop.Plugin.Misc.ReportBuilder.Services;

namespace Nop.Plugin.Misc.ReportBuilder.Areas.Admin.Factories;

/// <summary>
/// Builds the admin view models and turns validation codes into localized messages for the user.
/// </summary>
public interface IReportBuilderModelFactory
{
    /// <summary>
    /// Prepare the saved reports list search model.
    /// </summary>
    /// <param name="searchModel">The search model to populate, or create one when null</param>
    /// <returns>A <see cref="Task"/> containing the prepared <see cref="ReportSearchModel"/></returns>
    Task<ReportSearchModel> PrepareReportSearchModelAsync(ReportSearchModel searchModel);

    /// <summary>
    /// Prepare the saved reports list.
    /// </summary>
    /// <param name="searchModel">The search model</param>
    /// <param name="visibleToCustomerId">The customer whose own and shared reports are listed</param>
    /// <returns>A <see cref="Task"/> containing the prepared <see cref="ReportListModel"/></returns>
    Task<ReportListModel> PrepareReportListModelAsync(ReportSearchModel searchModel, int visibleToCustomerId);

    /// <summary>
    /// Prepare the designer page model.
    /// </summary>
    /// <param name="model">The model to populate, or create one when null</param>
    /// <param name="definition">The saved report being edited, or null for a new one</param>
    /// <param name="sensitiveColumnsEnabled">Whether the store has the sensitive-columns setting enabled</param>
    /// <param name="canViewSensitiveData">Whether the current customer may view sensitive data</param>
    /// <returns>A <see cref="Task"/> containing the prepared <see cref="ReportDesignerModel"/></returns>
    Task<ReportDesignerModel> PrepareReportDesignerModelAsync(ReportDesignerModel model, ReportDefinition definition,
        bool sensitiveColumnsEnabled, bool canViewSensitiveData);

    /// <summary>
    /// Shape an execution result for the preview grid.
    /// </summary>
    /// <param name="result">The execution result</param>
    /// <returns>A <see cref="Task"/> containing the prepared <see cref="ReportPreviewGridModel"/></returns>
    Task<ReportPreviewGridModel> PreparePreviewGridModelAsync(ReportPreviewResult result);

    /// <summary>
    /// Map validation errors to localized admin messages.
    /// </summary>
    /// <param name="errors">The validation errors</param>
    /// <returns>A <see cref="Task"/> containing the localized messages</returns>
    Task<IList<string>> MapValidationErrorsAsync(IEnumerable<ReportValidationError> errors);
}
