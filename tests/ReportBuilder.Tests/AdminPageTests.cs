/*
 * Drives the report plugin's admin pages through an in-process test server, as a browser would.
 * xUnit builds a new instance for each test, so each test gets a freshly seeded shop from
 * ShopFactory and a client that does not follow redirects. Every post first fetches the page it
 * belongs to and sends that page's antiforgery token. Between requests, tests change settings and
 * permissions directly through a service scope, and the next request sees the change. The
 * assertions check rendered HTML, grid and preview JSON, redirect targets, and the exported CSV
 * and Excel content.
 */
using System.Net;
using System.Text.Json;
using ClosedXML.Excel;
using LinqToDB;
using LinqToDB.Async;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Security;
using Nop.Data;
using Nop.Plugin.Misc.ReportBuilder;
using Nop.Plugin.Misc.ReportBuilder.Domain;
using Nop.Plugin.Misc.ReportBuilder.Licensing;
using Nop.Services.Configuration;

namespace ReportBuilder.Tests;

/// <summary>
/// The admin pages as a browser uses them: each page opened, each form and script post sent with the page's token.
/// </summary>
public sealed class AdminPageTests : IAsyncLifetime, IDisposable
{
    /// <summary>
    /// Four Sales columns sorted by order number; the seeded data gives two orders, 1001 and 1002.
    /// </summary>
    private const string SalesDefinition = """{"DataSourceKey":"Sales","Columns":["order.number","line.quantity","order.createdOnUtc","order.status"],"Sorts":[{"FieldKey":"order.number"}]}""";

    /// <summary>
    /// Same as SalesDefinition plus customer.email, the column that disappears wherever sensitive
    /// columns are turned off.
    /// </summary>
    private const string SalesWithEmailDefinition = """{"DataSourceKey":"Sales","Columns":["order.number","line.quantity","order.createdOnUtc","order.status","customer.email"],"Sorts":[{"FieldKey":"order.number"}]}""";

    private readonly ShopFactory _factory = new();
    /// <summary>
    /// Redirects are not followed, so tests can read the Location header of a save, export or
    /// duplicate and fetch that page themselves.
    /// </summary>
    private HttpClient _client;

    /// <summary>
    /// The shop must be seeded before the client is created, because the first request already
    /// needs the seeded administrator and stores.
    /// </summary>
    public async Task InitializeAsync()
    {
        await _factory.SeedShopAsync();
        _client = _factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
    }

    /// <summary>
    /// Nothing asynchronous to release; the factory is disposed through IDisposable.
    /// </summary>
    public Task DisposeAsync() => Task.CompletedTask;

    public void Dispose() => _factory.Dispose();

    /// <summary>
    /// Asserts 200, so a redirect or 403 fails the test here; tests that expect those statuses call
    /// _client directly.
    /// </summary>
    private async Task<string> GetAsync(string url)
    {
        var response = await _client.GetAsync(url);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return await response.Content.ReadAsStringAsync();
    }

    /// <summary>
    /// Posts a form with the antiforgery token of the page it is sent from.
    /// </summary>
    private async Task<HttpResponseMessage> PostAsync(string url, Dictionary<string, string> form, string fromPage = "/Admin/ReportDesigner/Edit")
    {
        // The token is fetched fresh for every post, which costs one extra GET of fromPage. The
        // caller's dictionary is changed in place, so a reused form simply gets its token
        // overwritten on the next post.
        form["__RequestVerificationToken"] = ShopFactory.Token(await GetAsync(fromPage));
        return await _client.PostAsync(url, new FormUrlEncodedContent(form));
    }

    /// <summary>
    /// Id 0 creates a new report and StoreId 0 means all stores. DataSourceKey is always Sales
    /// here, while the definition JSON carries its own source key.
    /// </summary>
    private static Dictionary<string, string> Designer(string name, string definition, int id = 0) => new()
    {
        ["Id"] = id.ToString(), ["Name"] = name, ["Description"] = "", ["IsShared"] = "false", ["StoreId"] = "0",
        ["DataSourceKey"] = "Sales", ["DefinitionJson"] = definition
    };

    /// <summary>
    /// An empty source key lists every report, and a page size of 50 holds all seeded rows on page
    /// 1. The body is parsed without checking the status code.
    /// </summary>
    private async Task<JsonElement> ListAsync(string dataSource = "", int page = 1, int pageSize = 50)
    {
        var response = await PostAsync("/Admin/ReportBuilder/List",
            new() { ["SearchDataSourceKey"] = dataSource, ["Page"] = page.ToString(), ["PageSize"] = pageSize.ToString() }, "/Admin/ReportBuilder/List");
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
    }

