/*
 * Holds flat, settable properties with no logic, so a query projection can fill them by name.
 * Dates are UTC DateTime values, and the store appears only as a numeric id.
 */
namespace Nop.Plugin.Misc.ReportBuilder.DataSources.Rows;

/// <summary>
/// Row shape for customer reports, filled by CustomersDataSource.
/// </summary>
public class CustomerReportRow : IReportRow
{
    public int SourceEntityId { get; set; }

    public string Email { get; set; }

    public string FullName { get; set; }

    public string Company { get; set; }

    public bool Active { get; set; }

    public DateTime CreatedOnUtc { get; set; }

    public DateTime LastActivityDateUtc { get; set; }

    public int RegisteredInStoreId { get; set; }
}
