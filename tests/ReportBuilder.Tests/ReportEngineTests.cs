/*
 * Tests the report engine against one seeded shop shared by the whole class: the query builder's
 * refusal codes, dropping of sensitive columns, paging and cell formatting, store scoping, every
 * filter operator and every seeded template. xUnit creates SeededShop once through IClassFixture,
 * seeds it in InitializeAsync and disposes the factory, and with it the database file, after the
 * last test. The tests only read, so they can share the rows. Every expected count traces back to
 * the rows SeedShopAsync inserts. Definition builds report definitions with at most one filter and
 * one sort, and PreviewAsync resolves the execution service in a new scope on each call.
 */
using Microsoft.Extensions.DependencyInjection;
using Nop.Plugin.Misc.ReportBuilder.Areas.Admin.Factories;
using Nop.Plugin.Misc.ReportBuilder.Services;

namespace ReportBuilder.Tests;

/// <summary>
/// One seeded shop shared by the read-only engine tests.
/// </summary>
public sealed class SeededShop : IAsyncLifetime
{
    /// <summary>
    /// A fresh temporary database per fixture; the host starts the first time SeedShopAsync reaches
    /// Services.
    /// </summary>
    public ShopFactory Factory { get; } = new();

    public Task InitializeAsync() => Factory.SeedShopAsync();

    public Task DisposeAsync()
    {
        Factory.Dispose();
        return Task.CompletedTask;
    }
}

public class ReportEngineTests(SeededShop shop) : IClassFixture<SeededShop>
{
    /// <summary>
    /// A null filterField gives no filter, and null values become an empty list; pageSize is passed
    /// through unchanged, including 0.
    /// </summary>
    public static ReportDefinitionData Definition(string source, string[] columns, string filterField = null, string filterOperator = null,
        string[] values = null, string sortField = null, int pageSize = 0)
        => new()
        {
            DataSourceKey = source,
            Columns = columns.ToList(),
            Filters = filterField == null ? new List<ReportFilterData>() : new List<ReportFilterData>
            {
                new() { FieldKey = filterField, Operator = filterOperator, Values = (values ?? []).ToList() }
            },
            Sorts = sortField == null ? new List<ReportSortData>() : new List<ReportSortData> { new() { FieldKey = sortField } },
            PageSize = pageSize
        };

    /// <summary>
    /// storeId 0 is the unscoped case, and sensitive says whether the caller holds the right to
    /// sensitive fields.
    /// </summary>
    private Task<ReportPreviewResult> PreviewAsync(ReportDefinitionData definition, int storeId = 0, bool sensitive = false, int pageIndex = 0)
        => shop.Factory.WithScopeAsync(services => services.GetRequiredService<IReportExecutionService>()
            .ExecutePreviewAsync(definition, storeId, sensitive, pageIndex));

    /// <summary>
    /// Each row holds a definition, whether the caller has the sensitive right, and one error code
    /// TryBuild must report. Without the right, customer.email as the only column gives
    /// AtLeastOneColumn, because sensitive columns are removed and none is left. Filtering or
    /// sorting on a sensitive field gives SensitiveFieldDenied instead. The numeric operator "42"
    /// counts as UnknownOperator, and Between with a single value fails ValueCardinality.
    /// </summary>
    public static TheoryData<ReportDefinitionData, bool, string> InvalidDefinitions => new()
    {
        { null, true, "MalformedDefinition" },
        { new ReportDefinitionData { SchemaVersion = 2, DataSourceKey = "Sales", Columns = ["order.number"] }, true, "UnsupportedSchemaVersion" },
        { Definition("Nope", ["order.number"]), true, "UnknownDataSource" },
        { Definition("Sales", []), true, "AtLeastOneColumn" },
        { Definition("Sales", ["customer.email"]), false, "AtLeastOneColumn" },
        { Definition("Sales", ["order.nope"]), true, "UnknownField" },
        { Definition("Sales", ["order.number", "order.number"]), true, "DuplicateColumn" },
        { Definition("Sales", ["order.number"], "order.number", "Like", ["1"]), true, "UnknownOperator" },
        { Definition("Sales", ["order.number"], "order.number", "42", ["1"]), true, "UnknownOperator" },
        { Definition("Sales", ["order.number"], "order.createdOnUtc", "Contains", ["1"]), true, "OperatorNotAllowed" },
        { Definition("Sales", ["order.number"], "line.quantity", "Between", ["1"]), true, "ValueCardinality" },
        { Definition("Sales", ["order.number"], "order.number", "IsNull", ["1"]), true, "ValueCardinality" },
        { Definition("Sales", ["order.number"], "line.quantity", "Equals", ["two"]), true, "ValueNotValid" },
        { Definition("Sales", ["order.number"], "customer.email", "Equals", ["a"]), false, "SensitiveFieldDenied" },
        { Definition("Sales", ["order.number"], sortField: "customer.name"), false, "SensitiveFieldDenied" },
        { Definition("Sales", ["order.number"], sortField: "order.nope"), true, "UnknownField" }
    };

