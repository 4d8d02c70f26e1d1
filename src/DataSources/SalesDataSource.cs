/*
 * Feeds sales reports with one row per order item of a non-deleted order, optionally narrowed to
 * one store. CreateQuery first composes the order filter. It then inner-joins order items, orders
 * and products, left-joins customer, billing address and country, and projects into
 * SalesReportRow; the result stays deferred until the caller enumerates it. The static field list
 * maps stable keys to row properties, label resource keys, operator sets and formats, and marks
 * the original cost field Cost and the customer email and name fields Pii. The six repositories
 * set in the constructor are the only instance state.
 */
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Data;
using Nop.Plugin.Misc.ReportBuilder.DataSources.Rows;

namespace Nop.Plugin.Misc.ReportBuilder.DataSources;

/// <summary>
/// Sales by order line: one row per order item, denormalized with the order, billing country,
/// product and customer it belongs to. Order and payment statuses are declared as enumerations
/// over their numeric ids.
/// </summary>
public class SalesDataSource : IReportDataSource
{
    #region Constants

    /// <summary>
    /// Key returns this value, and the registry indexes sources by it with ordinal comparison. It
    /// must therefore keep its exact casing and stay distinct from every other source's key, such
    /// as InventoryByWarehouse.
    /// </summary>
    public const string SourceKey = "Sales";

    /// <summary>
    /// Every resource key below derives from this prefix; the order number label, for example,
    /// becomes Plugins.Misc.ReportBuilder.DataSources.Sales.Fields.OrderNumber.
    /// </summary>
    private const string ResourcePrefix = "Plugins.Misc.ReportBuilder.DataSources.Sales";

    #endregion

    #region Fields

    /// <summary>
    /// The address and country repositories serve only the billing country lookup: the order's
    /// BillingAddressId leads to an address, and that address's CountryId leads to the country
    /// name.
    /// </summary>
    private readonly IRepository<Nop.Core.Domain.Common.Address> _addressRepository;
    private readonly IRepository<Nop.Core.Domain.Directory.Country> _countryRepository;
    /// <summary>
    /// Read only for the customer's email, first name and last name.
    /// </summary>
    private readonly IRepository<Nop.Core.Domain.Customers.Customer> _customerRepository;
    private readonly IRepository<Nop.Core.Domain.Orders.Order> _orderRepository;
    private readonly IRepository<Nop.Core.Domain.Orders.OrderItem> _orderItemRepository;
    private readonly IRepository<Nop.Core.Domain.Catalog.Product> _productRepository;

    #endregion

    #region Ctor

    /// <summary>
    /// Only stores the repositories; no query runs until the result of CreateQuery is enumerated.
    /// </summary>
    public SalesDataSource(IRepository<Nop.Core.Domain.Common.Address> addressRepository,
        IRepository<Nop.Core.Domain.Directory.Country> countryRepository,
        IRepository<Nop.Core.Domain.Customers.Customer> customerRepository,
        IRepository<Nop.Core.Domain.Orders.Order> orderRepository,
        IRepository<Nop.Core.Domain.Orders.OrderItem> orderItemRepository,
        IRepository<Nop.Core.Domain.Catalog.Product> productRepository)
    {
        _addressRepository = addressRepository;
        _countryRepository = countryRepository;
        _customerRepository = customerRepository;
        _orderRepository = orderRepository;
        _orderItemRepository = orderItemRepository;
        _productRepository = productRepository;
    }

    #endregion

    #region Properties

    public string Key => SourceKey;

    public string NameResourceKey => $"{ResourcePrefix}.Name";

    /// <summary>
    /// Must match the element type CreateQuery projects into, since every selector in the field
    /// list reads SalesReportRow.
    /// </summary>
    public Type RowType => typeof(SalesReportRow);

    public IReadOnlyList<FieldDescriptor> Fields => _fields;

