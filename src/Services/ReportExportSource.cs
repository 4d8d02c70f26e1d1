using Nop.Plugin.Misc.ReportBuilder.DataSources;

namespace Nop.Plugin.Misc.ReportBuilder.Services;

/// <summary>
/// Row source for exports: the typed columns plus a guardrail-capped enumeration.
/// </summary>
public class ReportExportSource
{
    /// <summary>
    /// Gets a value indicating the report passed validation.
    /// </summary>
    public bool Success => Errors.Count == 0;

    /// <summary>
    /// Gets the validation errors.
    /// </summary>
    public IList<ReportValidationError> Errors { get; } = new List<ReportValidationError>();

    /// <summary>
    /// Gets or sets the output columns.
    /// </summary>
    public IReadOnlyList<FieldDescriptor> Columns { get; set; } = Array.Empty<FieldDescriptor>();

    /// <summary>
    /// Gets or sets the guardrail-capped rows.
    /// </summary>
    public IAsyncEnumerable<object[]> Rows { get; set; } = default!;
}
