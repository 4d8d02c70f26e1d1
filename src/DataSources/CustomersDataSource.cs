/*
 * Exposes customers as a report source. A static field list describes the columns reports may use,
 * and CreateQuery builds an unexecuted query that filters customers and projects them into
 * CustomerReportRow, whose properties the field selectors read. Filtering and store scoping are
 * composed before the projection, so they stay part of the query sent to the database.
 */
using Nop.Core.Domain.Customers;
using Nop.Plugin.Misc.ReportBuilder.DataSources.Rows;
using Nop.Data;

namespace Nop.Plugin.Misc.ReportBuilder.DataSources;

/// <summary>
/// Report data source over non-deleted, non-system nopCommerce customers with an email,
/// optionally restricted to customers who registered in the given store.
/// </summary>
public class CustomersDataSource : IReportDataSource
{
    /// <summary>
    /// Being const, it can be read without an instance; Key returns the same value.
    /// </summary>
    public const string SourceKey = "Customers";
    private const string ResourcePrefix = "Plugins.Misc.ReportBuilder.DataSources.Customers";

    /// <summary>
    /// Built once and shared by all instances. Email and full name are tagged Pii, while the rest
    /// use the default Normal sensitivity, and every field stays sortable since none overrides the
    /// default.
    /// </summary>
    private static readonly IReadOnlyList<FieldDescriptor> _fields = new FieldDescriptor[]
    {
        FieldDescriptor.Create<CustomerReportRow, string>(
            "customer.email", $"{ResourcePrefix}.Fields.Email", row => row.Email, OperatorSets.Text,
            FieldFormat.Text, FieldSensitivity.Pii),
        FieldDescriptor.Create<CustomerReportRow, string>(
            "customer.fullName", $"{ResourcePrefix}.Fields.FullName", row => row.FullName, OperatorSets.Text,
            FieldFormat.Text, FieldSensitivity.Pii),
        FieldDescriptor.Create<CustomerReportRow, string>(
            "customer.company", $"{ResourcePrefix}.Fields.Company", row => row.Company, OperatorSets.Text,
            FieldFormat.Text),
        FieldDescriptor.Create<CustomerReportRow, bool>(
            "customer.active", $"{ResourcePrefix}.Fields.Active", row => row.Active, OperatorSets.Boolean,
            FieldFormat.Boolean),
        FieldDescriptor.Create<CustomerReportRow, DateTime>(
            "customer.createdOnUtc", $"{ResourcePrefix}.Fields.CreatedOnUtc", row => row.CreatedOnUtc,
            OperatorSets.Date, FieldFormat.DateTime),
        FieldDescriptor.Create<CustomerReportRow, DateTime>(
            "customer.lastActivityDateUtc", $"{ResourcePrefix}.Fields.LastActivityDateUtc",
            row => row.LastActivityDateUtc, OperatorSets.Date, FieldFormat.DateTime),
        FieldDescriptor.Create<CustomerReportRow, int>(
            "customer.registeredInStoreId", $"{ResourcePrefix}.Fields.RegisteredInStoreId",
            row => row.RegisteredInStoreId, OperatorSets.Number, FieldFormat.Integer)
    };

    private readonly IRepository<Customer> _customerRepository;

    public CustomersDataSource(IRepository<Customer> customerRepository)
    {
        _customerRepository = customerRepository;
    }

    public string Key => SourceKey;

    public string NameResourceKey => $"{ResourcePrefix}.Name";

    public Type RowType => typeof(CustomerReportRow);

    public IReadOnlyList<FieldDescriptor> Fields => _fields;

    /// <summary>
    /// A storeId of zero or less applies no store filter, so customers from every store are
    /// returned. A positive value keeps only customers whose RegisteredInStoreId equals it.
    /// </summary>
    public IQueryable CreateQuery(int storeId)
    {
        var customers = _customerRepository.Table
            .Where(customer => !customer.Deleted && !customer.IsSystemAccount
                && !string.IsNullOrEmpty(customer.Email));

        if (storeId > 0)
        {
            customers = customers.Where(customer => customer.RegisteredInStoreId == storeId);
        }

        // FullName joins first and last name with one space, so "Ada" and "Lovelace" become "Ada
        // Lovelace". SourceEntityId carries the customer Id for each row.
        return customers.Select(customer => new CustomerReportRow
        {
            SourceEntityId = customer.Id,
            Email = customer.Email,
            FullName = customer.FirstName + " " + customer.LastName,
            Company = customer.Company,
            Active = customer.Active,
            CreatedOnUtc = customer.CreatedOnUtc,
            LastActivityDateUtc = customer.LastActivityDateUtc,
            RegisteredInStoreId = customer.RegisteredInStoreId
        });
    }
}
