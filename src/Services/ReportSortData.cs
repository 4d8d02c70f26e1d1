/*
 * Names a field to sort a report by, and whether the order is descending.
 */
namespace Nop.Plugin.Misc.ReportBuilder.Services;

public class ReportSortData
{
    public string? FieldKey { get; set; }

    public bool Descending { get; set; }
}
