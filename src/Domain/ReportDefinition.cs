using Nop.Core;
using Nop.Core.Domain.Common;

namespace Nop.Plugin.Misc.ReportBuilder.Domain;

/// <summary>
/// A persisted report definition. The definition itself (data source, columns, filters,
/// aggregation, breakdown, grid layout) lives in a versioned JSON document rather than in a
/// relational column per query parameter.
/// </summary>
public class ReportDefinition : BaseEntity, ISoftDeletedEntity
{
    public string Name { get; set; }

    public string Description { get; set; }

    /// <summary>
    /// Registry key identifying which report data source owns this report.
    /// </summary>
    public string DataSourceKey { get; set; }

    /// <summary>
    /// Owning store.
    /// </summary>
    public int StoreId { get; set; }

    /// <summary>
    /// Identifier of the customer who owns the report.
    /// </summary>
    public int OwnerCustomerId { get; set; }

    /// <summary>
    /// Whether the report is shared with other customers.
    /// </summary>
    public bool IsShared { get; set; }

    /// <summary>
    /// True for the curated report templates seeded by the plugin.
    /// </summary>
    public bool IsSeededTemplate { get; set; }

    /// <summary>Serialized report definition JSON.</summary>
    public string DefinitionJson { get; set; }

    /// <summary>
    /// Version of the schema the definition JSON was written with.
    /// </summary>
    public int SchemaVersion { get; set; }

    /// <summary>
    /// Null until the report has been run.
    /// </summary>
    public DateTime? LastRunOnUtc { get; set; }

    public DateTime CreatedOnUtc { get; set; }

    public DateTime UpdatedOnUtc { get; set; }

    /// <summary>
    /// Soft delete: rows stay in the table and are only flagged, so queries must filter on this
    /// flag.
    /// </summary>
    public bool Deleted { get; set; }
}
