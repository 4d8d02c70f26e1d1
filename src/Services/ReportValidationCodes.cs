/*
 * Stable string error codes for report validation, carried by ReportValidationError and mapped to
 * localized admin messages by the model factory.
 */
using System.Text.Json;
using Nop.Core;
using Nop.Plugin.Misc.ReportBuilder.DataSources;
using Nop.Plugin.Misc.ReportBuilder.Domain;
using Nop.Plugin.Misc.ReportBuilder.Licensing;

namespace Nop.Plugin.Misc.ReportBuilder.Services;

/// <summary>
/// The closed set of stable error codes.
/// </summary>
public static class ReportValidationCodes
{
    /// <summary>
    /// The designer controller reports this code when posted definition JSON cannot be
    /// deserialized.
    /// </summary>
    public const string MalformedDefinition = "MalformedDefinition";
    /// <summary>
    /// Each value matches its constant name; consumers compare these strings, so changing a value
    /// changes the code they see.
    /// </summary>
    public const string UnsupportedSchemaVersion = "UnsupportedSchemaVersion";
    public const string UnknownDataSource = "UnknownDataSource";
    public const string AtLeastOneColumn = "AtLeastOneColumn";
    public const string UnknownField = "UnknownField";
    public const string DuplicateColumn = "DuplicateColumn";
    public const string UnknownOperator = "UnknownOperator";
    public const string OperatorNotAllowed = "OperatorNotAllowed";
    public const string ValueCardinality = "ValueCardinality";
    public const string ValueNotValid = "ValueNotValid";
    public const string FieldNotSortable = "FieldNotSortable";
    public const string SensitiveFieldDenied = "SensitiveFieldDenied";
    public const string QueryTimeout = "QueryTimeout";
}
