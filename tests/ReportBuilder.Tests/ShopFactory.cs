/*
 * Runs the real web Program through WebApplicationFactory on a SQLite file passed in the
 * Database:Path setting, so each factory owns one file and another factory on the same path
 * reopens the same data. WithScopeAsync gives each action a fresh dependency-injection scope and
 * disposes it only after the action completes. SeedShopAsync inserts a small fixed shop through
 * the host's own repositories. Dispose stops the host, clears pooled connections and then deletes
 * the file.
 */
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Data;

namespace ReportBuilder.Tests;

/// <summary>
/// The host program on a temporary database, with a few shop rows of the tests' own.
/// </summary>
public sealed class ShopFactory : WebApplicationFactory<Program>
{
    /// <summary>
    /// The GUID in "N" format gives each factory its own file name, so separate tests never share a
    /// database.
    /// </summary>
    public ShopFactory() : this(Path.Combine(Path.GetTempPath(), $"reportbuilder-{Guid.NewGuid():N}.db"))
    {
    }

    public ShopFactory(string databasePath)
    {
        DatabasePath = databasePath;
    }

    public string DatabasePath { get; }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
        => builder.UseSetting("Database:Path", DatabasePath);

    public async Task<T> WithScopeAsync<T>(Func<IServiceProvider, Task<T>> action)
    {
        using var scope = Services.CreateScope();
        // The scope is disposed only after the awaited action finishes, so scoped services stay
        // alive while it runs.
        return await action(scope.ServiceProvider);
    }

    public Task WithScopeAsync(Func<IServiceProvider, Task> action)
        => WithScopeAsync<object>(async services => { await action(services); return null; });

    /// <summary>
    /// Two orders of store 1 and 2 (one without customer or address), a deleted order, three products (one
    /// deleted), two warehouses and two more customers.
    /// </summary>
    public Task SeedShopAsync() => WithScopeAsync(async services =>
    {
        // Hands back the same entity after inserting it, so the Id the insert assigned can link
        // the rows that follow.
        async Task<T> Insert<T>(T entity) where T : Nop.Core.BaseEntity
        {
            await services.GetRequiredService<IRepository<T>>().InsertAsync(entity);
            return entity;
        }

        var country = await Insert(new Country { Name = "Mexico" });
        var address = await Insert(new Address { CountryId = country.Id });
        var ana = await Insert(new Customer
        {
            Email = "ana@example.com", FirstName = "Ana", LastName = "Lopez", Company = "Acme, \"Ltd\"", Active = true,
            CreatedOnUtc = new DateTime(2026, 1, 2), LastActivityDateUtc = new DateTime(2026, 3, 1), RegisteredInStoreId = 1
        });
        await Insert(new Customer
        {
            Email = "bob@example.com", FirstName = "Bob", LastName = "Ray", Active = false,
            CreatedOnUtc = new DateTime(2026, 2, 2), LastActivityDateUtc = new DateTime(2026, 2, 3), RegisteredInStoreId = 2
        });

        var widget = await Insert(new Product { Name = "Widget", Sku = "W-1", Published = true, Price = 10m, ProductCost = 4m });
        var gadget = await Insert(new Product { Name = "Gadget", Sku = "G-1", Published = false, Price = 25.5m, ProductCost = 10m });
        var retired = await Insert(new Product { Name = "Retired", Sku = "R-1", Deleted = true });
        var main = await Insert(new Warehouse { Name = "Main" });
        var north = await Insert(new Warehouse { Name = "North" });
        await Insert(new ProductWarehouseInventory { ProductId = widget.Id, WarehouseId = main.Id, StockQuantity = 10, ReservedQuantity = 3 });
        await Insert(new ProductWarehouseInventory { ProductId = gadget.Id, WarehouseId = north.Id, StockQuantity = 4, ReservedQuantity = 0 });
        await Insert(new ProductWarehouseInventory { ProductId = retired.Id, WarehouseId = main.Id, StockQuantity = 1 });

        var paid = await Insert(new Order
        {
            CustomOrderNumber = "1001", StoreId = 1, CustomerId = ana.Id, BillingAddressId = address.Id,
            OrderStatusId = (int)OrderStatus.Complete, PaymentStatusId = (int)PaymentStatus.Paid, CreatedOnUtc = new DateTime(2026, 1, 5, 10, 30, 0)
        });
        // Customer and address id 999 match no inserted rows, which yields an order whose joined
        // cells are empty.
        var pending = await Insert(new Order
        {
            CustomOrderNumber = "1002", StoreId = 2, CustomerId = 999, BillingAddressId = 999,
            OrderStatusId = (int)OrderStatus.Pending, PaymentStatusId = (int)PaymentStatus.Pending, CreatedOnUtc = new DateTime(2026, 2, 10)
        });
        // A deleted order in store 1, with a line of quantity 5, lets the tests show that deleted
        // orders are left out of counts and filters.
        var deleted = await Insert(new Order { CustomOrderNumber = "1003", StoreId = 1, Deleted = true, CreatedOnUtc = new DateTime(2026, 3, 1) });
        await Insert(new OrderItem
        {
            OrderId = paid.Id, ProductId = widget.Id, Quantity = 2, UnitPriceExclTax = 10m, UnitPriceInclTax = 11.6m,
            PriceExclTax = 20m, PriceInclTax = 23.2m, OriginalProductCost = 4m
        });
        await Insert(new OrderItem { OrderId = pending.Id, ProductId = gadget.Id, Quantity = 1, PriceExclTax = 25.5m, PriceInclTax = 29.58m });
        await Insert(new OrderItem { OrderId = deleted.Id, ProductId = widget.Id, Quantity = 5 });
    });

    /// <summary>
    /// The antiforgery token of the page's first form.
    /// </summary>
    public static string Token(string html)
        => Regex.Match(html, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;

    protected override void Dispose(bool disposing)
    {
        // Stops the host before the file is touched.
        base.Dispose(disposing);
        // Clearing the pools first means no pooled connection still holds the file open when it is
        // deleted.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        File.Delete(DatabasePath);
    }
}