    [Theory]
    [MemberData(nameof(InvalidDefinitions))]
    public async Task Query_builder_refuses_an_invalid_definition_with_its_code(ReportDefinitionData definition, bool sensitive, string code)
    {
        // TryBuild is synchronous, so Task.FromResult wraps it to fit WithScopeAsync; store 0
        // applies no store limit.
        var result = await shop.Factory.WithScopeAsync(services =>
            Task.FromResult(services.GetRequiredService<IReportQueryBuilder>().TryBuild(definition, 0, sensitive)));

        Assert.False(result.Success);
        // Contains rather than equality, since one definition may collect several errors.
        Assert.Contains(code, result.Errors.Select(error => error.Code));
    }

    [Fact]
    public async Task Sensitive_columns_are_dropped_without_the_right_and_kept_with_it()
    {
        var definition = Definition("Sales", ["order.number", "customer.email", "line.originalProductCost"]);

        var withoutRight = await PreviewAsync(definition);
        var withRight = await PreviewAsync(definition, sensitive: true);

        Assert.True(withoutRight.Success);
        // Without the right, both sensitive columns are dropped quietly and the preview still
        // succeeds with only the order number.
        Assert.Equal(["order.number"], withoutRight.Columns.Select(column => column.Key));
        Assert.Equal(3, withRight.Columns.Count);
    }

    [Fact]
    public async Task Preview_pages_the_rows_and_formats_each_cell_kind()
    {
        // With page size 1 and sorting by order number, page 0 holds order 1001 and page 1 holds
        // 1002; the deleted order 1003 is left out, so the total is 2.
        var definition = Definition("Sales", ["order.number", "order.createdOnUtc", "line.priceInclTax", "order.status", "customer.name",
            "order.billingCountry"], sortField: "order.number", pageSize: 1);

        var first = await PreviewAsync(definition, sensitive: true);
        var second = await PreviewAsync(definition, sensitive: true, pageIndex: 1);
        var grid = await shop.Factory.WithScopeAsync(services =>
            services.GetRequiredService<IReportBuilderModelFactory>().PreparePreviewGridModelAsync(first));

        Assert.Equal(2, first.TotalCount);
        Assert.Equal(1, second.PageIndex);
        // The grid formats each kind: price 23.2 becomes "$23.20", the status id shows its name,
        // the date is cut to the minute, the name joins first and last name, and the country comes
        // through the billing address.
        Assert.Equal(["1001", "2026-01-05 10:30", "$23.20", "Complete", "Ana Lopez", "Mexico"], grid.Rows.Single());
        Assert.Equal("Order number", grid.Columns[0]);
        // The order without customer or billing address still lists, with those cells empty.
        Assert.Equal("1002", second.Rows.Single()[0]);
        // Order 1002 points at customer and address id 999, which match no rows, so the customer
        // name and country cells come back null rather than dropping the row.
        Assert.Null(second.Rows.Single()[4]);
        Assert.Null(second.Rows.Single()[5]);
    }

