using System.Linq.Expressions;

namespace Nop.Plugin.Misc.ReportBuilder.DataSources;

/// <summary>
/// Metadata for one field exposed by a report data source. Every field key a report definition
/// may reference resolves to one of these.
/// </summary>
public class FieldDescriptor
{
    /// <summary>
    /// Stable field key (for example "customer.email"): source-qualified, dotted identifier.
    /// </summary>
    public string Key { get; private init; }

    /// <summary>Localized display name resource key.</summary>
    public string NameResourceKey { get; private init; }

    /// <summary>Optional help-text resource key.</summary>
    public string HintResourceKey { get; private init; }

    /// <summary>
    /// Clr type of the exposed value (for example typeof(string), typeof(decimal)).
    /// </summary>
    public Type ValueType { get; private init; }

    /// <summary>
    /// Typed row selector supplied at construction against the data source's row type.
    /// </summary>
    public LambdaExpression Selector { get; private init; }

    /// <summary>Operators accepted on filters against this field.</summary>
    public IReadOnlyCollection<FilterOperator> AllowedOperators { get; private init; }

    /// <summary>Whether the field may be used in a sort clause (default true).</summary>
    public bool Sortable { get; private init; }

    /// <summary>Sensitivity classification of the field.</summary>
    public FieldSensitivity Sensitivity { get; private init; }

    /// <summary>Display format applied to result cells and exports.</summary>
    public FieldFormat Format { get; private init; }

    /// <summary>Enum type for enum-valued fields.</summary>
    public Type EnumType { get; private init; }

    /// <summary>
    /// Descriptors are built through <see cref="Create{TRow,TValue}"/>.
    /// </summary>
    private FieldDescriptor()
    {
    }

    /// <summary>
    /// Builds a field descriptor from a typed selector against the source's row type.
    /// </summary>
    public static FieldDescriptor Create<TRow, TValue>(
        string key,
        string nameResourceKey,
        Expression<Func<TRow, TValue>> selector,
        IReadOnlyCollection<FilterOperator> allowedOperators,
        FieldFormat format = FieldFormat.Text,
        FieldSensitivity sensitivity = FieldSensitivity.Normal,
        bool sortable = true,
        string hintResourceKey = null,
        Type enumType = null)
    {
        // Key and name resource key must be non-empty, and the selector and operator set must be
        // non-null; otherwise an ArgumentException is thrown.
        ArgumentException.ThrowIfNullOrEmpty(key);
        ArgumentException.ThrowIfNullOrEmpty(nameResourceKey);
        ArgumentNullException.ThrowIfNull(selector);
        ArgumentNullException.ThrowIfNull(allowedOperators);

        // A missing hint becomes an empty string rather than null. ValueType always comes from the
        // selector's TValue, so it matches what the selector returns. EnumType is stored as given
        // and is never checked against TValue.
        return new FieldDescriptor
        {
            Key = key,
            NameResourceKey = nameResourceKey,
            HintResourceKey = hintResourceKey ?? string.Empty,
            ValueType = typeof(TValue),
            Selector = selector,
            AllowedOperators = allowedOperators,
            Sortable = sortable,
            Sensitivity = sensitivity,
            Format = format,
            EnumType = enumType
        };
    }
}
