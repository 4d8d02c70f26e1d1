/*
 * Saves report definitions through the repository. Inserts and updates go through ValidateForSave
 * first, and any errors it finds are returned without writing. When validation passes, the
 * entity's DataSourceKey and SchemaVersion columns are set from the JSON payload, so they always
 * match what was validated. Serialize and TryDeserialize share one options instance, so reads
 * accept whatever writes produce. GetAllAsync adds only the filters whose arguments are set, then
 * sorts for stable paging.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Nop.Core;
using Nop.Data;
using Nop.Plugin.Misc.ReportBuilder.Domain;

namespace Nop.Plugin.Misc.ReportBuilder.Services;

/// <summary>
/// Default implementation of <see cref="IReportDefinitionService"/>. Every create/update is
/// validated by a real <c>ReportQueryBuilder.TryBuild</c> before it is allowed to persist —
/// a definition that cannot actually build is never saved.
/// </summary>
public class ReportDefinitionService(
    IRepository<ReportDefinition> reportDefinitionRepository,
    IReportQueryBuilder queryBuilder) : IReportDefinitionService
{
    #region Fields

    private readonly IRepository<ReportDefinition> _reportDefinitionRepository = reportDefinitionRepository;
    private readonly IReportQueryBuilder _queryBuilder = queryBuilder;

    /// <summary>
    /// Reading matches property names regardless of case and accepts numbers written as JSON
    /// strings, such as "PageSize": "50". Writing keeps the declared property names.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString
    };

    #endregion

    #region Private methods

    /// <summary>
    /// Validates a report definition's persisted payload by attempting a real build of it,
    /// so a definition that cannot build successfully is never saved. The built output is
    /// discarded afterward: no SQL is persisted.
    /// </summary>
    private IList<ReportValidationError> ValidateForSave(ReportDefinition reportDefinition)
    {
        ArgumentNullException.ThrowIfNull(reportDefinition);

        // Null, blank and unparsable JSON, and the literal JSON null, all end here with one
        // MalformedDefinition error and an empty message.
        if (!TryDeserialize(reportDefinition.DefinitionJson, out var data))
            return [new ReportValidationError("MalformedDefinition", "")];

        // The build runs against the definition's own store id with sensitive data included. Only
        // its errors matter here, and the built query is dropped.
        var buildResult = _queryBuilder.TryBuild(data, reportDefinition.StoreId, includeSensitiveData: true);
        if (!buildResult.Success)
            return buildResult.Errors;

        // These are set only after a successful build, so a rejected save leaves the entity's
        // fields unchanged.
        reportDefinition.DataSourceKey = data.DataSourceKey;
        reportDefinition.SchemaVersion = data.SchemaVersion;
        return [];
    }

    #endregion

    #region Methods

    /// <inheritdoc />
    public async Task<ReportDefinition> GetByIdAsync(int reportDefinitionId)
    {
        return await _reportDefinitionRepository.GetByIdAsync(reportDefinitionId, null, false);
    }

    /// <inheritdoc />
    public async Task<IPagedList<ReportDefinition>> GetAllAsync(int storeId = 0, int visibleToCustomerId = 0, string dataSourceKey = null, bool excludeTemplates = false, int pageIndex = 0, int pageSize = int.MaxValue, bool includeDeleted = false)
    {
        return await _reportDefinitionRepository.GetAllPagedAsync(query =>
        {
            // StoreId 0 means all stores. For example, storeId 3 returns rows with StoreId 3 or 0,
            // while storeId 0 skips this filter entirely.
            if (storeId > 0)
                query = query.Where(definition => definition.StoreId == storeId || definition.StoreId == 0);

            // A customer sees shared definitions plus the ones they own. visibleToCustomerId 0
            // applies no ownership filter.
            if (visibleToCustomerId > 0)
                query = query.Where(definition => definition.IsShared || definition.OwnerCustomerId == visibleToCustomerId);

            if (!string.IsNullOrEmpty(dataSourceKey))
                query = query.Where(definition => definition.DataSourceKey == dataSourceKey);

            if (excludeTemplates)
                query = query.Where(definition => !definition.IsSeededTemplate);

            // Sorting by Id after Name keeps page boundaries stable when two definitions share a
            // name.
            return query.OrderBy(definition => definition.Name).ThenBy(definition => definition.Id);
        }, pageIndex, pageSize, includeDeleted);
    }

    /// <inheritdoc />
    public async Task<IList<ReportValidationError>> InsertAsync(ReportDefinition reportDefinition)
    {
        var errors = ValidateForSave(reportDefinition);
        if (errors.Count > 0)
            return errors;

        // On insert both timestamps get the same value, so UpdatedOnUtc never precedes
        // CreatedOnUtc.
        reportDefinition.CreatedOnUtc = DateTime.UtcNow;
        reportDefinition.UpdatedOnUtc = reportDefinition.CreatedOnUtc;

        await _reportDefinitionRepository.InsertAsync(reportDefinition);
        return errors;
    }

    /// <inheritdoc />
    public async Task<IList<ReportValidationError>> UpdateAsync(ReportDefinition reportDefinition)
    {
        var errors = ValidateForSave(reportDefinition);
        if (errors.Count > 0)
            return errors;

        // CreatedOnUtc is left untouched, so the original creation time survives edits.
        reportDefinition.UpdatedOnUtc = DateTime.UtcNow;

        await _reportDefinitionRepository.UpdateAsync(reportDefinition);
        return errors;
    }

    /// <inheritdoc />
    public async Task UpdateLastRunAsync(ReportDefinition reportDefinition)
    {
        ArgumentNullException.ThrowIfNull(reportDefinition);

        // This path skips ValidateForSave, so a stored definition can be stamped with a run time
        // even if its JSON would no longer pass validation.
        reportDefinition.LastRunOnUtc = DateTime.UtcNow;

        await _reportDefinitionRepository.UpdateAsync(reportDefinition, false);
    }

    /// <inheritdoc />
    public async Task DeleteAsync(ReportDefinition reportDefinition)
    {
        ArgumentNullException.ThrowIfNull(reportDefinition);

        await _reportDefinitionRepository.DeleteAsync(reportDefinition);
    }

    /// <inheritdoc />
    public string Serialize(ReportDefinitionData data)
    {
        ArgumentNullException.ThrowIfNull(data);

        return JsonSerializer.Serialize(data, _jsonOptions);
    }

    /// <inheritdoc />
    public bool TryDeserialize(string definitionJson, out ReportDefinitionData data)
    {
        data = null;

        if (string.IsNullOrWhiteSpace(definitionJson))
            return false;

        try
        {
            // Malformed JSON throws JsonException, caught below. The literal null returns null
            // instead, and the check after the try turns that into false.
            data = JsonSerializer.Deserialize<ReportDefinitionData>(definitionJson, _jsonOptions);
        }
        catch (JsonException)
        {
            return false;
        }

        return data != null;
    }

    #endregion
}
