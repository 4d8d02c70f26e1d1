/*
 * Builds the admin view models for the report builder: the report search filters and paged list,
 * the designer page with its source and store dropdowns and a JSON field catalog, the preview grid
 * with formatted cell text, and localized validation messages. Data sources come from the registry
 * and saved reports from the definition service. Every caption, label and name goes through the
 * localization service, falling back to raw names or stored values when no usable translation
 * comes back. The public methods share the private lookup helpers and keep no state between calls
 * apart from the static JSON serializer options.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Core.Domain.Directory;
using Nop.Plugin.Misc.ReportBuilder.Areas.Admin.Models.Designer;
using Nop.Plugin.Misc.ReportBuilder.Areas.Admin.Models.Reports;
using Nop.Plugin.Misc.ReportBuilder.DataSources;
using Nop.Plugin.Misc.ReportBuilder.Domain;
using Nop.Plugin.Misc.ReportBuilder.Licensing;
using Nop.Plugin.Misc.ReportBuilder.Services;
using Nop.Services.Catalog;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Stores;
using Nop.Web.Framework.Models.Extensions;

namespace Nop.Plugin.Misc.ReportBuilder.Areas.Admin.Factories;

/// <summary>
/// Primary-constructor dependencies are captured for the class lifetime; the factory itself holds
/// no mutable state, so its methods can be called in any order.
/// </summary>
public class ReportBuilderModelFactory(
    CurrencySettings currencySettings,
    ICurrencyService currencyService,
    ICustomerService customerService,
    IDateTimeHelper dateTimeHelper,
    ILocalizationService localizationService,
    IPriceFormatter priceFormatter,
    IReportBuilderLicenseService licenseService,
    IReportDataSourceRegistry dataSourceRegistry,
    IReportDefinitionService reportDefinitionService,
    IStoreService storeService,
    IWorkContext workContext) : IReportBuilderModelFactory
{
    /// <summary>
    /// Prefixes a relative key with the plugin's resource namespace, e.g. "Common.All" becomes
    /// "Plugins.Misc.ReportBuilder.Common.All".
    /// </summary>
    private static string Resource(string key) => $"Plugins.Misc.ReportBuilder.{key}";

    /// <summary>
    /// Builds the supported-sources list for the list filter ("all" first, then the registry entries).
    /// </summary>
    /// <param name="withAllItem">Whether to include the "all" entry</param>
    /// <returns>The select list items</returns>
    private async Task<IList<SelectListItem>> PrepareDataSourceItemsAsync(bool withAllItem)
    {
        var items = new List<SelectListItem>();

        if (withAllItem)
        {
            // The "all" entry carries an empty value, the same value the designer uses for its
            // placeholder entry, so it never collides with a real source key.
            items.Add(new SelectListItem
            {
                Text = await localizationService.GetResourceAsync(Resource("Common.All")),
                Value = string.Empty
            });
        }

        // Entries follow the registry's own order, each labelled from its name resource and valued
        // by its source key.
        foreach (var source in dataSourceRegistry.GetAll())
        {
            items.Add(new SelectListItem
            {
                Text = await localizationService.GetResourceAsync(source.NameResourceKey),
                Value = source.Key
            });
        }

        return items;
    }

    /// <summary>
    /// Resolves a store id to its display name ("all stores" for 0).
    /// </summary>
    /// <param name="storeId">The store id</param>
    /// <returns>The store name</returns>
    private async Task<string> GetStoreNameAsync(int storeId) =>
        storeId == 0
            ? await localizationService.GetResourceAsync(Resource("Common.AllStores"))
            : (await storeService.GetStoreByIdAsync(storeId))?.Name ?? storeId.ToString();

    /// <summary>
    /// Resolves an owner customer id to a display name (empty string when unset or missing).
    /// </summary>
    /// <param name="customerId">The customer id</param>
    /// <returns>The customer name</returns>
    private async Task<string> GetOwnerNameAsync(int customerId)
    {
        // Zero or negative ids short-circuit to an empty name without a customer lookup.
        if (customerId <= 0)
            return string.Empty;

        var customer = await customerService.GetCustomerByIdAsync(customerId);
        if (customer == null)
            return string.Empty;

        var name = await customerService.GetCustomerFullNameAsync(customer);
        // A customer with a blank full name is shown by email instead.
        return string.IsNullOrWhiteSpace(name) ? customer.Email : name;
    }

    /// <summary>
    /// Resolves an enum member to its localized label.
    /// </summary>
    /// <param name="enumType">The enum type</param>
    /// <param name="value">The member value</param>
    /// <returns>The label, falling back to the member name</returns>
    private async Task<string> GetEnumValueLabelAsync(Type enumType, object value)
    {
        var name = value.ToString();
        // Type.ToString gives the full type name, so the key has the form
        // "Enums.{Namespace.TypeName}.{MemberName}".
        var resourceKey = $"Enums.{enumType}.{name}";

        var label = await localizationService.GetResourceAsync(resourceKey);
        // A blank result, or one that merely echoes the key back (compared ignoring case), is
        // treated as untranslated and the plain member name is shown instead.
        return string.IsNullOrWhiteSpace(label) || label.Equals(resourceKey, StringComparison.OrdinalIgnoreCase)
            ? name
            : label;
    }

    /// <summary>
    /// Maps an operator to the parameter arity the operator bar uses.
    /// </summary>
    /// <param name="filterOperator">The operator</param>
    /// <returns>"none", "one", "two", or "many"</returns>
    private static string GetOperatorArity(FilterOperator filterOperator) => filterOperator switch
    {
        FilterOperator.Between => "two",
        FilterOperator.In => "many",
        FilterOperator.IsNull => "none",
        _ => "one"
    };

    /// <summary>
    /// Builds the catalog JSON embedded for the designer (sources with sections, fields, operators,
    /// enum options). Sensitive fields are omitted while the store's "Sensitive columns" toggle is off,
    /// and flagged as denied while the visitor cannot view sensitive data.
    /// </summary>
    private sealed record CatalogRoot(int MaxInValues, IList<CatalogSource> Sources);
    /// <summary>
    /// These records define the catalog JSON shape; with camel-case naming they serialize as "key",
    /// "name", "fields", "enumOptions" and so on.
    /// </summary>
    private sealed record CatalogSource(string Key, string Name, IList<CatalogField> Fields);
    private sealed record CatalogField(
        string Key,
        string Name,
        string Hint,
        string Section,
        string SectionName,
        string Format,
        bool Sortable,
        bool Sensitive,
        bool Denied,
        IList<CatalogOperator> Operators,
        IList<CatalogOption> EnumOptions);
    private sealed record CatalogOperator(string Value, string Label, string Arity);
    private sealed record CatalogOption(string Value, string Label);

    /// <summary>
    /// One static options instance is reused for every catalog serialization and is never modified
    /// after creation.
    /// </summary>
    private static readonly JsonSerializerOptions _catalogJsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    /// <summary>
    /// Builds the catalog JSON embedded for the client-side designer.
    /// </summary>
    /// <param name="sensitiveColumnsEnabled">Whether the store's "Sensitive columns" toggle is on</param>
    /// <param name="canViewSensitiveData">Whether the visitor may view sensitive data</param>
    /// <returns>The catalog JSON</returns>
    private async Task<string> BuildCatalogJsonAsync(bool sensitiveColumnsEnabled, bool canViewSensitiveData)
    {
        // Each registry source becomes one catalog source, and its fields are filtered and
        // localized one by one.
        var sources = new List<CatalogSource>();

        foreach (var source in dataSourceRegistry.GetAll())
        {
            var fields = new List<CatalogField>();

            foreach (var field in source.Fields)
            {
                var sensitive = field.Sensitivity != FieldSensitivity.Normal;
                // When the store's toggle is off, sensitive fields are left out of the JSON
                // entirely. When it is on, they are kept but marked Denied if the visitor cannot
                // view sensitive data. Any sensitivity other than Normal counts as sensitive.
                if (sensitive && !sensitiveColumnsEnabled)
                    continue;

                // The section is the text before the first dot, capitalized to form its resource
                // key, e.g. "order.total" gives section "order" and resource
                // "Plugins.Misc.ReportBuilder.FieldSections.Order".
                var sectionKey = field.Key.Split('.')[0];
                var sectionName = await localizationService.GetResourceAsync(
                    Resource($"FieldSections.{char.ToUpperInvariant(sectionKey[0])}{sectionKey[1..]}"));

                var operators = new List<CatalogOperator>();
                // Operators keep the field's allowed order; each carries the enum member name as
                // its value, a label from "Operators.{name}", and the arity the client uses to
                // decide how many inputs to show.
                foreach (var filterOperator in field.AllowedOperators)
                {
                    operators.Add(new CatalogOperator(
                        filterOperator.ToString(),
                        await localizationService.GetResourceAsync(Resource($"Operators.{filterOperator}")),
                        GetOperatorArity(filterOperator)));
                }
                
                var enumOptions = new List<CatalogOption>();
                // Options are built only for enumeration fields that have an enum type; every
                // other field gets an empty list, which serializes as [].
                if (field.Format == FieldFormat.Enumeration && field.EnumType != null)
                {
                    foreach (var value in Enum.GetValues(field.EnumType))
                    {
                        // Values are written as invariant integer strings, so a member whose value
                        // is 20 becomes "20" in any UI culture.
                        enumOptions.Add(new CatalogOption(
                            Convert.ToInt32(value).ToString(CultureInfo.InvariantCulture),
                            await GetEnumValueLabelAsync(field.EnumType, value)));
                    }
                }
                
                // Denied is true only for sensitive fields when the visitor lacks access;
                // sensitive fields reaching this point already passed the store toggle check
                // above.
                fields.Add(new CatalogField(
                    field.Key,
                    await localizationService.GetResourceAsync(field.NameResourceKey),
                    string.IsNullOrEmpty(field.HintResourceKey)
                        ? string.Empty
                        : await localizationService.GetResourceAsync(field.HintResourceKey),
                    sectionKey,
                    sectionName,
                    field.Format.ToString(),
                    field.Sortable,
                    sensitive,
                    sensitive && !canViewSensitiveData,
                    operators,
                    enumOptions));
            }
            
            // A source is added even if all of its fields were filtered out, in which case it
            // carries an empty field list.
            sources.Add(new CatalogSource(
                source.Key, 
                await localizationService.GetResourceAsync(source.NameResourceKey), 
                fields));
        }
     
        // The In-filter value limit travels with the catalog so the client sees the same cap the
        // defaults define.
        var root = new CatalogRoot(ReportBuilderDefaults.MaxInFilterValues, sources);

        return JsonSerializer.Serialize(root, _catalogJsonOptions);
    }

    /// <summary>
    /// Formats a stored UTC timestamp for display in the user's time zone.
    /// </summary>
    /// <param name="utcValue">The UTC timestamp</param>
    /// <returns>The display string</returns>
    private async Task<string> FormatDateAsync(DateTime utcValue)
    {
        // The stored value is interpreted as UTC and converted to the current user's time zone
        // before formatting.
        var local = await dateTimeHelper.ConvertToUserTimeAsync(utcValue, DateTimeKind.Utc);
        return local.ToString("yyyy-MM-dd HH:mm");
    }

    /// <summary>
    /// Resolves the display name for a report definition, applying the catalog translation to
    /// seeded templates. Free-form reports show their stored name.
    /// </summary>
    /// <param name="definition">The report definition</param>
    /// <param name="templateKey">The seeded template key (null for free-form reports)</param>
    /// <returns>The display name</returns>
    private async Task<string> GetDisplayNameAsync(ReportDefinition definition, string templateKey)
    {
        // Free-form reports, and templates whose key could not be read from the definition JSON,
        // keep their stored name.
        if (!definition.IsSeededTemplate || string.IsNullOrEmpty(templateKey))
            return definition.Name;

        var resourceKey = Resource($"Templates.{templateKey}.Name");
        var translated = await localizationService.GetResourceAsync(resourceKey);

        // The same blank-or-echoed-key test as enum labels decides whether the translation is
        // used.
        return string.IsNullOrWhiteSpace(translated) || translated.Equals(resourceKey, StringComparison.OrdinalIgnoreCase)
            ? definition.Name
            : translated;
    }

    /// <inheritdoc />
    public virtual async Task<ReportSearchModel> PrepareReportSearchModelAsync(ReportSearchModel searchModel)
    {
        ArgumentNullException.ThrowIfNull(searchModel);

        // The list filter includes the "all" entry at the top, ahead of the registry sources.
        searchModel.AvailableDataSources = await PrepareDataSourceItemsAsync(withAllItem: true);

        // Applies the grid's page-size setup before the model goes to the view.
        searchModel.SetGridPageSize();

        return searchModel;
    }

    /// <inheritdoc />
    public virtual async Task<ReportListModel> PrepareReportListModelAsync(ReportSearchModel searchModel, int visibleToCustomerId)
    {
        ArgumentNullException.ThrowIfNull(searchModel);

        // The grid's Page is 1-based while the service takes a 0-based index, so Page 1 requests
        // pageIndex 0.
        var definitions = await reportDefinitionService.GetAllAsync(
            visibleToCustomerId: visibleToCustomerId,
            dataSourceKey: searchModel.SearchDataSourceKey,
            pageIndex: searchModel.Page - 1,
            pageSize: searchModel.PageSize);

        // Source names are resolved once per request and reused for every row, instead of once per
        // report.
        var sourceNames = new Dictionary<string, string>();
        foreach (var source in dataSourceRegistry.GetAll())
            sourceNames[source.Key] = await localizationService.GetResourceAsync(source.NameResourceKey);

        return await new ReportListModel().PrepareToGridAsync(searchModel, definitions, () =>
            definitions.SelectAwait(async definition =>
            {
                // When the stored JSON does not deserialize, the row still renders, with no
                // template key and a column count of 0.
                var hasData = reportDefinitionService.TryDeserialize(definition.DefinitionJson, out var data);

                // A data-source key missing from the registry is shown raw; a null key looks up an
                // empty string, misses, and stays null.
                return new ReportModel
                {
                    Id = definition.Id,
                    Name = await GetDisplayNameAsync(definition, hasData ? data.TemplateKey : null),
                    DataSourceName = sourceNames.TryGetValue(definition.DataSourceKey ?? string.Empty, out var name)
                        ? name
                        : definition.DataSourceKey,
                    StoreName = await GetStoreNameAsync(definition.StoreId),
                    IsShared = definition.IsShared,
                    IsTemplate = definition.IsSeededTemplate,
                    CanDelete = !definition.IsSeededTemplate,
                    CanExport = !definition.IsSeededTemplate || await licenseService.AreTemplatesUnlockedAsync(definition.StoreId),
                    CanDuplicate = await licenseService.CanDuplicateAsync(definition.StoreId),
                    ColumnCount = hasData ? data.Columns.Count : 0,
                    OwnerName = await GetOwnerNameAsync(definition.OwnerCustomerId),
                    LastRunOn = definition.LastRunOnUtc.HasValue
                        ? await FormatDateAsync(definition.LastRunOnUtc.Value)
                        : string.Empty,
                    CreatedOn = await FormatDateAsync(definition.CreatedOnUtc)
                };
            }));
    }

    /// <inheritdoc />
    public virtual async Task<ReportDesignerModel> PrepareReportDesignerModelAsync(
        ReportDesignerModel model,
        ReportDefinition definition,
        bool sensitiveColumnsEnabled,
        bool canViewSensitiveData)
    {
        // A passed-in model is kept as it is; otherwise one is built from the definition, or a new
        // report starts out shared.
        model ??= definition is not null
            ? new ReportDesignerModel
            {
                Id = definition.Id,
                Name = definition.Name,
                Description = definition.Description,
                IsShared = definition.IsShared,
                StoreId = definition.StoreId,
                DataSourceKey = definition.DataSourceKey,
                DefinitionJson = definition.DefinitionJson
            }
            : new ReportDesignerModel { IsShared = true };

        // Use sources
        model.AvailableDataSources = await PrepareDataSourceItemsAsync(withAllItem: false);
        // The "select a source" placeholder is offered only while no source is chosen, so an
        // existing report never shows it.
        if (string.IsNullOrEmpty(model.DataSourceKey))
        {
            model.AvailableDataSources.Insert(0, new SelectListItem
            {
                Text = await localizationService.GetResourceAsync(Resource("Designer.SelectSource")),
                Value = string.Empty
            });
        }

        // Use store(s)
        var stores = await storeService.GetAllStoresAsync();

        // Explicit store picking is ONLY offered on multi-store installations
        model.HasMultipleStores = stores.Count > 1;
        // The "All stores" entry uses value "0", the id that GetStoreNameAsync displays as all
        // stores.
        model.AvailableStores =
        [
            new SelectListItem
            {
                Text = await localizationService.GetResourceAsync(Resource("Common.AllStores")),
                Value = "0"
            }
        ];
        foreach (var store in stores)
        {
            model.AvailableStores.Add(new SelectListItem
            {
                Text = store.Name,
                Value = store.Id.ToString()
            });
        }

        // Use catalog
        model.CatalogJson = await BuildCatalogJsonAsync(sensitiveColumnsEnabled, canViewSensitiveData);

        // Use stored definition
        model.DefinitionJson = reportDefinitionService.TryDeserialize(model.DefinitionJson, out var currentData)
            ? reportDefinitionService.Serialize(currentData)
            : null;

        return model;
    }

    /// <inheritdoc />
    public virtual async Task<ReportPreviewGridModel> PreparePreviewGridModelAsync(ReportPreviewResult result)
    {
        ArgumentNullException.ThrowIfNull(result);

        // Errors are mapped even for a failed result, so a failed preview still carries its
        // messages.
        var model = new ReportPreviewGridModel
        {
            Success = result.Success,
            TotalCount = result.TotalCount,
            PageIndex = result.PageIndex,
            PageSize = result.PageSize,
            Errors = await MapValidationErrorsAsync(result.Errors)
        };
        
        // A failed result returns with no columns or rows.
        if (!result.Success)
            return model;

        foreach (var column in result.Columns)
            model.Columns.Add(await localizationService.GetResourceAsync(column.NameResourceKey));

        // Labels, language and currency are looked up once, before the row loop, instead of once
        // per cell.
        var yesLabel = await localizationService.GetResourceAsync("Admin.Common.Yes");
        var noLabel = await localizationService.GetResourceAsync("Admin.Common.No");
        var workingLanguage = await workContext.GetWorkingLanguageAsync();
        // If the primary store currency is not found, currency cells fall back to plain N2
        // numbers.
        var currency = await currencyService.GetCurrencyByIdAsync(currencySettings.PrimaryStoreCurrencyId);

        // Resolved per enumeration column, in the working language
        var enumLabels = new Dictionary<int, Dictionary<long, string>>();
        // Enum labels are keyed by column index and then by the value widened to long, so a byte 3
        // and an int 3 in a row both match the key 3L.
        for (var i = 0; i < result.Columns.Count; i++)
        {
            var column = result.Columns[i];
            if (column.Format != FieldFormat.Enumeration || column.EnumType == null)
                continue;

            var labels = new Dictionary<long, string>();
            foreach (var value in Enum.GetValues(column.EnumType))
                labels[Convert.ToInt64(value)] = await GetEnumValueLabelAsync(column.EnumType, value);

            enumLabels[i] = labels;
        }

        foreach (var row in result.Rows)
        {
            var cells = new string[result.Columns.Count];
            for (var i = 0; i < result.Columns.Count; i++)
            {
                // Rows shorter than the column list are padded with empty cells; values beyond the
                // column count are ignored.
                var value = i < row.Length ? row[i] : null;
                if (value == null)
                {
                    cells[i] = string.Empty;
                    continue;
                }

                // DateTime formatting applies only when the value really is a DateTime; otherwise
                // it falls to the default ToString branch. Boolean shows Yes only for a boxed
                // true, so 1 or the string "true" show No. Enum values without a label show their
                // raw text.
                cells[i] = result.Columns[i].Format switch
                {
                    FieldFormat.Integer => Convert.ToInt64(value).ToString(CultureInfo.CurrentCulture),
                    FieldFormat.Decimal => Convert.ToDecimal(value).ToString("N2", CultureInfo.CurrentCulture),
                    FieldFormat.Currency => currency is not null
                        ? await priceFormatter.FormatPriceAsync(Convert.ToDecimal(value), true, currency, workingLanguage.Id, true, false)
                        : Convert.ToDecimal(value).ToString("N2", CultureInfo.CurrentCulture),
                    FieldFormat.DateTime when value is DateTime dateTime => await FormatDateAsync(dateTime),
                    FieldFormat.Boolean => value is true ? yesLabel : noLabel,
                    FieldFormat.Enumeration => enumLabels.TryGetValue(i, out var labels) && labels.TryGetValue(Convert.ToInt64(value), out var label)
                        ? label
                        : value.ToString(),
                    _ => value.ToString()
                };
            }

            // Every row holds exactly one cell string per column, in column order.
            model.Rows.Add(cells);
        }

        return model;
    }

    /// <inheritdoc />
    public virtual async Task<IList<string>> MapValidationErrorsAsync(IEnumerable<ReportValidationError> errors)
    {
        ArgumentNullException.ThrowIfNull(errors);

        var messages = new List<string>();
        foreach (var error in errors)
        {
            // The localized resource is used as a composite format, with the field key as argument
            // {0}, e.g. a message containing {0} and the key "order.total" puts "order.total" in
            // its place.
            var format = await localizationService.GetResourceAsync(Resource($"Validation.{error.Code}"));
            messages.Add(string.Format(format, error.FieldKey));
        }

        // Messages keep the input order, one per error, including duplicates.
        return messages;
    }
}
