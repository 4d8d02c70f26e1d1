namespace Nop.Plugin.Misc.ReportBuilder.Services;

/// <summary>
/// Both methods take the unsaved definition that was posted, so any sensitive-field permission must
/// be decided by the caller and passed in.
/// </summary>
public interface IReportExecutionService
{
    /// <summary>
    /// Execute a designer definition server-side, one page at a time, without saving it.
    /// </summary>
    /// <param name="definition">The definition, exactly what is in the designer</param>
    /// <param name="storeId">The current store id, or 0 for all stores</param>
    /// <param name="includeSensitiveData">True if the caller may use sensitive fields</param>
    /// <param name="pageIndex">The page index (0-based)</param>
    /// <returns>A <see cref="Task"/> containing the result</returns>
    Task<ReportPreviewResult> ExecutePreviewAsync(ReportDefinitionData definition, int storeId,
        bool includeSensitiveData, int pageIndex = 0);

    /// <summary>
    /// Build an exporter-ready source.
    /// </summary>
    /// <param name="definition">The definition</param>
    /// <param name="storeId">The current store id, or 0 for all stores</param>
    /// <param name="includeSensitiveData">True if the caller may use sensitive fields</param>
    /// <returns>A <see cref="Task"/> containing the export source</returns>
    Task<ReportExportSource> CreateExportSourceAsync(ReportDefinitionData definition, int storeId, bool includeSensitiveData);
}
