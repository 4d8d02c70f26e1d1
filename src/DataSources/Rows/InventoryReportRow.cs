/*
 * Flat row filled by InventoryByWarehouseDataSource, where SourceEntityId is the inventory record
 * id. AvailableQuantity is not computed here; that query sets it to stock minus reserved.
 */
namespace Nop.Plugin.Misc.ReportBuilder.DataSources.Rows;

public class InventoryReportRow : IReportRow
{
    public int SourceEntityId { get; set; }

    public string WarehouseName { get; set; }

    public string ProductName { get; set; }

    public string ProductSku { get; set; }

    public bool ProductPublished { get; set; }

    public decimal ProductPrice { get; set; }

    public decimal ProductCost { get; set; }

    public int StockQuantity { get; set; }

    public int ReservedQuantity { get; set; }

    public int AvailableQuantity { get; set; }
}
