using System.Globalization;
using ClosedXML.Excel;
using Nop.Core;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Plugin.Misc.ReportBuilder.DataSources;

namespace Nop.Plugin.Misc.ReportBuilder.Services.Export;

/// <summary>
/// Streams a <see cref="ReportExportSource"/> to a single-sheet XLSX workbook: a bold header row of localized column
/// headings, data cells typed so Excel sorts/sums/formats them natively (numbers as numbers, date-times as real date
/// cells converted to the viewing user's timezone, booleans and enumerations as translated text), fixed number
/// formats per column, and a single AutoFit pass over a sampled row window at the end. Equally deterministic for a
/// given report, filters and user timezone.
/// </summary>
public class ReportExcelService : ReportExportServiceBase, IReportExportService
{
    /// <inheritdoc />
    public ReportExcelService(IDateTimeHelper dateTimeHelper, ILocalizationService localizationService)
        : base(dateTimeHelper, localizationService)
    {
    }

    /// <inheritdoc />
    public ReportExportFormat Format => ReportExportFormat.Xlsx;

    /// <inheritdoc />
    public string ContentType => MimeTypes.TextXlsx;

    /// <inheritdoc />
    public string FileExtension => ".xlsx";

    /// <summary>
    /// Native number format for a value column (Excel number format syntax), or <c>null</c> for columns that keep
    /// the default cell format.
    /// </summary>
    private static string GetNumberFormat(FieldFormat format) => format switch
    {
        FieldFormat.Integer => "0",
        FieldFormat.Decimal => "#,##0.00",
        FieldFormat.Currency => "#,##0.00",
        FieldFormat.DateTime => "yyyy-mm-dd hh:mm",
        _ => null
    };

    /// <summary>
    /// Worksheet names may not contain <c>\ / ? * [ ] :</c> and are capped at 31 characters; an empty result falls
    /// back to a neutral name.
    /// </summary>
    private static string SanitizeSheetName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return "Report";

        foreach (var invalid in new[] { '\\', '/', '?', '*', '[', ']', ':' })
            name = name.Replace(invalid, ' ');

        // Truncates to Excel's 31-character limit; a name made only of invalid characters becomes
        // spaces rather than falling back to "Report".
        return name.Length <= 31 ? name : name[..31];
    }

    /// <inheritdoc />
    public virtual async Task<byte[]> ExportAsync(ReportExportSource source, int storeId)
    {
        ArgumentNullException.ThrowIfNull(source);

        var columns = source.Columns;
        var headers = await ResolveHeadersAsync(columns);
        var enumLabels = await BuildEnumLabelMapsAsync(columns);
        var booleanLabels = await ResolveBooleanLabelsAsync();

        using var workbook = new XLWorkbook();
        var sheetName = await _localizationService.GetResourceAsync("Plugins.Misc.ReportBuilder.Export.SheetName");
        var sheet = workbook.Worksheets.Add(SanitizeSheetName(sheetName));

        // Header row: localized column headings, bold.
        for (var i = 0; i < headers.Length; i++)
            sheet.Cell(1, i + 1).Value = headers[i];

        // Styles the whole first row, so bold also covers any cell beyond the last heading.
        sheet.Row(1).Style.Font.Bold = true;

        // One native number format per formatted value column (row-wise setting would cost a style per data row).
        for (var i = 0; i < columns.Count; i++)
        {
            // Formats are applied per column once; data cells inherit them, so numeric and date
            // cells need no individual styling.
            if (GetNumberFormat(columns[i].Format) is { } numberFormat)
                sheet.Column(i + 1).Style.NumberFormat.Format = numberFormat;
        }

        var rowIndex = 2;
        await foreach (var row in source.Rows)
        {
            for (var i = 0; i < columns.Count; i++)
            {
                // Missing trailing values and nulls leave the cell blank; the column number format
                // still applies if a value is added later.
                var value = i < row.Length ? row[i] : null;
                var cell = sheet.Cell(rowIndex, i + 1);
                if (value is null)
                    continue;

                switch (columns[i].Format)
                {
                    case FieldFormat.Integer:
                    case FieldFormat.Decimal:
                    case FieldFormat.Currency:
                        // All numeric formats are stored as double, so decimal values beyond
                        // double precision may lose digits in the workbook.
                        cell.Value = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                        break;
                    case FieldFormat.DateTime when value is DateTime utcValue:
                        // Stored as a real date value so the column's yyyy-mm-dd hh:mm format
                        // renders it and Excel can sort it.
                        cell.Value = await ToUserTimeAsync(utcValue);
                        break;
                    // Non-DateTime values in a DateTime column are written as plain text.
                    case FieldFormat.DateTime:
                        cell.Value = value.ToString();
                        break;
                    case FieldFormat.Boolean:
                        cell.Value = value is true ? booleanLabels.Yes : booleanLabels.No;
                        break;
                    case FieldFormat.Enumeration:
                        // As in the CSV path, a column without labels (no EnumType) shows the number.
                        cell.Value = ResolveEnumLabel(enumLabels.GetValueOrDefault(i, []), value);
                        break;
                    default:
                        cell.Value = value.ToString();
                        break;
                }
            }

            rowIndex++;
        }

        // Bounded autofit: measure only a sampled window so the pass stays O(sample) regardless of report size.
        sheet.Columns().AdjustToContents(1, Math.Min(rowIndex, 100));

        using var stream = new MemoryStream();
        // The workbook is saved before the using scope disposes it.
        workbook.SaveAs(stream);
        return stream.ToArray();
    }
}
