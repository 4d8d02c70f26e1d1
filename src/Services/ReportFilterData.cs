namespace Nop.Plugin.Misc.ReportBuilder.Services;

/// <summary>
/// A filter applied to a data source field. Values are stored as plain strings.
/// </summary>
public class ReportFilterData
{
    /// <summary>
    /// Gets or sets the data source field key.
    /// </summary>
    public string FieldKey { get; set; }

    /// <summary>
    /// Gets or sets the comparison operator.
    /// </summary>
    public string Operator { get; set; }

    /// <summary>
    /// Gets or sets the comparison values.
    /// </summary>
    public IList<string> Values { get; set; } = new List<string>();
}
