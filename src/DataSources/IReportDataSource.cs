namespace Nop.Plugin.Misc.ReportBuilder.DataSources;

/// <summary>
/// Represents a report data source: a named slice of the database exposed to the designer.
/// </summary>
public interface IReportDataSource
{
    /// <summary>
    /// The unique, immutable key. This is what saved reports store in ReportDefinition.DataSourceKey.
    /// </summary>
    string Key { get; }

    /// <summary>
    /// The locale resource holding the display name, for example "Plugins.Misc.ReportBuilder.Source.Orders".
    /// </summary>
    string NameResourceKey { get; }

    /// <summary>
    /// The CLR type of one row in this source.
    /// </summary>
    Type RowType { get; }

    /// <summary>
    /// The curated field list.
    /// </summary>
    IReadOnlyList<FieldDescriptor> Fields { get; }

    /// <summary>
    /// Build the store-scoped query for this source.
    /// </summary>
    /// <param name="storeId">The current store id, or 0 for all stores</param>
    /// <returns>A queryable of <see cref="RowType"/></returns>
    IQueryable CreateQuery(int storeId);
}

/// <summary>
/// A row that remembers its primary key.
/// </summary>
public interface IReportRow
{
    /// <summary>
    /// The primary key of the entity the row was built from.
    /// </summary>
    int SourceEntityId { get; }
}
