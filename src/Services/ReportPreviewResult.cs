using Nop.Plugin.Misc.ReportBuilder.DataSources;

namespace Nop.Plugin.Misc.ReportBuilder.Services;

/// <summary>
/// One page of report preview data.
/// </summary>
public class ReportPreviewResult
{
    /// <summary>
    /// Gets a value indicating the report passed validation and executed.
    /// </summary>
    public bool Success => Errors.Count == 0;

    /// <summary>
    /// Gets the validation failures returned when the report is incomplete or invalid.
    /// </summary>
    public IList<ReportValidationError> Errors { get; } = new List<ReportValidationError>();

    /// <summary>
    /// Gets or sets the output columns in display order.
    /// </summary>
    public IReadOnlyList<FieldDescriptor> Columns { get; set; } = Array.Empty<FieldDescriptor>();

    /// <summary>
    /// Gets or sets the rows for the requested page. Each inner array matches <see cref="Columns"/>.
    /// </summary>
    public IReadOnlyList<object[]> Rows { get; set; } = Array.Empty<object[]>();

    /// <summary>
    /// Gets or sets the total rows matching the query.
    /// </summary>
    public int TotalCount { get; set; }

    /// <summary>
    /// Gets or sets the zero-based page index.
    /// </summary>
    public int PageIndex { get; set; }

    /// <summary>
    /// Gets or sets the requested page size.
    /// </summary>
    public int PageSize { get; set; }
}
