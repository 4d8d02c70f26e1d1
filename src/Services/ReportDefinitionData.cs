using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Nop.Plugin.Misc.ReportBuilder.Services;

/// <summary>
/// JSON payload stored in the report definition's DefinitionJson column. SchemaVersion lets
/// a future plugin release reinterpret older payloads without silently changing what
/// previously-saved reports return.
/// </summary>
public class ReportDefinitionData
{
    #region Properties

    /// <summary>
    /// Gets or sets the schema version of this payload; readers must honor the version
    /// stored with each definition, never just the highest version the plugin understands.
    /// </summary>
    public int SchemaVersion { get; set; } = ReportBuilderDefaults.DefinitionSchemaVersion;

    /// <summary>
    /// Gets or sets the template key this report was cloned from, for provenance only.
    /// Omitted from the JSON when not set.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string TemplateKey { get; set; }

    /// <summary>
    /// Gets or sets the data-source key this report reads from.
    /// </summary>
    public string DataSourceKey { get; set; }

    /// <summary>
    /// Gets or sets the ordered column keys to include in the result set.
    /// </summary>
    public IList<string> Columns { get; set; } = new List<string>();

    /// <summary>
    /// Gets or sets the filters.
    /// </summary>
    public IList<ReportFilterData> Filters { get; set; } = new List<ReportFilterData>();

    /// <summary>
    /// Gets or sets the ordering clauses, applied in sequence.
    /// </summary>
    public IList<ReportSortData> Sorts { get; set; } = new List<ReportSortData>();

    /// <summary>
    /// Gets or sets the page size override.
    /// </summary>
    public int PageSize { get; set; }

    #endregion
}
