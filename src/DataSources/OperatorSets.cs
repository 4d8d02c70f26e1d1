/*
 * Defines the fixed operator menus that data sources attach to fields by value type: text, number,
 * date, boolean and enumeration. Each menu is a static read-only collection built once and shared
 * by every field that references it. Date fields get only ordering comparisons and Between, with
 * no Equals. Boolean allows only Equals and NotEquals. In appears only in the text, number and
 * enumeration sets, and IsNull only in text.
 */
namespace Nop.Plugin.Misc.ReportBuilder.DataSources;

/// <summary>
/// Shared operator menus kept deliberately narrow rather than offering every comparison the
/// engine supports on every field.
/// </summary>
public static class OperatorSets
{
    public static readonly IReadOnlyCollection<FilterOperator> Text =
    [
        FilterOperator.Equals,
        FilterOperator.NotEquals,
        FilterOperator.Contains,
        FilterOperator.StartsWith,
        FilterOperator.In,
        FilterOperator.IsNull,
    ];

    public static readonly IReadOnlyCollection<FilterOperator> Number =
    [
        FilterOperator.Equals,
        FilterOperator.NotEquals,
        FilterOperator.LessThan,
        FilterOperator.LessThanOrEqual,
        FilterOperator.GreaterThan,
        FilterOperator.GreaterThanOrEqual,
        FilterOperator.In,
        FilterOperator.Between,
    ];

    public static readonly IReadOnlyCollection<FilterOperator> Date =
    [
        FilterOperator.LessThan,
        FilterOperator.LessThanOrEqual,
        FilterOperator.GreaterThan,
        FilterOperator.GreaterThanOrEqual,
        FilterOperator.Between,
    ];

    public static readonly IReadOnlyCollection<FilterOperator> Boolean =
    [
        FilterOperator.Equals,
        FilterOperator.NotEquals,
    ];

    public static readonly IReadOnlyCollection<FilterOperator> Enumeration =
    [
        FilterOperator.Equals,
        FilterOperator.NotEquals,
        FilterOperator.In,
    ];
}