    /// <summary>
    /// Turns sensitive columns off for store 1 alone; the shared setting stays on.
    /// </summary>
    private Task StoreOneWithoutSensitiveColumnsAsync() => _factory.WithScopeAsync(services => services.GetRequiredService<ISettingService>()
        .SaveSettingAsync(new ReportBuilderSettings { AllowSensitiveColumns = false }, s => s.AllowSensitiveColumns, 1));

    /// <summary>
    /// FirstAsync throws if the seed made no template, which fails the test at once.
    /// </summary>
    private Task<ReportDefinition> TemplateAsync() => _factory.WithScopeAsync(services =>
        services.GetRequiredService<IRepository<ReportDefinition>>().Table.FirstAsync(d => d.IsSeededTemplate));

    [Fact]
    public async Task Getting_started_shows_the_steps_sources_tips_and_the_designer_button()
    {
        var html = await GetAsync("/Admin/ReportBuilder/GettingStarted");

        Assert.Contains("Build a report in five steps", html);
        Assert.Contains("Inventory by warehouse", html);
        Assert.Contains("If a report is very large", html);
        Assert.Contains("href=\"/Admin/ReportDesigner/Edit\">Create my first report", html);
    }

    [Fact]
    public async Task Layout_menu_lists_the_four_entries_and_hides_one_whose_permission_is_taken_away()
    {
        var html = await GetAsync("/Admin/ReportBuilder/List");
        Assert.Contains("href=\"http://localhost/Admin/ReportBuilderConfiguration/Configure\"", html);
        foreach (var entry in new[] { "GettingStarted", "Reports", "NewReport", "Configuration" })
            Assert.Contains($"data-system-name=\"Misc.ReportBuilder.Menu.{entry}\"", html);

        await _factory.WithScopeAsync(async services =>
        {
            // Deleting every role mapping of the Manage permission takes it away from the
            // administrators' role as well.
            var permission = await services.GetRequiredService<IRepository<PermissionRecord>>().Table.FirstAsync(p => p.SystemName == "Misc.ReportBuilder.Manage");
            await services.GetRequiredService<IRepository<PermissionRecordCustomerRoleMapping>>().Table.Where(m => m.PermissionRecordId == permission.Id).DeleteAsync();
        });

        Assert.DoesNotContain("Misc.ReportBuilder.Menu.NewReport", await GetAsync("/Admin/ReportBuilder/List"));
        // Raw client call, because the page now answers 403 and the GetAsync helper would fail on
        // it.
        Assert.Equal(HttpStatusCode.Forbidden, (await _client.GetAsync("/Admin/ReportDesigner/Edit")).StatusCode);
    }

    [Fact]
    public async Task List_grid_filters_by_source_pages_and_flags_the_locked_template_actions()
    {
        var html = await GetAsync("/Admin/ReportBuilder/List");
        Assert.Contains("<option value=\"Customers\">Customers</option>", html);
        Assert.Contains("New here? See Getting started.", html);

        // Three Customers reports split into pages of two, so page 2 holds only the third row.
        var customers = await ListAsync("Customers", page: 2, pageSize: 2);

        // recordsTotal counts the whole filtered set (3), not the single row on this page.
        Assert.Equal(3, customers.GetProperty("recordsTotal").GetInt32());
        var row = Assert.Single(customers.GetProperty("data").EnumerateArray());
        Assert.Equal("New customers by period", row.GetProperty("name").GetString());
        // The row is a seeded template, so in trial its delete, export and duplicate actions are
        // all reported as unavailable.
        Assert.True(row.GetProperty("isTemplate").GetBoolean());
        Assert.False(row.GetProperty("canDelete").GetBoolean());
        Assert.False(row.GetProperty("canExport").GetBoolean());
        Assert.False(row.GetProperty("canDuplicate").GetBoolean());
        // StoreId 0 is shown as "All stores".
        Assert.Equal("All stores", row.GetProperty("storeName").GetString());
    }

    [Fact]
    public async Task Designer_page_embeds_the_catalog_with_operators_arity_and_enum_options()
    {
        var html = await GetAsync("/Admin/ReportDesigner/Edit");

        Assert.Contains("\"key\":\"order.status\"", html);
        // Operators that take two values, such as a range, are marked with arity "two".
        Assert.Contains("\"arity\":\"two\"", html);
        // Enum fields embed their options, for example status value 30 labelled Complete.
        Assert.Contains("{\"value\":\"30\",\"label\":\"Complete\"}", html);
        Assert.Contains("\"key\":\"customer.email\",\"name\":\"Customer email\"", html);
        Assert.Contains("\"sensitive\":true,\"denied\":false", html);
    }

