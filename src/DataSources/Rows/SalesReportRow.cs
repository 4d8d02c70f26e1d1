/*
 * Flat row filled by SalesDataSource, one order item per instance, with SourceEntityId as the
 * order item id. Statuses hold raw numeric ids, which that source's descriptors relate to
 * OrderStatus and PaymentStatus. Customer and country values may be empty when its left joins find
 * no match.
 */
namespace Nop.Plugin.Misc.ReportBuilder.DataSources.Rows;

public class SalesReportRow : IReportRow
{
    public int SourceEntityId { get; set; }

    public DateTime OrderCreatedOnUtc { get; set; }

    public string OrderNumber { get; set; }

    public int OrderStatusId { get; set; }

    public int PaymentStatusId { get; set; }

    public int StoreId { get; set; }

    public string ProductName { get; set; }

    public string ProductSku { get; set; }

    public int Quantity { get; set; }

    public decimal UnitPriceExclTax { get; set; }

    public decimal UnitPriceInclTax { get; set; }

    public decimal PriceExclTax { get; set; }

    public decimal PriceInclTax { get; set; }

    public decimal DiscountAmountExclTax { get; set; }

    public decimal OriginalProductCost { get; set; }

    public string CustomerEmail { get; set; }

    public string CustomerName { get; set; }

    public string BillingCountry { get; set; }
}
