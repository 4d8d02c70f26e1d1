namespace Nop.Plugin.Misc.ReportBuilder.Services.Export;

/// <summary>
/// The controller expects exactly one exporter registered for each format.
/// </summary>
public interface IReportExportService
{
    /// <summary>
    /// The format this exporter produces.
    /// </summary>
    ReportExportFormat Format { get; }

    /// <summary>
    /// The content type.
    /// </summary>
    string ContentType { get; }

    /// <summary>
    /// The file extension.
    /// </summary>
    string FileExtension { get; }

    /// <summary>
    /// Produce the file bytes.
    /// </summary>
    /// <param name="source">The run source</param>
    /// <param name="storeId">The current store id</param>
    /// <returns>A <see cref="Task"/> containing the file bytes</returns>
    Task<byte[]> ExportAsync(ReportExportSource source, int storeId);
}

public enum ReportExportFormat
{
    /// <summary>
    /// Xlsx is value 0 and is the format used whenever Csv is not explicitly requested.
    /// </summary>
    Xlsx = 0,
    Csv = 1
}
