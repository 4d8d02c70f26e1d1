namespace Nop.Plugin.Misc.ReportBuilder.DataSources;

/// <summary>
/// Keys are stored in saved reports. When GetByKey returns null for a key, that report's data
/// source is treated as unknown.
/// </summary>
public interface IReportDataSourceRegistry
{
    /// <summary>
    /// Every registered source.
    /// </summary>
    /// <returns>The sources</returns>
    IReadOnlyCollection<IReportDataSource> GetAll();

    /// <summary>
    /// Resolve a source by key. Returns null when the key is not registered.
    /// </summary>
    /// <param name="key">The registry key</param>
    /// <returns>The source, or null</returns>
    IReportDataSource GetByKey(string key);
}
