/*
 * Supplies a fixed catalogue of ready-made report definitions over the Sales, InventoryByWarehouse
 * and Customers data sources. Each template is filled in through small helpers that use string
 * field keys, operator names and string filter values. That is the same shape a saved user
 * definition has, so templates go through TryBuild's validation like any other definition. A field
 * key that its data source does not expose shows up there as an UnknownField error, not here.
 */
using System.Globalization;
using Nop.Core.Domain.Payments;
using Nop.Plugin.Misc.ReportBuilder.DataSources;

namespace Nop.Plugin.Misc.ReportBuilder.Services;

public static class ReportTemplateProvider
{
    /// <summary>
    /// Resource keys take the form prefix.templateKey.Name and prefix.templateKey.Description, for
    /// example Plugins.Misc.ReportBuilder.Templates.SalesByCountry.Name.
    /// </summary>
    private const string ResourcePrefix = "Plugins.Misc.ReportBuilder.Templates";

    /// <summary>
    /// Builds a new array of ten templates on every call and returns them in the order listed. Sort
    /// lists are applied in order, so in SalesByCountry the billing country is the primary key and
    /// the creation date breaks ties within a country.
    /// </summary>
    public static IReadOnlyList<ReportTemplate> GetTemplates()
    {
        return new[]
        {
            Template("SalesLineDetail", "Sales", new[]
            {
                "order.createdOnUtc", "order.number", "product.sku", "product.name", "line.quantity",
                "line.priceExclTax", "line.priceInclTax", "order.status", "order.billingCountry"
            }, sorts: new[] { Desc("order.createdOnUtc") }),

            Template("ProductsSoldBySku", "Sales", new[]
            {
                "product.sku", "product.name", "line.quantity", "line.priceInclTax", "order.createdOnUtc", "order.number"
            }, sorts: new[] { Desc("line.quantity") }),

            Template("SalesByCountry", "Sales", new[]
            {
                "order.billingCountry", "order.createdOnUtc", "order.number", "product.name", "line.priceInclTax"
            }, sorts: new[] { Asc("order.billingCountry"), Desc("order.createdOnUtc") }),

            Template("PendingPaymentOrders", "Sales", new[]
            {
                "order.number", "order.createdOnUtc", "order.paymentStatus", "order.status", "customer.name", "line.priceInclTax"
            }, filters: new[] { Filter("order.paymentStatus", FilterOperator.Equals, ((int)PaymentStatus.Pending).ToString(CultureInfo.InvariantCulture)) }, sorts: new[] { Asc("order.createdOnUtc") }),

            Template("StockByWarehouse", "InventoryByWarehouse", new[]
            {
                "warehouse.name", "product.sku", "product.name", "inventory.stockQuantity", "inventory.reservedQuantity",
                "inventory.availableQuantity", "product.published"
            }, sorts: new[] { Asc("warehouse.name"), Asc("product.name") }),

            Template("LowStockReorder", "InventoryByWarehouse", new[]
            {
                "warehouse.name", "product.sku", "product.name", "inventory.availableQuantity", "inventory.stockQuantity",
                "inventory.reservedQuantity"
            }, filters: new[] { Filter("inventory.availableQuantity", FilterOperator.LessThanOrEqual, "5") }, sorts: new[] { Asc("inventory.availableQuantity") }),

            Template("InventoryValuation", "InventoryByWarehouse", new[]
            {
                "warehouse.name", "product.sku", "product.name", "inventory.stockQuantity", "product.cost", "product.price"
            }, sorts: new[] { Asc("warehouse.name"), Asc("product.name") }),

            Template("NewCustomers", "Customers", new[]
            {
                "customer.createdOnUtc", "customer.fullName", "customer.email", "customer.company", "customer.active",
                "customer.registeredInStoreId"
            }, sorts: new[] { Desc("customer.createdOnUtc") }),

            Template("CustomerDirectory", "Customers", new[]
            {
                "customer.fullName", "customer.email", "customer.company", "customer.active", "customer.createdOnUtc",
                "customer.lastActivityDateUtc"
            }, sorts: new[] { Desc("customer.lastActivityDateUtc") }),

            Template("InactiveCustomers", "Customers", new[]
            {
                "customer.fullName", "customer.email", "customer.lastActivityDateUtc", "customer.createdOnUtc", "customer.company"
            }, filters: new[] { Filter("customer.active", FilterOperator.Equals, "true") }, sorts: new[] { Asc("customer.lastActivityDateUtc") })
        };
    }

    /// <summary>
    /// The template key becomes both the definition's TemplateKey and the stem of its resource
    /// keys. An omitted filters argument becomes an empty list, and the column, filter and sort
    /// arrays are copied into new lists on the definition.
    /// </summary>
    private static ReportTemplate Template(string key, string dataSourceKey, string[] columns, ReportFilterData[]? filters = null, ReportSortData[]? sorts = null)
    {
        return new ReportTemplate(
            key,
            $"{ResourcePrefix}.{key}.Name",
            $"{ResourcePrefix}.{key}.Description",
            new ReportDefinitionData
            {
                TemplateKey = key,
                DataSourceKey = dataSourceKey,
                Columns = columns.ToList(),
                Filters = (filters ?? Array.Empty<ReportFilterData>()).ToList(),
                Sorts = sorts!.ToList()
            });
    }

    /// <summary>
    /// The operator is stored as its enum name, which TryBuild parses back case-insensitively.
    /// Values stay strings and are parsed against the field's type only at build time, so the
    /// pending-payment filter passes the enum's numeric value as an invariant-culture string.
    /// </summary>
    private static ReportFilterData Filter(string fieldKey, FilterOperator filterOperator, params string[] values)
    {
        return new ReportFilterData
        {
            FieldKey = fieldKey,
            Operator = filterOperator.ToString(),
            Values = values.ToList()
        };
    }

    /// <summary>
    /// Asc and Desc differ only in the Descending flag, and each creates a new ReportSortData on
    /// every call.
    /// </summary>
    private static ReportSortData Asc(string fieldKey) => new() { FieldKey = fieldKey, Descending = false };

    private static ReportSortData Desc(string fieldKey) => new() { FieldKey = fieldKey, Descending = true };
}
