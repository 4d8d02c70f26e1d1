namespace Nop.Plugin.Misc.ReportBuilder.DataSources;

/// <summary>
/// How a field value is formatted.
/// </summary>
public enum FieldFormat
{
    /// <summary>
    /// The values are spaced in steps of 10, leaving room for new formats without renumbering. The
    /// numbers may be persisted, so existing values must never change.
    /// </summary>
    Text = 0,
    Integer = 10,
    Decimal = 20,
    Currency = 30,
    DateTime = 40,
    Boolean = 50,
    Enumeration = 60
}

/// <summary>
/// The sensitivity class of a field.
/// </summary>
public enum FieldSensitivity
{
    /// <summary>
    /// Any value other than Normal marks the field as sensitive.
    /// </summary>
    Normal = 0,
    Pii = 10,
    Cost = 20
}

/// <summary>
/// The operators a filter may use.
/// </summary>
public enum FilterOperator
{
    /// <summary>
    /// The values are grouped by tens: comparisons, then text matching, then set and range
    /// operators, then null checks. Existing numbers must stay fixed because stored definitions may
    /// hold them.
    /// </summary>
    Equals = 0,
    NotEquals = 1,
    LessThan = 2,
    LessThanOrEqual = 3,
    GreaterThan = 4,
    GreaterThanOrEqual = 5,
    Contains = 10,
    StartsWith = 11,
    In = 20,
    Between = 21,
    IsNull = 30
}
