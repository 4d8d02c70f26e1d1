namespace Nop.Plugin.Misc.ReportBuilder;

/// <summary>
/// Constants and defaults for the ReportBuilder plugin.
/// </summary>
public static class ReportBuilderDefaults
{
    /// <summary>
    /// Plugin system name.
    /// </summary>
    public const string SystemName = "Misc.ReportBuilder";

    /// <summary>
    /// Menu root system name
    /// </summary>
    public const string MenuRootSystemName = "Misc.ReportBuilder.Menu";

    /// <summary>
    /// Locale resource prefix used for plugin strings.
    /// </summary>
    public const string LocalePrefix = "Plugins.Misc.ReportBuilder";

    /// <summary>
    /// Admin area view path prefix.
    /// </summary>
    public const string AdminViewPath = "~/Plugins/Misc.ReportBuilder/Areas/Admin/Views";

    /// <summary>
    /// Current definition schema version.
    /// </summary>
    public const int DefinitionSchemaVersion = 1;

    /// <summary>
    /// Maximum number of distinct values allowed for an In / NotIn filter.
    /// </summary>
    public const int MaxInFilterValues = 200;

    /// <summary>
    /// Batch size used when paging rows during Excel export.
    /// </summary>
    public const int ExportBatchSize = 1000;

    /// <summary>
    /// Maximum number of rows returned by the on-screen preview.
    /// </summary>
    public const int DefaultPreviewRowCap = 200;

    /// <summary>
    /// Soft cap for Excel exports.
    /// </summary>
    public const int DefaultExportRowCap = 50000;

    /// <summary>
    /// Seconds allowed for queries.
    /// </summary>
    public const int DefaultQueryTimeoutSeconds = 30;

    /// <summary>
    /// Build a full admin view path, e.g. AdminViewPath + "/ReportDefinition/List.cshtml".
    /// </summary>
    /// <param name="controller">Admin controller name</param>
    /// <param name="view">View file name without extension</param>
    public static string AdminView(string controller, string view)
    {
        // Concatenates with no checks: null or empty arguments still yield a path, and a view name
        // that already ends in ".cshtml" gets the extension twice. For example,
        // AdminView("ReportDefinition", "List") returns
        // "~/Plugins/Misc.ReportBuilder/Areas/Admin/Views/ReportDefinition/List.cshtml". The
        // leading "~/" keeps the path rooted at the application, so the result is independent of
        // the calling controller's area or folder.
        return $"{AdminViewPath}/{controller}/{view}.cshtml";
    }
}
