namespace Nop.Plugin.Misc.ReportBuilder.DataSources;

/// <summary>
/// Indexes every registered IReportDataSource implementation, keyed by IReportDataSource.Key.
/// Keys are the persisted identity a report stores, so the registry resolves that string back to
/// a source instance.
/// </summary>
public class ReportDataSourceRegistry : IReportDataSourceRegistry
{
    #region Fields

    private readonly Dictionary<string, IReportDataSource> _sources;

    #endregion

    #region Ctor

    public ReportDataSourceRegistry(IEnumerable<IReportDataSource> sources)
    {
        // ToDictionary throws when two sources share a Key, so a duplicate fails construction.
        // Matching is ordinal, so a key differing only in case will not resolve.
        _sources = sources.ToDictionary(source => source.Key, StringComparer.Ordinal);
    }

    #endregion

    #region Methods

    public IReadOnlyCollection<IReportDataSource> GetAll()
    {
        return _sources.Values;
    }

    public IReportDataSource GetByKey(string key)
    {
        // Null, empty or unknown keys all return null instead of throwing, so callers must handle
        // a report whose source is no longer registered.
        return !string.IsNullOrEmpty(key) && _sources.TryGetValue(key, out var source)
            ? source
            : null;
    }

    #endregion
}
