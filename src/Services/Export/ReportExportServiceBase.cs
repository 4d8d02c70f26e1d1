using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Plugin.Misc.ReportBuilder.DataSources;

namespace Nop.Plugin.Misc.ReportBuilder.Services.Export;

/// <summary>
/// Shared header/conversion plumbing for the CSV and Excel export implementations: resolving column headers through
/// the export author's current locale, labelling enumeration values, and converting UTC
/// date-times to the viewing user's timezone (the same <see cref="IDateTimeHelper"/> pass the grid runs, so exported
/// timestamps match the on-screen ones).
/// </summary>
public abstract class ReportExportServiceBase
{
    /// <summary>
    /// Store timezone / user locale conversions shared by every export.
    /// </summary>
    protected readonly IDateTimeHelper _dateTimeHelper;

    /// <summary>
    /// Column-heading and constant-token resolution in the current language.
    /// </summary>
    protected readonly ILocalizationService _localizationService;

    /// <param name="dateTimeHelper">Store timezone / user locale conversions.</param>
    /// <param name="localizationService">Heading and constant-token resolution.</param>
    protected ReportExportServiceBase(IDateTimeHelper dateTimeHelper, ILocalizationService localizationService)
    {
        _dateTimeHelper = dateTimeHelper;
        _localizationService = localizationService;
    }

    /// <summary>
    /// Resolves each column's heading resource key against the current language.
    /// </summary>
    protected async Task<string[]> ResolveHeadersAsync(IReadOnlyList<FieldDescriptor> columns)
    {
        var headers = new string[columns.Count];
        for (var i = 0; i < columns.Count; i++)
            headers[i] = await _localizationService.GetResourceAsync(columns[i].NameResourceKey);

        return headers;
    }

    /// <summary>
    /// For every enumeration column, the backing enum 's numeric values mapped to their localized labels (falling back
    /// to the enum member name when no resource exists) — built once per export rather than per value.
    /// </summary>
    protected async Task<Dictionary<int, Dictionary<long, string>>> BuildEnumLabelMapsAsync(IReadOnlyList<FieldDescriptor> columns)
    {
        var maps = new Dictionary<int, Dictionary<long, string>>();
        for (var i = 0; i < columns.Count; i++)
        {
            var column = columns[i];
            // Only enumeration columns with a known EnumType get a map; callers index the result
            // by column position, not sequentially.
            if (column.Format != FieldFormat.Enumeration || column.EnumType == null)
                continue;

            var labels = new Dictionary<long, string>();
            foreach (var value in Enum.GetValues(column.EnumType))
            {
                var name = value.ToString()!;
                // The key is built from the enum type's full name, e.g.
                // Enums.Namespace.OrderStatus.Pending.
                var resourceKey = $"Enums.{column.EnumType}.{name}";
                var label = await _localizationService.GetResourceAsync(resourceKey);
                // A blank result or one echoing the key back means no translation, so the member
                // name is used instead.
                if (string.IsNullOrWhiteSpace(label) || label.Equals(resourceKey, StringComparison.OrdinalIgnoreCase))
                    label = name;

                // Keyed by numeric value; enums with aliased members share one key and the last
                // member enumerated wins.
                labels[Convert.ToInt64(value)] = label;
            }

            maps[i] = labels;
        }

        return maps;
    }

    /// <summary>
    /// The locale's standard <c>Yes</c>/<c>No</c> words, used to translate boolean columns.
    /// </summary>
    protected async Task<(string Yes, string No)> ResolveBooleanLabelsAsync()
    {
        var yes = await _localizationService.GetResourceAsync("Admin.Common.Yes");
        var no = await _localizationService.GetResourceAsync("Admin.Common.No");

        return (yes, no);
    }

    /// <summary>
    /// Converts a query-executor-produced UTC date-time to the viewing user's timezone; the on-screen grid and these
    /// exports share this single conversion so a timestamp reads identically in HTML, Excel and CSV.
    /// </summary>
    protected async Task<DateTime> ToUserTimeAsync(DateTime utcValue)
        => await _dateTimeHelper.ConvertToUserTimeAsync(utcValue, DateTimeKind.Utc);

    /// <summary>
    /// The localized label for one enumeration value, falling back to its numeric value when it matches no member
    /// (so an unexpected value stays visible rather than vanishing).
    /// </summary>
    protected static string ResolveEnumLabel(Dictionary<long, string> enumLabels, object value)
    {
        // Convert.ToInt64 accepts boxed enums and integral types alike, so both raw numbers and
        // enum instances map to the same key.
        var key = Convert.ToInt64(value);

        // Unknown values show as their number, e.g. 99, instead of an empty cell.
        return enumLabels.TryGetValue(key, out var label) ? label : key.ToString();
    }
}