    /// <summary>
    /// Built once and shared by every instance. The two status fields select raw int ids and pass
    /// enumType, so their values can be related to OrderStatus or PaymentStatus names while filters
    /// compare the ints through the Enumeration operators. order.storeId is exposed as a plain
    /// number, so a query covering all stores can still be filtered by store.
    /// </summary>
    private static readonly IReadOnlyList<FieldDescriptor> _fields =
    [
        FieldDescriptor.Create<SalesReportRow, DateTime>(
            "order.createdOnUtc",
            $"{ResourcePrefix}.Fields.OrderCreatedOnUtc",
            row => row.OrderCreatedOnUtc, OperatorSets.Date, FieldFormat.DateTime),
        FieldDescriptor.Create<SalesReportRow, string>(
            "order.number",
            $"{ResourcePrefix}.Fields.OrderNumber",
            row => row.OrderNumber, OperatorSets.Text),
        FieldDescriptor.Create<SalesReportRow, int>(
            "order.status",
            $"{ResourcePrefix}.Fields.OrderStatus",
            row => row.OrderStatusId, OperatorSets.Enumeration, FieldFormat.Enumeration,
            enumType: typeof(OrderStatus)),
        FieldDescriptor.Create<SalesReportRow, int>(
            "order.paymentStatus",
            $"{ResourcePrefix}.Fields.PaymentStatus",
            row => row.PaymentStatusId, OperatorSets.Enumeration, FieldFormat.Enumeration,
            enumType: typeof(PaymentStatus)),
        FieldDescriptor.Create<SalesReportRow, int>(
            "order.storeId",
            $"{ResourcePrefix}.Fields.StoreId",
            row => row.StoreId, OperatorSets.Number, FieldFormat.Integer),
        FieldDescriptor.Create<SalesReportRow, string>(
            "product.name",
            $"{ResourcePrefix}.Fields.ProductName",
            row => row.ProductName, OperatorSets.Text),
        FieldDescriptor.Create<SalesReportRow, string>(
            "product.sku",
            $"{ResourcePrefix}.Fields.ProductSku",
            row => row.ProductSku, OperatorSets.Text),
        FieldDescriptor.Create<SalesReportRow, int>(
            "line.quantity",
            $"{ResourcePrefix}.Fields.Quantity",
            row => row.Quantity, OperatorSets.Number, FieldFormat.Integer),
        FieldDescriptor.Create<SalesReportRow, decimal>(
            "line.unitPriceExclTax",
            $"{ResourcePrefix}.Fields.UnitPriceExclTax",
            row => row.UnitPriceExclTax, OperatorSets.Number, FieldFormat.Currency),
        FieldDescriptor.Create<SalesReportRow, decimal>(
            "line.unitPriceInclTax",
            $"{ResourcePrefix}.Fields.UnitPriceInclTax",
            row => row.UnitPriceInclTax, OperatorSets.Number, FieldFormat.Currency),
        FieldDescriptor.Create<SalesReportRow, decimal>(
            "line.priceExclTax",
            $"{ResourcePrefix}.Fields.PriceExclTax",
            row => row.PriceExclTax, OperatorSets.Number, FieldFormat.Currency),
        FieldDescriptor.Create<SalesReportRow, decimal>(
            "line.priceInclTax",
            $"{ResourcePrefix}.Fields.PriceInclTax",
            row => row.PriceInclTax, OperatorSets.Number, FieldFormat.Currency),
        FieldDescriptor.Create<SalesReportRow, decimal>(
            "line.discountExclTax",
            $"{ResourcePrefix}.Fields.DiscountAmountExclTax",
            row => row.DiscountAmountExclTax, OperatorSets.Number, FieldFormat.Currency),
        FieldDescriptor.Create<SalesReportRow, decimal>(
            "line.originalProductCost",
            $"{ResourcePrefix}.Fields.OriginalProductCost",
            row => row.OriginalProductCost, OperatorSets.Number, FieldFormat.Currency, FieldSensitivity.Cost,
            hintResourceKey: $"{ResourcePrefix}.Fields.OriginalProductCost.Hint"),
        FieldDescriptor.Create<SalesReportRow, string>(
            "customer.email",
            $"{ResourcePrefix}.Fields.CustomerEmail",
            row => row.CustomerEmail, OperatorSets.Text, FieldFormat.Text, FieldSensitivity.Pii),
        FieldDescriptor.Create<SalesReportRow, string>(
            "customer.name",
            $"{ResourcePrefix}.Fields.CustomerName",
            row => row.CustomerName, OperatorSets.Text, FieldFormat.Text, FieldSensitivity.Pii),
        FieldDescriptor.Create<SalesReportRow, string>(
            "order.billingCountry",
            $"{ResourcePrefix}.Fields.BillingCountry",
            row => row.BillingCountry, OperatorSets.Text),
    ];