    [Fact]
    public async Task Designer_save_validates_the_form_and_the_definition_then_caps_the_trial_at_one_own_report()
    {
        var missingName = await PostAsync("/Admin/ReportDesigner/Edit", Designer("", SalesDefinition));
        Assert.Contains("Enter a name for the report.", await missingName.Content.ReadAsStringAsync());

        var unknownField = await PostAsync("/Admin/ReportDesigner/Edit", Designer("Bad", """{"DataSourceKey":"Sales","Columns":["order.nope"]}"""));
        // The message is rendered into HTML, so its quotes arrive encoded as &quot;.
        Assert.Contains("The field &quot;order.nope&quot; is no longer available", await unknownField.Content.ReadAsStringAsync());

        var saved = await PostAsync("/Admin/ReportDesigner/Edit", Designer("Sales lines", SalesDefinition));
        Assert.Equal(HttpStatusCode.Redirect, saved.StatusCode);
        // The redirect goes to the new report's edit page, which shows the confirmation.
        Assert.Contains("The report has been saved.", await GetAsync(saved.Headers.Location!.ToString()));
        Assert.Contains("1 of 1 own reports in use.", await GetAsync("/Admin/ReportBuilderConfiguration/Configure"));

        // A second new report passes the form checks but hits the trial cap of one own report.
        var second = await PostAsync("/Admin/ReportDesigner/Edit", Designer("Another", SalesDefinition));
        Assert.Contains("The free trial lets you save 1 report of your own.", await second.Content.ReadAsStringAsync());

        // The new report's id is the last path segment of the redirect, for example
        // /Admin/ReportDesigner/Edit/12 gives 12.
        var id = int.Parse(saved.Headers.Location!.ToString().Split('/').Last());
        // Editing the already saved report is still allowed at the cap, because no new report is
        // added.
        var edited = await PostAsync("/Admin/ReportDesigner/Edit", Designer("Sales lines, renamed", SalesDefinition, id));
        Assert.Equal(HttpStatusCode.Redirect, edited.StatusCode);
    }

    [Fact]
    public async Task Designer_preview_returns_one_formatted_page_or_the_errors()
    {
        // PageSize 1 with PageIndex 1 returns the second of the two orders (1002), so the page
        // index is counted from zero.
        var definition = SalesDefinition.Replace("\"Sorts\"", "\"PageSize\":1,\"Sorts\"");
        var response = await PostAsync("/Admin/ReportDesigner/Preview", new() { ["DefinitionJson"] = definition, ["StoreId"] = "0", ["PageIndex"] = "1" });
        var preview = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;

        Assert.True(preview.GetProperty("success").GetBoolean());
        Assert.Equal(2, preview.GetProperty("totalCount").GetInt32());
        // Preview cells are formatted strings; the date has no seconds, unlike the export.
        Assert.Equal("[\"1002\",\"1\",\"2026-02-10 00:00\",\"Pending\"]", preview.GetProperty("rows")[0].GetRawText());

        // A definition that is not valid JSON gives success false with exactly one error.
        var malformed = await PostAsync("/Admin/ReportDesigner/Preview", new() { ["DefinitionJson"] = "{", ["StoreId"] = "0" });
        var errors = JsonDocument.Parse(await malformed.Content.ReadAsStringAsync()).RootElement;
        Assert.False(errors.GetProperty("success").GetBoolean());
        Assert.Single(errors.GetProperty("errors").EnumerateArray());

        await StoreOneWithoutSensitiveColumnsAsync();
        var storeOne = await PostAsync("/Admin/ReportDesigner/Preview", new() { ["DefinitionJson"] = SalesWithEmailDefinition, ["StoreId"] = "1" });
        var storeOneColumns = JsonDocument.Parse(await storeOne.Content.ReadAsStringAsync()).RootElement.GetProperty("columns");
        // The store 1 override removes customer.email even though the shared setting still allows
        // it.
        Assert.Equal("[\"Order number\",\"Quantity\",\"Order date\",\"Order status\"]", storeOneColumns.GetRawText());
    }

