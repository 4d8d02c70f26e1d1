/*
 * Registers the plugin's services with the dependency-injection container, all scoped to a
 * request, plus a named HTTP client for the license heartbeat. Nothing is added to the request
 * pipeline.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Infrastructure;
using Nop.Plugin.Misc.ReportBuilder.DataSources;
using Nop.Plugin.Misc.ReportBuilder.Areas.Admin.Factories;
using Nop.Plugin.Misc.ReportBuilder.Licensing;
using Nop.Plugin.Misc.ReportBuilder.Services;
using Nop.Plugin.Misc.ReportBuilder.Services.Export;

namespace Nop.Plugin.Misc.ReportBuilder.Infrastructure;

public class PluginNopStartup : INopStartup
{
    public void ConfigureServices(IServiceCollection services, IConfiguration configuration)
    {
        // Three implementations share one interface, so a consumer asking for
        // IEnumerable<IReportDataSource> receives all three in this order.
        services.AddScoped<IReportDataSource, SalesDataSource>();
        services.AddScoped<IReportDataSource, InventoryByWarehouseDataSource>();
        services.AddScoped<IReportDataSource, CustomersDataSource>();

        services.AddScoped<IReportDataSourceRegistry, ReportDataSourceRegistry>();
        services.AddScoped<IReportQueryBuilder, ReportQueryBuilder>();
        services.AddScoped<IReportExecutionService, ReportExecutionService>();
        services.AddScoped<IReportDefinitionService, ReportDefinitionService>();
        // Both exporters share an interface. Resolving a single IReportExportService yields the
        // last one registered, CSV, while an enumerable yields both.
        services.AddScoped<IReportExportService, ReportExcelService>();
        services.AddScoped<IReportExportService, ReportCsvService>();
        services.AddScoped<IReportBuilderModelFactory, ReportBuilderModelFactory>();
        services.AddScoped<IReportBuilderLicenseService, ReportBuilderLicenseService>();
        // Clients created from the factory under this exact name get an eight-second timeout.
        services.AddHttpClient("report-builder-license-heartbeat", client =>
        {
            client.Timeout = TimeSpan.FromSeconds(8);
        });
        services.AddScoped<ILicenseHeartbeatService, LicenseHeartbeatService>();
    }

    public void Configure(IApplicationBuilder application)
    {
    }

    public int Order => 3000;
}
