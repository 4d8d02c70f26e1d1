using System.Globalization;
using System.Text;
using Nop.Core;
using Nop.Services.Configuration;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Plugin.Misc.ReportBuilder.DataSources;

namespace Nop.Plugin.Misc.ReportBuilder.Services.Export;

/// <summary>
/// Streams a <see cref="ReportExportSource"/> to CSV: a header row of localized column headings followed by one line
/// per row, with RFC 4180 quoting. Cells hold the same shaped scalars and end up formatted the same way as the HTML
/// grid/print view (shared <see cref="ReportExportServiceBase"/> conventions): date-times converted to the viewing
/// user's time, booleans and enumerations translated. The output is byte-for-byte deterministic for a given report,
/// filters and user timezone.
/// </summary>
public class ReportCsvService : ReportExportServiceBase, IReportExportService
{
    private readonly ISettingService _settingService;

    /// <inheritdoc />
    public ReportCsvService(
        IDateTimeHelper dateTimeHelper,
        ILocalizationService localizationService,
        ISettingService settingService)
        : base(dateTimeHelper, localizationService)
    {
        _settingService = settingService;
    }

    /// <inheritdoc />
    public ReportExportFormat Format => ReportExportFormat.Csv;

    /// <inheritdoc />
    public string ContentType => MimeTypes.TextCsv;

    /// <inheritdoc />
    public string FileExtension => ".csv";

    /// <summary>
    /// Quotes only when a comma, quote or line break is present, doubling embedded quotes: a"b,c
    /// becomes "a""b,c". Null and empty both yield an empty cell.
    /// </summary>
    private static string Escape(string value)
    {
        if (string.IsNullOrEmpty(value))
            return string.Empty;

        return value.IndexOfAny([',', '"', '\r', '\n']) < 0
            ? value
            : "\"" + value.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>
    /// Formats one value as CSV cell text — the same conventions the grid/print view uses: integers ungrouped,
    /// decimals/currency fractional, date-times in the viewing user's timezone, booleans/enums translated.
    /// </summary>
    private async Task<string> FormatCellAsync(
        FieldDescriptor column,
        object value,
        Dictionary<int, Dictionary<long, string>> enumLabels,
        int columnIndex,
        (string Yes, string No) booleanLabels)
    {
        if (value is null)
            return string.Empty;

        // Integers and decimals use the invariant culture so the separator is always a period
        // regardless of the server locale, keeping output deterministic.
        return column.Format switch
        {
            FieldFormat.Integer => Convert.ToInt64(value).ToString(CultureInfo.InvariantCulture),
            FieldFormat.Decimal or FieldFormat.Currency => Convert.ToDecimal(value).ToString(CultureInfo.InvariantCulture),
            FieldFormat.DateTime when value is DateTime utcValue
                => (await ToUserTimeAsync(utcValue)).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
            FieldFormat.Boolean => value is true ? booleanLabels.Yes : booleanLabels.No,
            FieldFormat.Enumeration => ResolveEnumLabel(enumLabels.GetValueOrDefault(columnIndex, []), value),
            _ => value.ToString() ?? string.Empty
        };
    }

    /// <inheritdoc />
    public virtual async Task<byte[]> ExportAsync(ReportExportSource source, int storeId)
    {
        ArgumentNullException.ThrowIfNull(source);

        var settings = await _settingService.LoadSettingAsync<ReportBuilderSettings>(storeId);
        var columns = source.Columns;
        var headers = await ResolveHeadersAsync(columns);
        var enumLabels = await BuildEnumLabelMapsAsync(columns);
        var booleanLabels = await ResolveBooleanLabelsAsync();

        using var stream = new MemoryStream();
        // The BOM flag is per-store; leaveOpen keeps the MemoryStream readable after the writer is
        // disposed and flushed at the end of this block.
        await using (var writer = new StreamWriter(stream, new UTF8Encoding(settings.CsvUseBom), leaveOpen: true))
        {
            // CRLF line endings as RFC 4180 expects, fixed so output does not depend on the host
            // platform.
            writer.NewLine = "\r\n";

            await writer.WriteLineAsync(string.Join(',', headers.Select(Escape)));

            // One buffer reused for every row; string.Join copies it before the next row
            // overwrites it.
            var cells = new string[columns.Count];
            await foreach (var row in source.Rows)
            {
                for (var i = 0; i < columns.Count; i++)
                    cells[i] = Escape(await FormatCellAsync(columns[i], i < row.Length ? row[i] : null, enumLabels, i, booleanLabels));

                await writer.WriteLineAsync(string.Join(',', cells));
            }
        }

        // ToArray runs after the writer block closes, so all buffered text has been flushed into
        // the stream.
        return stream.ToArray();
    }
}
