namespace Nop.Plugin.Misc.ReportBuilder.Services;

/// <summary>
/// Builds a runnable query from a stored definition.
/// </summary>
public interface IReportQueryBuilder
{
    /// <summary>
    /// Validate the definition and shape the query.
    /// </summary>
    /// <param name="definition">The definition</param>
    /// <param name="storeId">The current store id, or 0 for all stores</param>
    /// <param name="includeSensitiveData">True if the caller may use sensitive fields</param>
    /// <returns>The build result</returns>
    ReportBuildResult TryBuild(ReportDefinitionData definition, int storeId, bool includeSensitiveData);
}
