/*
 * Runs a report built by the query builder in two ways: as one counted page for preview, or as a
 * lazily streamed, capped row sequence for export. Both paths first ask the builder for a query
 * and copy its errors out on failure, then read per-store caps and a timeout from settings.
 * Because each query's element type is only known at run time, generic count and slice helpers are
 * closed over the report's row type through reflection. Slices are fetched with Skip and Take,
 * then each element is turned into an object array by the report's projector.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using LinqToDB;
using LinqToDB.Async;
using Nop.Plugin.Misc.ReportBuilder.Domain;
using Nop.Services.Configuration;

namespace Nop.Plugin.Misc.ReportBuilder.Services;

/// <summary>
/// Executes a built report: paged preview and guardrail-capped export source.
/// Row materialisation uses the LINQ expressions built by the query builder, so the
/// large-dataset path (source + targeted projections + bounded SQL) applies.
/// </summary>
public class ReportExecutionService : IReportExecutionService
{
    private readonly IReportQueryBuilder _queryBuilder;
    private readonly ISettingService _settingService;

    /// <summary>
    /// Resolved once so CountAsync can close the generic helper over a row type that is only known
    /// at run time.
    /// </summary>
    private static readonly MethodInfo _countMethod =
        typeof(ReportExecutionService).GetMethod(nameof(CountRowsAsync), BindingFlags.NonPublic | BindingFlags.Static)!;

    private static readonly MethodInfo _sliceMethod =
        typeof(ReportExecutionService).GetMethod(nameof(FetchSliceAsync), BindingFlags.NonPublic | BindingFlags.Static)!;

    /// <summary>
    /// Creates a new <see cref="ReportExecutionService"/>.
    /// </summary>
    public ReportExecutionService(IReportQueryBuilder queryBuilder, ISettingService settingService)
    {
        _queryBuilder = queryBuilder;
        _settingService = settingService;
    }

    /// <summary>
    /// The cast lets the typed LinqToDB CountAsync run on the untyped query.
    /// </summary>
    private static Task<int> CountRowsAsync<TRow>(IQueryable query, CancellationToken cancellationToken) =>
        ((IQueryable<TRow>)query).CountAsync(cancellationToken);

    private static async Task<List<object[]>> FetchSliceAsync<TRow>(
        IQueryable query,
        Func<object, object[]> projector,
        int skip,
        int take,
        CancellationToken cancellationToken)
    {
        // Skip and Take are applied before the list is built, so only this slice is fetched.
        var rows = await ((IQueryable<TRow>)query).Skip(skip).Take(take).ToListAsync(cancellationToken);

        // Projection happens in memory after the fetch, giving one array per element in column
        // order.
        return rows.Select(row => projector(row!)).ToList();
    }

    private static Task<int> CountAsync(ReportQuery report, CancellationToken cancellationToken) =>
        (Task<int>)_countMethod
            .MakeGenericMethod(report.RowType)
            .Invoke(null, new object[] { report.Query, cancellationToken })!;

    private static Task<List<object[]>> SliceAsync(
        ReportQuery report,
        int skip,
        int take,
        CancellationToken cancellationToken) =>
        (Task<List<object[]>>)_sliceMethod
            .MakeGenericMethod(report.RowType)
            .Invoke(null, new object[] { report.Query, report.Projector, skip, take, cancellationToken })!;

    /// <summary>
    /// A setting of zero or less falls back to its default, so caps and the timeout are always
    /// positive unless a default is not.
    /// </summary>
    private async Task<(int RowCap, int ExportCap, TimeSpan Timeout)> GetGuardrailsAsync(int storeId)
    {
        var settings = await _settingService.LoadSettingAsync<ReportBuilderSettings>(storeId);
        var rowCap = settings.PreviewRowCap > 0 ? settings.PreviewRowCap : ReportBuilderDefaults.DefaultPreviewRowCap;
        var exportCap = settings.ExportRowCap > 0 ? settings.ExportRowCap : ReportBuilderDefaults.DefaultExportRowCap;
        var timeout = TimeSpan.FromSeconds(settings.QueryTimeoutSeconds > 0
            ? settings.QueryTimeoutSeconds
            : ReportBuilderDefaults.DefaultQueryTimeoutSeconds);

        return (rowCap, exportCap, timeout);
    }

    /// <inheritdoc />
    public async Task<ReportPreviewResult> ExecutePreviewAsync(
        ReportDefinitionData definition,
        int storeId,
        bool includeSensitiveData,
        int pageIndex = 0)
    {
        var result = new ReportPreviewResult();
        var build = _queryBuilder.TryBuild(definition, storeId, includeSensitiveData);

        if (!build.Success)
        {
            foreach (var error in build.Errors)
                result.Errors.Add(error);

            return result;
        }

        var (rowCap, _, timeout) = await GetGuardrailsAsync(storeId);
        // The definition's page size is bounded by the cap. For example, with a cap of 100, a page
        // size of 50 stays 50, 500 becomes 100, and 0 becomes 100.
        var pageSize = definition.PageSize > 0 ? Math.Min(definition.PageSize, rowCap) : rowCap;
        // A negative index is clamped to the first page, so the skip offset below is never
        // negative. For example, page 2 with size 50 skips 100 rows.
        pageIndex = Math.Max(pageIndex, 0);

        result.Columns = build.Query.Columns;
        result.PageIndex = pageIndex;
        result.PageSize = pageSize;

        try
        {
            // One timeout covers both the count and the slice together, not each call separately.
            using var timeoutSource = new CancellationTokenSource(timeout);

            result.TotalCount = await CountAsync(build.Query, timeoutSource.Token);
            result.Rows = await SliceAsync(
                build.Query,
                pageIndex * pageSize,
                pageSize,
                timeoutSource.Token);
        }
        catch (OperationCanceledException)
        {
            // A timeout leaves the columns and paging already set, but adds an error, so Success
            // is false.
            result.Errors.Add(new ReportValidationError("QueryTimeout", string.Empty));
        }

        return result;
    }

    /// <inheritdoc />
    public async Task<ReportExportSource> CreateExportSourceAsync(
        ReportDefinitionData definition,
        int storeId,
        bool includeSensitiveData)
    {
        var result = new ReportExportSource();
        var build = _queryBuilder.TryBuild(definition, storeId, includeSensitiveData);

        if (!build.Success)
        {
            foreach (var error in build.Errors)
                result.Errors.Add(error);

            // A non-null empty sequence lets callers enumerate Rows without checking Success
            // first.
            result.Rows = EmptyRowsAsync();
            return result;
        }

        var (_, exportCap, timeout) = await GetGuardrailsAsync(storeId);

        result.Columns = build.Query.Columns;
        // No query runs here. Slices are fetched only as the caller enumerates the rows.
        result.Rows = StreamRowsAsync(build.Query, exportCap, timeout);

        return result;
    }

    private static async IAsyncEnumerable<object[]> EmptyRowsAsync()
    {
        // Awaiting a completed task keeps this an async iterator that yields nothing.
        await Task.CompletedTask;
        yield break;
    }

    /// <summary>
    /// Streams rows in bounded slices so exports never hold the full result set in memory.
    /// The total number of rows is capped at <paramref name="rowCap"/>.
    /// </summary>
    private static async IAsyncEnumerable<object[]> StreamRowsAsync(
        ReportQuery report,
        int rowCap,
        TimeSpan timeout,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        const int sliceSize = ReportBuilderDefaults.ExportBatchSize;
        var emitted = 0;

        while (emitted < rowCap)
        {
            // The last slice is trimmed to the remaining cap. For example, with a batch size of
            // 1000 and a cap of 2500, the takes are 1000, 1000 and 500.
            var take = Math.Min(sliceSize, rowCap - emitted);
            List<object[]> slice;

            // Each slice gets its own timeout, linked to the enumerator's token so cancellation by
            // the caller also stops the fetch.
            using (var sliceTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                sliceTimeout.CancelAfter(timeout);
                slice = await SliceAsync(report, emitted, take, sliceTimeout.Token);
            }

            foreach (var row in slice)
                yield return row;

            // A slice shorter than requested means the query has no more rows, so the loop ends
            // without another round trip.
            if (slice.Count < take)
                yield break;

            emitted += slice.Count;
        }
    }
}
