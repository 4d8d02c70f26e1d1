using Nop.Core;
using Nop.Plugin.Misc.ReportBuilder.Domain;

namespace Nop.Plugin.Misc.ReportBuilder.Services;

/// <summary>
/// Storage and JSON handling for saved reports. None of these methods check whether the caller can
/// see a report; callers must apply the owner and shared rules themselves.
/// </summary>
public interface IReportDefinitionService
{
    /// <summary>
    /// Get a saved report by identifier.
    /// </summary>
    /// <param name="reportDefinitionId">The report definition identifier</param>
    /// <returns>A <see cref="Task"/> containing the report definition, or null when it does not exist</returns>
    Task<ReportDefinition> GetByIdAsync(int reportDefinitionId);

    /// <summary>
    /// Gets all saved reports.
    /// </summary>
    /// <param name="storeId">The store identifier, 0 for all stores</param>
    /// <param name="visibleToCustomerId">Only reports the customer owns or that are shared; 0 for no filtering</param>
    /// <param name="dataSourceKey">Only reports of this data source, or null for all of them</param>
    /// <param name="excludeTemplates">True to drop predefined templates; false to include them</param>
    /// <param name="pageIndex">The page index (0-based)</param>
    /// <param name="pageSize">The page size</param>
    /// <param name="includeDeleted">True to include soft-deleted reports</param>
    /// <returns>A <see cref="Task"/> containing the page of saved reports</returns>
    Task<IPagedList<ReportDefinition>> GetAllAsync(int storeId = 0, int visibleToCustomerId = 0,
        string dataSourceKey = null, bool excludeTemplates = false, int pageIndex = 0, int pageSize = int.MaxValue,
        bool includeDeleted = false);

    /// <summary>
    /// Insert a saved report (validated first).
    /// </summary>
    /// <param name="reportDefinition">The report definition</param>
    /// <returns>A <see cref="Task"/> containing the validation errors, empty on success</returns>
    Task<IList<ReportValidationError>> InsertAsync(ReportDefinition reportDefinition);

    /// <summary>
    /// Update a saved report (validated first).
    /// </summary>
    /// <param name="reportDefinition">The report definition</param>
    /// <returns>A <see cref="Task"/> containing the validation errors, empty on success</returns>
    Task<IList<ReportValidationError>> UpdateAsync(ReportDefinition reportDefinition);

    /// <summary>
    /// Touch the run metadata after a successful run or export.
    /// </summary>
    /// <param name="reportDefinition">The report definition</param>
    /// <returns>A <see cref="Task"/></returns>
    Task UpdateLastRunAsync(ReportDefinition reportDefinition);

    /// <summary>
    /// Delete a saved report.
    /// </summary>
    /// <param name="reportDefinition">The report definition</param>
    /// <returns>A <see cref="Task"/></returns>
    Task DeleteAsync(ReportDefinition reportDefinition);

    /// <summary>
    /// Serialize a definition.
    /// </summary>
    /// <param name="data">The definition to serialize</param>
    /// <returns>The JSON</returns>
    string Serialize(ReportDefinitionData data);

    /// <summary>
    /// Deserialize stored JSON. False (with no exception) when the blob is malformed.
    /// </summary>
    /// <param name="definitionJson">The stored JSON</param>
    /// <param name="data">The deserialized definition, or null when the blob is malformed</param>
    /// <returns>True when the JSON was read</returns>
    bool TryDeserialize(string definitionJson, out ReportDefinitionData data);
}
