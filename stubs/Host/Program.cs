// Stands in for the shop platform's web application: registers the platform's services and the plugin's,
// installs, updates or uninstalls the plugin, runs scheduled tasks and serves the admin area.
using FluentValidation;
using FluentValidation.AspNetCore;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http;
using Nop;
using Nop.Core.Infrastructure;
using Nop.Services.Events;
using Nop.Services.Plugins;
using Nop.Web;
using Nop.Web.Framework;
using Nop.Web.Framework.Mvc.ModelBinding;
using Nop.Plugin.Misc.ReportBuilder;

var builder = WebApplication.CreateBuilder(args);

var databasePath = Path.Combine(builder.Environment.ContentRootPath, builder.Configuration["Database:Path"]!);
Directory.CreateDirectory(Path.GetDirectoryName(databasePath)!);
builder.Services.AddNopStandIn($"Data Source={databasePath}");

// The plugin joins the application the way the platform joins it: its startup, its controllers and views,
// its validators, its event consumers and its plugin class.
var pluginAssembly = typeof(ReportBuilderPlugin).Assembly;
var startups = pluginAssembly.GetTypes()
    .Where(type => typeof(INopStartup).IsAssignableFrom(type) && !type.IsAbstract)
    .Select(type => (INopStartup)Activator.CreateInstance(type)!)
    .OrderBy(startup => startup.Order)
    .ToList();
foreach (var startup in startups)
    startup.ConfigureServices(builder.Services, builder.Configuration);

builder.Services.AddControllersWithViews().AddApplicationPart(pluginAssembly);
builder.Services.AddOptions<MvcOptions>().Configure<IHttpContextAccessor>((options, accessor) =>
    options.ModelMetadataDetailsProviders.Add(new NopResourceDisplayNameProvider(accessor)));
builder.Services.AddFluentValidationAutoValidation();
builder.Services.AddValidatorsFromAssembly(pluginAssembly);
foreach (var consumer in pluginAssembly.GetTypes().Where(type => !type.IsAbstract))
{
    foreach (var consumerInterface in consumer.GetInterfaces().Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IConsumer<>)))
        builder.Services.AddScoped(consumerInterface, consumer);
}

builder.Services.AddScoped(PluginService.ReadDescriptor().PluginType);
builder.Services.AddHostedService<ScheduledTaskRunner>();

// The licence server is never reached: every heartbeat request is refused here.
builder.Services.AddHttpClient(ReportBuilderLicenseDefaults.HeartbeatHttpClientName)
    .ConfigurePrimaryHttpMessageHandler(() => new RefusingLicenseServerHandler());

var app = builder.Build();

using (var scope = app.Services.CreateScope())
{
    if (await PlatformInstaller.RunAsync(scope.ServiceProvider, builder.Configuration, args))
        return;
}

foreach (var startup in startups)
    startup.Configure(app);

app.UseStaticFiles();
app.UseRouting();
app.UseAntiforgery();
app.MapGet("/", () => Results.Redirect("/Admin/ReportBuilder/List"));
app.MapGet("/Admin/StoreScope/{storeId:int}", (int storeId, HttpContext context) =>
{
    context.Response.Cookies.Append(WebStoreContext.StoreScopeCookie, storeId.ToString());
    var referer = context.Request.Headers.Referer.ToString();
    return Results.Redirect(string.IsNullOrEmpty(referer) ? "/" : referer);
});
app.MapControllerRoute("areas", "{area:exists}/{controller}/{action}/{id?}");

app.Run();

/// <summary>
/// The program, visible to the tests' web application factory.
/// </summary>
public partial class Program;