    #endregion

    #region Methods

    /// <summary>
    /// A storeId of 0 or below means all stores: 0 returns lines from every store, while 3 keeps
    /// only orders whose StoreId is 3. Products are inner-joined without a Deleted check. A line
    /// whose product is flagged deleted still appears, but a line whose product row no longer
    /// exists drops out.
    /// </summary>
    public IQueryable CreateQuery(int storeId)
    {
        // Deleted orders never appear; a positive store id keeps only that store's orders.
        var orders = _orderRepository.Table.Where(order => !order.Deleted);
        // The store condition is composed onto the orders query before the join, so it becomes
        // part of the same SQL statement instead of being applied to rows afterwards.
        if (storeId > 0)
        {
            orders = orders.Where(order => order.StoreId == storeId);
        }

        // One row per order item. Customer, billing address and country are left joins, so an order
        // without them still lists with those columns empty. The projection stays an IQueryable, so
        // the report's filters, sorts and paging run in SQL.
        return from orderItem in _orderItemRepository.Table
               join order in orders on orderItem.OrderId equals order.Id
               join product in _productRepository.Table on orderItem.ProductId equals product.Id
               from customer in _customerRepository.Table.Where(customer => customer.Id == order.CustomerId).DefaultIfEmpty()
               from address in _addressRepository.Table.Where(address => address.Id == order.BillingAddressId).DefaultIfEmpty()
               from country in _countryRepository.Table.Where(country => country.Id == address.CountryId).DefaultIfEmpty()
               select new SalesReportRow
               {
                   // The key is the order item id, so an order with three items gives three rows
                   // that share an order number but have distinct ids. Customer name is built as
                   // first name, a space, then last name, so Ann and Lee give "Ann Lee". When no
                   // customer matches, the name is null rather than a lone space. When the billing
                   // address is missing, the country join has no CountryId to match, so
                   // BillingCountry is empty as well.
                   SourceEntityId = orderItem.Id,
                   OrderCreatedOnUtc = order.CreatedOnUtc,
                   OrderNumber = order.CustomOrderNumber,
                   OrderStatusId = order.OrderStatusId,
                   PaymentStatusId = order.PaymentStatusId,
                   StoreId = order.StoreId,
                   ProductName = product.Name,
                   ProductSku = product.Sku,
                   Quantity = orderItem.Quantity,
                   UnitPriceExclTax = orderItem.UnitPriceExclTax,
                   UnitPriceInclTax = orderItem.UnitPriceInclTax,
                   PriceExclTax = orderItem.PriceExclTax,
                   PriceInclTax = orderItem.PriceInclTax,
                   DiscountAmountExclTax = orderItem.DiscountAmountExclTax,
                   OriginalProductCost = orderItem.OriginalProductCost,
                   CustomerEmail = customer.Email,
                   CustomerName = customer == null ? null : customer.FirstName + " " + customer.LastName,
                   BillingCountry = country.Name
               };
    }

    #endregion
}
