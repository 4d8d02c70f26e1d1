/*
 * Pairs a prebuilt report definition with its key and localization resource keys.
 */
namespace Nop.Plugin.Misc.ReportBuilder.Services;

public sealed record ReportTemplate(
    string Key,
    string NameResourceKey,
    string DescriptionResourceKey,
    ReportDefinitionData Definition);
