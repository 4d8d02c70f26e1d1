using Nop.Plugin.Misc.ReportBuilder.DataSources;

namespace Nop.Plugin.Misc.ReportBuilder.Services;

/// <summary>
/// A built report: a source-backed LINQ expression plus a projection delegate for the
/// selected output columns. Preview and exports execute this so filters, ordering and
/// paging are pushed to SQL.
/// </summary>
public class ReportQuery
{
    /// <summary>
    /// Gets the expression whose elements carry the selected columns.
    /// </summary>
    public IQueryable Query { get; init; } = default!;

    /// <summary>
    /// Gets the element type of <see cref="Query"/>.
    /// </summary>
    public Type RowType { get; init; } = default!;

    /// <summary>
    /// Gets the output columns in display order.
    /// </summary>
    public IReadOnlyList<FieldDescriptor> Columns { get; init; } = default!;

    /// <summary>
    /// Gets the delegate that materialises one output row (in <see cref="Columns"/> order)
    /// from a final query element.
    /// </summary>
    public Func<object, object[]> Projector { get; init; } = default!;
}