    [Fact]
    public async Task Inventory_rows_compute_availability_and_skip_deleted_products()
    {
        var preview = await PreviewAsync(Definition("InventoryByWarehouse",
            ["product.name", "inventory.availableQuantity", "product.published"], sortField: "product.name"));
        var grid = await shop.Factory.WithScopeAsync(services =>
            services.GetRequiredService<IReportBuilderModelFactory>().PreparePreviewGridModelAsync(preview));

        // Available quantity is stock minus reserved: Widget 10 − 3 = 7 and Gadget 4 − 0 = 4. The
        // deleted Retired product is skipped, sorting by name puts Gadget first, and booleans show
        // as Yes or No.
        Assert.Equal([["Gadget", "4", "No"], ["Widget", "7", "Yes"]], grid.Rows);
    }

    /// <summary>
    /// Store 0 means every store: Sales gives orders 1001 and 1002 (2), while store 2 gives only
    /// 1002 (1).
    /// </summary>
    [Theory]
    [InlineData("Sales", 0, 2)]
    [InlineData("Sales", 2, 1)]
    [InlineData("Customers", 1, 2)]
    [InlineData("Customers", 0, 3)]
    public async Task Store_id_limits_the_rows_to_that_store(string source, int storeId, int expected)
    {
        // Each source needs a column it actually has, so Customers uses its own store field.
        var column = source == "Sales" ? "order.number" : "customer.registeredInStoreId";

        Assert.Equal(expected, (await PreviewAsync(Definition(source, [column]), storeId)).TotalCount);
    }

    /// <summary>
    /// Traces: In with 1001, 1002 and 9 gives 2 because 9 matches nothing; GreaterThan 1 on
    /// quantity keeps only the line of 2, since the line of 5 belongs to the deleted order; Between
    /// 20 and 25 keeps 23.2 but not 29.58. The lower-case "equals" shows that operator names are
    /// matched without regard to case.
    /// </summary>
    [Theory]
    [InlineData("Sales", "order.number", "Equals", new[] { "1001" }, 1)]
    [InlineData("Sales", "order.number", "NotEquals", new[] { "1001" }, 1)]
    [InlineData("Sales", "product.name", "Contains", new[] { "adg" }, 1)]
    [InlineData("Sales", "product.sku", "StartsWith", new[] { "W" }, 1)]
    [InlineData("Sales", "order.number", "In", new[] { "1001", "1002", "9" }, 2)]
    [InlineData("Sales", "order.billingCountry", "IsNull", new string[0], 1)]
    [InlineData("Sales", "line.quantity", "GreaterThan", new[] { "1" }, 1)]
    [InlineData("Sales", "line.priceInclTax", "Between", new[] { "20", "25" }, 1)]
    [InlineData("Sales", "order.createdOnUtc", "Between", new[] { "2026-01-01", "2026-01-31" }, 1)]
    [InlineData("Sales", "order.createdOnUtc", "LessThan", new[] { "2026-02-01T00:00:00Z" }, 1)]
    [InlineData("Sales", "order.status", "In", new[] { "10", "40" }, 1)]
    [InlineData("Sales", "order.paymentStatus", "equals", new[] { "30" }, 1)]
    [InlineData("InventoryByWarehouse", "product.published", "Equals", new[] { "false" }, 1)]
    [InlineData("InventoryByWarehouse", "inventory.availableQuantity", "LessThanOrEqual", new[] { "5" }, 1)]
    [InlineData("Customers", "customer.active", "Equals", new[] { "true" }, 2)]
    [InlineData("Customers", "customer.company", "IsNull", new string[0], 2)]
    public async Task Each_operator_kind_filters_in_sql(string source, string field, string filterOperator, string[] values, int expected)
    {
        // Picks a display column valid for the source; any other source falls back to the product
        // name.
        var column = source switch { "Sales" => "order.number", "Customers" => "customer.active", _ => "product.name" };

        var preview = await PreviewAsync(Definition(source, [column], field, filterOperator, values), sensitive: true);

        // On failure, the joined error list becomes the assertion message.
        Assert.True(preview.Success, string.Join(",", preview.Errors));
        Assert.Equal(expected, preview.TotalCount);
    }

    [Fact]
    public async Task Seeded_templates_all_build_and_preview()
    {
        // Every template is previewed with the sensitive right so that none of its fields is
        // dropped, and a failure names the template key.
        foreach (var template in ReportTemplateProvider.GetTemplates())
            Assert.True((await PreviewAsync(template.Definition, sensitive: true)).Success, template.Key);
    }
}
