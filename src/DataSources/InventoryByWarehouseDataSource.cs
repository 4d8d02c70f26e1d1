/*
 * Supplies the inventory report source: a static list of field descriptors and a query that yields
 * one InventoryReportRow per product-warehouse stock record. Each descriptor ties a dotted field
 * key such as inventory.availableQuantity to a label resource key, a selector on the row type, the
 * operator set its filters may use and, where given, a format, hint or sensitivity. CreateQuery
 * returns a deferred LINQ projection over the three repositories set in the constructor, which are
 * the only instance state.
 */
using Nop.Data;
using Nop.Plugin.Misc.ReportBuilder.DataSources.Rows;

namespace Nop.Plugin.Misc.ReportBuilder.DataSources;

/// <summary>
/// Stock on hand per product and warehouse. StockQuantity is what is physically in the warehouse;
/// ReservedQuantity is the part earmarked for open orders; AvailableQuantity is the difference.
/// Product cost is reported with Cost sensitivity; every other field is Normal sensitivity.
/// </summary>
public class InventoryByWarehouseDataSource : IReportDataSource
{
    #region Constants

    /// <summary>
    /// Key returns this value, and the registry builds an ordinal, case-sensitive dictionary on
    /// Key. The exact spelling therefore matters, and another source reusing this value would make
    /// that dictionary's construction throw.
    /// </summary>
    public const string SourceKey = "InventoryByWarehouse";

    /// <summary>
    /// All resource keys derive from this prefix. For example, the warehouse label becomes
    /// Plugins.Misc.ReportBuilder.DataSources.InventoryByWarehouse.Fields.WarehouseName.
    /// </summary>
    private const string ResourcePrefix = "Plugins.Misc.ReportBuilder.DataSources.InventoryByWarehouse";

    #endregion

    #region Fields

    /// <summary>
    /// The query joins these repositories; the fields below read rows through InventoryReportRow
    /// rather than these entities.
    /// </summary>
    private readonly IRepository<Nop.Core.Domain.Catalog.Product> _productRepository;
    private readonly IRepository<Nop.Core.Domain.Catalog.ProductWarehouseInventory> _inventoryRepository;
    private readonly IRepository<Nop.Core.Domain.Shipping.Warehouse> _warehouseRepository;

    #endregion

    #region Ctor

    /// <summary>
    /// Only stores the repositories; nothing touches the database until the result of CreateQuery
    /// is enumerated.
    /// </summary>
    public InventoryByWarehouseDataSource(IRepository<Nop.Core.Domain.Catalog.Product> productRepository,
        IRepository<Nop.Core.Domain.Catalog.ProductWarehouseInventory> inventoryRepository,
        IRepository<Nop.Core.Domain.Shipping.Warehouse> warehouseRepository)
    {
        _productRepository = productRepository;
        _inventoryRepository = inventoryRepository;
        _warehouseRepository = warehouseRepository;
    }

    #endregion

    #region Properties

    public string Key => SourceKey;

    /// <summary>
    /// Resolves to the prefix plus .Name, the resource key for this source's display name.
    /// </summary>
    public string NameResourceKey => $"{ResourcePrefix}.Name";

    /// <summary>
    /// Must name the element type CreateQuery projects into, because every selector in the field
    /// list is written against InventoryReportRow.
    /// </summary>
    public Type RowType => typeof(InventoryReportRow);

    public IReadOnlyList<FieldDescriptor> Fields => _fields;

    /// <summary>
    /// Built once when the type initializes and shared by every instance, so Fields returns the
    /// same list each time. Descriptors that pass no format or sensitivity argument take whatever
    /// defaults FieldDescriptor.Create declares.
    /// </summary>
    private static readonly IReadOnlyList<FieldDescriptor> _fields =
    [
        FieldDescriptor.Create<InventoryReportRow, string>(
            "warehouse.name",
            $"{ResourcePrefix}.Fields.WarehouseName",
            row => row.WarehouseName, OperatorSets.Text),
        FieldDescriptor.Create<InventoryReportRow, string>(
            "product.name",
            $"{ResourcePrefix}.Fields.ProductName",
            row => row.ProductName, OperatorSets.Text),
        FieldDescriptor.Create<InventoryReportRow, string>(
            "product.sku",
            $"{ResourcePrefix}.Fields.ProductSku",
            row => row.ProductSku, OperatorSets.Text),
        FieldDescriptor.Create<InventoryReportRow, bool>(
            "product.published",
            $"{ResourcePrefix}.Fields.ProductPublished",
            row => row.ProductPublished, OperatorSets.Boolean, FieldFormat.Boolean),
        FieldDescriptor.Create<InventoryReportRow, decimal>(
            "product.price",
            $"{ResourcePrefix}.Fields.ProductPrice",
            row => row.ProductPrice, OperatorSets.Number, FieldFormat.Currency),
        FieldDescriptor.Create<InventoryReportRow, decimal>(
            "product.cost",
            $"{ResourcePrefix}.Fields.ProductCost",
            row => row.ProductCost, OperatorSets.Number, FieldFormat.Currency, FieldSensitivity.Cost),
        FieldDescriptor.Create<InventoryReportRow, int>(
            "inventory.stockQuantity",
            $"{ResourcePrefix}.Fields.StockQuantity",
            row => row.StockQuantity, OperatorSets.Number, FieldFormat.Integer),
        FieldDescriptor.Create<InventoryReportRow, int>(
            "inventory.reservedQuantity",
            $"{ResourcePrefix}.Fields.ReservedQuantity",
            row => row.ReservedQuantity, OperatorSets.Number, FieldFormat.Integer),
        FieldDescriptor.Create<InventoryReportRow, int>(
            "inventory.availableQuantity",
            $"{ResourcePrefix}.Fields.AvailableQuantity",
            row => row.AvailableQuantity, OperatorSets.Number, FieldFormat.Integer,
            hintResourceKey: $"{ResourcePrefix}.Fields.AvailableQuantity.Hint"),
    ];

    #endregion

    #region Methods

    /// <summary>
    /// storeId is not read. Both joins are inner, so a stock record whose product or warehouse row
    /// is missing is left out, as is every record of a product flagged Deleted. Unpublished
    /// products still appear, with ProductPublished false.
    /// </summary>
    public IQueryable CreateQuery(int storeId)
    {
        // Stock is not kept per store, so every store sees the same rows: one per inventory record
        // of a non-deleted product, in SQL so filters, sorts and paging are pushed down.
        return from inventory in _inventoryRepository.Table
               join product in _productRepository.Table on inventory.ProductId equals product.Id
               join warehouse in _warehouseRepository.Table on inventory.WarehouseId equals warehouse.Id
               where !product.Deleted
               select new InventoryReportRow
               {
                   // The key is the inventory record id, so a product stocked in two warehouses
                   // yields two rows with different ids. AvailableQuantity is computed in SQL with
                   // no floor: stock 10 and reserved 3 give 7, while reserved 12 against stock 10
                   // gives -2.
                   SourceEntityId = inventory.Id,
                   WarehouseName = warehouse.Name,
                   ProductName = product.Name,
                   ProductSku = product.Sku,
                   ProductPublished = product.Published,
                   ProductPrice = product.Price,
                   ProductCost = product.ProductCost,
                   StockQuantity = inventory.StockQuantity,
                   ReservedQuantity = inventory.ReservedQuantity,
                   AvailableQuantity = inventory.StockQuantity - inventory.ReservedQuantity
               };
    }

    #endregion
}