    [Fact]
    public async Task Designer_export_writes_csv_and_excel_up_to_the_row_cap_with_the_bom_setting()
    {
        // The slash in the name becomes an underscore in the download name, as Q1_Q2.xlsx below
        // shows.
        var form = Designer("Q1/Q2", SalesDefinition);
        form["Format"] = "csv";
        var csv = await (await PostAsync("/Admin/ReportDesigner/Export", form)).Content.ReadAsByteArrayAsync();
        // The CSV starts with the UTF-8 byte order mark by default.
        Assert.Equal([0xEF, 0xBB, 0xBF], csv[..3]);
        // Rows end with CRLF and CSV dates include seconds.
        Assert.Equal("Order number,Quantity,Order date,Order status\r\n1001,2,2026-01-05 10:30:00,Complete\r\n1002,1,2026-02-10 00:00:00,Pending\r\n",
            System.Text.Encoding.UTF8.GetString(csv[3..]));

        await _factory.WithScopeAsync(async services =>
        {
            var settingService = services.GetRequiredService<ISettingService>();
            // Each SaveSettingAsync stores only the property its selector names, so the cap and
            // the byte order mark setting need two calls.
            await settingService.SaveSettingAsync(new ReportBuilderSettings { ExportRowCap = 1, CsvUseBom = false }, s => s.ExportRowCap);
            await settingService.SaveSettingAsync(new ReportBuilderSettings { CsvUseBom = false }, s => s.CsvUseBom);
        });
        var capped = await (await PostAsync("/Admin/ReportDesigner/Export", form)).Content.ReadAsStringAsync();
        // With the mark off the text compares directly, and a cap of 1 leaves the header plus
        // order 1001.
        Assert.Equal("Order number,Quantity,Order date,Order status\r\n1001,2,2026-01-05 10:30:00,Complete\r\n", capped);

        form["Format"] = "xlsx";
        var response = await PostAsync("/Admin/ReportDesigner/Export", form);
        Assert.Equal("Q1_Q2.xlsx", response.Content.Headers.ContentDisposition!.FileName);
        using var workbook = new XLWorkbook(await response.Content.ReadAsStreamAsync());
        var sheet = workbook.Worksheet("Report");
        Assert.Equal("Order number", sheet.Cell(1, 1).GetString());
        Assert.Equal(2, sheet.Cell(2, 2).GetDouble());
        Assert.Equal(new DateTime(2026, 1, 5, 10, 30, 0), sheet.Cell(2, 3).GetDateTime());
        // The cap also applies to Excel: a header row plus one data row, with quantity stored as a
        // number and the date as a date.
        Assert.Equal(2, sheet.LastRowUsed()!.RowNumber());
    }

    [Fact]
    public async Task Csv_quotes_cells_holding_commas_and_quotes()
    {
        var form = Designer("Customers", """{"DataSourceKey":"Customers","Columns":["customer.email","customer.company"],"Sorts":[{"FieldKey":"customer.email"}]}""");
        form["Format"] = "csv";

        var csv = await (await PostAsync("/Admin/ReportDesigner/Export", form)).Content.ReadAsStringAsync();

        // Per CSV quoting, a cell holding a comma or quote is wrapped in quotes and its inner
        // quotes are doubled.
        Assert.Contains("\r\nana@example.com,\"Acme, \"\"Ltd\"\"\"\r\n", csv);
    }

    [Fact]
    public async Task Templates_stay_locked_in_trial_for_export_duplicate_and_delete()
    {
        var template = await TemplateAsync();

        // ExportById is a GET, so no token is sent.
        var export = await _client.GetAsync($"/Admin/ReportBuilder/ExportById?id={template.Id}&format=Csv");
        Assert.Equal("/Admin/ReportBuilder/List", export.Headers.Location!.ToString());
        // The refusal is shown on the list page the export redirects to.
        Assert.Contains("Activate your license to export templates.", await GetAsync("/Admin/ReportBuilder/List"));

        var duplicate = await PostAsync($"/Admin/ReportDesigner/Duplicate/{template.Id}", new());
        // Duplicating a template in trial sends the user back to the template's own edit page with
        // a notice.
        Assert.Equal($"/Admin/ReportDesigner/Edit/{template.Id}", duplicate.Headers.Location!.ToString());
        Assert.Contains("Activate your license to duplicate and start from a base.", await GetAsync(duplicate.Headers.Location!.ToString()));

        var delete = await PostAsync($"/Admin/ReportDesigner/Delete/{template.Id}", new());
        Assert.Equal("{\"error\":\"Templates can\\u0027t be deleted.\"}", await delete.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task An_own_report_exports_from_the_list_and_is_deleted_but_still_counts_for_the_trial()
    {
        await StoreOneWithoutSensitiveColumnsAsync();
        var form = Designer("Mine", SalesWithEmailDefinition);
        form["StoreId"] = "1";
        var saved = await PostAsync("/Admin/ReportDesigner/Edit", form);
        var id = int.Parse(saved.Headers.Location!.ToString().Split('/').Last());

        // The report runs under its store's override, so the email column is left out.
        var csv = await _client.GetStringAsync($"/Admin/ReportBuilder/ExportById?id={id}&format=Csv");
        // The byte order mark is still on by default, so it is trimmed before the header is
        // compared.
        Assert.StartsWith("Order number,Quantity,Order date,Order status\r\n", csv.TrimStart('\uFEFF'));

        var export = await _client.GetAsync($"/Admin/ReportBuilder/ExportById?id={id}&format=Xlsx");
        Assert.Equal("Mine.xlsx", export.Content.Headers.ContentDisposition!.FileName);
        // Exporting stamps the report's last run time, so at least one row shows a non-empty
        // lastRunOn.
        Assert.Contains((await ListAsync()).GetProperty("data").EnumerateArray(), r => r.GetProperty("lastRunOn").GetString() != "");

        var delete = await PostAsync($"/Admin/ReportDesigner/Delete/{id}", new());
        Assert.Equal(HttpStatusCode.OK, delete.StatusCode);
        // After the delete, only the ten seeded reports remain.
        Assert.Equal(10, (await ListAsync()).GetProperty("recordsTotal").GetInt32());
        // The deleted report still uses up the trial's single slot.
        Assert.False(await _factory.WithScopeAsync(services =>
            services.GetRequiredService<IReportBuilderLicenseService>().IsWithinSavedReportLimitAsync(0)));
    }

    [Fact]
    public async Task Configuration_saves_valid_caps_and_rejects_a_cap_of_zero()
    {
        var page = await GetAsync("/Admin/ReportBuilderConfiguration/Configure");
        Assert.Contains("0 of 1 own reports in use.", page);
        // The domain shown is the request host of the test server.
        Assert.Contains("Detected domain: <strong>localhost</strong>", page);

        var form = new Dictionary<string, string>
        {
            ["PreviewRowCap"] = "0", ["ExportRowCap"] = "10", ["QueryTimeoutSeconds"] = "5", ["AllowSensitiveColumns"] = "false",
            ["CsvUseBom"] = "true", ["DeleteDataOnUninstall"] = "true"
        };
        var rejected = await PostAsync("/Admin/ReportBuilderConfiguration/Configure", form, "/Admin/ReportBuilderConfiguration/Configure");
        // A preview cap of zero is refused and nothing is saved.
        Assert.Contains("Enter a value greater than zero.", await rejected.Content.ReadAsStringAsync());

        form["PreviewRowCap"] = "25";
        var accepted = await PostAsync("/Admin/ReportBuilderConfiguration/Configure", form, "/Admin/ReportBuilderConfiguration/Configure");
        Assert.Contains("The plugin has been updated successfully.", await accepted.Content.ReadAsStringAsync());
        var settings = await _factory.WithScopeAsync(services => services.GetRequiredService<ISettingService>().LoadSettingAsync<ReportBuilderSettings>());
        // CsvUseBom is posted but not compared here.
        Assert.Equal((25, 10, 5, false, true), (settings.PreviewRowCap, settings.ExportRowCap, settings.QueryTimeoutSeconds,
            settings.AllowSensitiveColumns, settings.DeleteDataOnUninstall));
        // With the shared setting off, the sensitive email field is dropped from the designer's
        // catalog entirely.
        Assert.DoesNotContain("customer.email", await GetAsync("/Admin/ReportDesigner/Edit"));
    }

    [Fact]
    public async Task A_saved_key_and_verify_now_stay_in_trial_and_record_the_refused_online_check()
    {
        // The padded, malformed key is still saved and redirects, but the page then reports that
        // no valid license applies.
        var saved = await PostAsync("/Admin/ReportBuilderConfiguration/SaveLicense", new() { ["LicenseKey"] = " LSIG1.not-a-key " },
            "/Admin/ReportBuilderConfiguration/Configure");
        Assert.Equal(HttpStatusCode.Redirect, saved.StatusCode);
        var page = await GetAsync("/Admin/ReportBuilderConfiguration/Configure");
        Assert.Contains("no valid license applies to this domain", page);
        Assert.Contains("Online validation is unavailable right now", page);

        await PostAsync("/Admin/ReportBuilderConfiguration/VerifyLicenseOnline", new(), "/Admin/ReportBuilderConfiguration/Configure");
        page = await GetAsync("/Admin/ReportBuilderConfiguration/Configure");
        Assert.Contains("Online validation is unavailable right now", page);
        // The refused online check is recorded with its HTTP status, and the plugin stays in
        // trial.
        Assert.Contains("<span id=\"online-error\">HTTP 403</span>", page);
        Assert.Contains("Free trial.", page);
    }
}
