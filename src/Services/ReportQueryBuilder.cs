/*
 * Validates a report definition against the fields that a registered data source exposes. When
 * nothing fails, it turns the definition into an untyped LINQ query plus a compiled row projector.
 * TryBuild checks columns, then filters, then sorts, and collects every error instead of stopping
 * at the first. It only asks the data source for a query once the error list is empty. Each
 * field's selector lambda is rebound onto one shared row parameter, so filters, sort keys and
 * projection all read the same row. Where and ordering calls are composed through Queryable by
 * method name, because the row type is known only as a runtime Type.
 */
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using Nop.Plugin.Misc.ReportBuilder.DataSources;

namespace Nop.Plugin.Misc.ReportBuilder.Services;

public class ReportQueryBuilder : IReportQueryBuilder
{
    private readonly IReportDataSourceRegistry _registry;

    public ReportQueryBuilder(IReportDataSourceRegistry registry)
    {
        _registry = registry;
    }

    /// <summary>
    /// The result's Query is set only when validation produced no errors, so callers must check
    /// Errors first. A null definition, a newer schema version or an unknown data source returns at
    /// once with that single error.
    /// </summary>
    public ReportBuildResult TryBuild(ReportDefinitionData definition, int storeId, bool includeSensitiveData)
    {
        var result = new ReportBuildResult();
        if (definition is null)
        {
            result.Errors.Add(new ReportValidationError("MalformedDefinition", ""));
            return result;
        }

        // Definitions from the current or an older schema version pass; only versions above the
        // current one are rejected.
        if (definition.SchemaVersion > ReportBuilderDefaults.DefinitionSchemaVersion)
        {
            result.Errors.Add(new ReportValidationError("UnsupportedSchemaVersion", ""));
            return result;
        }

        var source = _registry.GetByKey(definition.DataSourceKey);
        if (source is null)
        {
            result.Errors.Add(new ReportValidationError("UnknownDataSource", ""));
            return result;
        }

        // Field keys are compared ordinally, so lookups are case-sensitive. ToDictionary throws if
        // a source declares the same key twice.
        var fieldsByKey = source.Fields.ToDictionary(field => field.Key, StringComparer.Ordinal);

        var columns = new List<FieldDescriptor>();
        var seenColumns = new HashSet<string>(StringComparer.Ordinal);
        foreach (var columnKey in definition.Columns ?? Enumerable.Empty<string>())
        {
            // A null column key is looked up as an empty string, so it is reported as UnknownField
            // instead of throwing.
            if (!fieldsByKey.TryGetValue(columnKey ?? string.Empty, out var field))
            {
                result.Errors.Add(new ReportValidationError("UnknownField", columnKey ?? string.Empty));
                continue;
            }

            // The duplicate check runs before the sensitivity check, so repeating a sensitive
            // column is an error even when that column would be dropped.
            if (!seenColumns.Add(field.Key))
            {
                result.Errors.Add(new ReportValidationError("DuplicateColumn", field.Key));
                continue;
            }

            // Sensitive columns are left out silently rather than reported, unlike sensitive
            // filters and sorts below, which add SensitiveFieldDenied errors.
            if (field.Sensitivity != FieldSensitivity.Normal && !includeSensitiveData)
            {
                continue;
            }

            columns.Add(field);
        }

        // This also fires when every requested column was sensitive and got dropped.
        if (columns.Count == 0)
        {
            result.Errors.Add(new ReportValidationError("AtLeastOneColumn", ""));
        }

        var filters = new List<(FieldDescriptor Field, FilterOperator Operator, IReadOnlyList<object> Values)>();
        foreach (var filterData in definition.Filters ?? Enumerable.Empty<ReportFilterData>())
        {
            if (filterData is null || !fieldsByKey.TryGetValue(filterData.FieldKey ?? string.Empty, out var field))
            {
                result.Errors.Add(new ReportValidationError("UnknownField", filterData?.FieldKey ?? string.Empty));
                continue;
            }

            // Enum.TryParse is case-insensitive and also accepts numeric strings such as "99",
            // which yield values outside the enum. IsDefined rejects those.
            if (!Enum.TryParse(filterData.Operator, true, out FilterOperator filterOperator) || !Enum.IsDefined(filterOperator))
            {
                result.Errors.Add(new ReportValidationError("UnknownOperator", field.Key));
                continue;
            }

            if (!field.AllowedOperators.Contains(filterOperator))
            {
                result.Errors.Add(new ReportValidationError("OperatorNotAllowed", field.Key));
                continue;
            }

            if (field.Sensitivity != FieldSensitivity.Normal && !includeSensitiveData)
            {
                result.Errors.Add(new ReportValidationError("SensitiveFieldDenied", field.Key));
                continue;
            }

            var rawValues = filterData.Values ?? new List<string>();
            // For example, Between needs exactly two values, so a single value fails here, and
            // IsNull accepts none.
            var (minValues, maxValues) = ValueCardinality(filterOperator);
            if (rawValues.Count < minValues || rawValues.Count > maxValues)
            {
                result.Errors.Add(new ReportValidationError("ValueCardinality", field.Key));
                continue;
            }

            var values = new List<object>(rawValues.Count);
            var validationFailed = false;
            // Parsing stops at the first bad value, and the filter is reported once, not once per
            // value.
            foreach (var rawValue in rawValues)
            {
                if (!TryParseValue(rawValue, field.ValueType, out var value))
                {
                    validationFailed = true;
                    break;
                }

                // The value is non-null here because TryParseValue returns true only after
                // assigning it.
                values.Add(value!);
            }

            if (validationFailed)
            {
                result.Errors.Add(new ReportValidationError("ValueNotValid", field.Key));
                continue;
            }

            filters.Add((field, filterOperator, values));
        }

        var sorts = new List<(FieldDescriptor Field, bool Descending)>();
        foreach (var sortData in definition.Sorts ?? Enumerable.Empty<ReportSortData>())
        {
            if (sortData is null || !fieldsByKey.TryGetValue(sortData.FieldKey ?? string.Empty, out var field))
            {
                result.Errors.Add(new ReportValidationError("UnknownField", sortData?.FieldKey ?? string.Empty));
                continue;
            }

            if (!field.Sortable)
            {
                result.Errors.Add(new ReportValidationError("FieldNotSortable", field.Key));
                continue;
            }

            if (field.Sensitivity != FieldSensitivity.Normal && !includeSensitiveData)
            {
                result.Errors.Add(new ReportValidationError("SensitiveFieldDenied", field.Key));
                continue;
            }

            sorts.Add((field, sortData.Descending));
        }

        // Every section has been validated by this point, so the caller sees all problems at once
        // rather than one per attempt.
        if (result.Errors.Count > 0)
        {
            return result;
        }

        // The store id is passed to the source's query factory; this builder adds no store
        // condition of its own.
        var query = source.CreateQuery(storeId);
        var rowParameter = Expression.Parameter(source.RowType, "row");

        if (filters.Count > 0)
        {
            // Filters are joined with AndAlso, so filters A and B become row => A && B. Aggregate
            // without a seed needs at least one element, which the Count check guarantees.
            var predicateBody = filters
                .Select(filter => BuildFilterBody(filter.Field, filter.Operator, filter.Values, rowParameter))
                .Aggregate(Expression.AndAlso);
            var predicate = Expression.Lambda(predicateBody, rowParameter);
            query = ApplyWhere(query, predicate);
        }

        var orderIsApplied = false;
        foreach (var (field, descending) in sorts)
        {
            var selector = BindSelector(field, rowParameter);
            var keySelector = Expression.Lambda(selector, rowParameter);
            // The first sort must open the ordering with OrderBy or OrderByDescending. Later sorts
            // extend it with the ThenBy variants, which keeps earlier keys primary.
            var methodName = orderIsApplied
                ? descending ? nameof(Queryable.ThenByDescending) : nameof(Queryable.ThenBy)
                : descending ? nameof(Queryable.OrderByDescending) : nameof(Queryable.OrderBy);
            query = ApplyOrder(query, keySelector, methodName);
            orderIsApplied = true;
        }

        // An ascending order on SourceEntityId is always appended, so rows that tie on every user
        // sort still come back in a fixed order. The row type must expose that property, or
        // Expression.Property throws.
        var tieBreakSelector = Expression.Lambda(Expression.Property(rowParameter, "SourceEntityId"), rowParameter);
        query = ApplyOrder(query, tieBreakSelector, orderIsApplied ? nameof(Queryable.ThenBy) : nameof(Queryable.OrderBy));

        // The same column list feeds both Columns and the projector, so each position in a
        // projected array lines up with Columns.
        result.Query = new ReportQuery
        {
            Query = query,
            RowType = source.RowType,
            Columns = columns,
            Projector = CompileProjector(source.RowType, columns)
        };

        return result;
    }

    /// <summary>
    /// Replaces one specific parameter, matched by reference, with another expression. This lets a
    /// field's selector body be reused under a different parameter.
    /// </summary>
    private sealed class ParameterRebinder : ExpressionVisitor
    {
        private readonly ParameterExpression _source;
        private readonly Expression _target;

        public ParameterRebinder(ParameterExpression source, Expression target)
        {
            _source = source;
            _target = target;
        }

        protected override Expression VisitParameter(ParameterExpression node)
        {
            return node == _source ? _target : base.VisitParameter(node);
        }
    }

    /// <summary>
    /// Wraps a filter value so it enters the tree as a property read on a constant object, the
    /// shape a closure over a local variable takes, instead of as a bare literal.
    /// </summary>
    private sealed class ValueHolder<T>
    {
        public ValueHolder(T value)
        {
            Value = value;
        }

        public T Value { get; }
    }

    private static Expression BindSelector(FieldDescriptor field, Expression rowParameter)
    {
        // Field selectors are single-parameter lambdas. Their body is rewritten to read from
        // rowParameter, which may be the shared parameter or, in CompileProjector, a cast from
        // object.
        return new ParameterRebinder(field.Selector.Parameters[0], rowParameter).Visit(field.Selector.Body)!;
    }

    private static Expression ParameterizedValue(object value, Type type)
    {
        // The holder is closed over the selector's own type, so both sides of a comparison have
        // exactly the same type, as the Expression comparison factories require.
        var holderType = typeof(ValueHolder<>).MakeGenericType(type);
        return Expression.Property(Expression.Constant(Activator.CreateInstance(holderType, value), holderType), nameof(ValueHolder<string>.Value));
    }

    private static bool TryParseValue(string raw, Type type, out object? value)
    {
        value = null;
        if (raw is null)
        {
            return false;
        }

        // Nullable targets parse as their underlying type, so an int? field accepts "5" as 5.
        var target = Nullable.GetUnderlyingType(type) ?? type;
        if (target == typeof(string))
        {
            value = raw;
            return true;
        }

        // Numbers use the invariant culture, so "1.5" parses as 1.5 for a decimal field whatever
        // the server culture is.
        if (target == typeof(int) && int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var intValue))
        {
            value = intValue;
            return true;
        }

        if (target == typeof(decimal) && decimal.TryParse(raw, NumberStyles.Number, CultureInfo.InvariantCulture, out var decimalValue))
        {
            value = decimalValue;
            return true;
        }

        // RoundtripKind keeps the kind of the input: a trailing Z gives a UTC value, and a string
        // with no offset gives Unspecified.
        if (target == typeof(DateTime) && DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var dateValue))
        {
            value = dateValue;
            return true;
        }

        if (target == typeof(bool) && bool.TryParse(raw, out var boolValue))
        {
            value = boolValue;
            return true;
        }

        // Any type not listed above never parses, so a filter on such a field always ends in
        // ValueNotValid.
        return false;
    }

    private static (int Min, int Max) ValueCardinality(FilterOperator filterOperator)
    {
        // Between takes exactly two values, In takes one up to MaxInFilterValues, IsNull takes
        // none, and every other operator takes exactly one.
        return filterOperator switch
        {
            FilterOperator.Between => (2, 2),
            FilterOperator.In => (1, ReportBuilderDefaults.MaxInFilterValues),
            FilterOperator.IsNull => (0, 0),
            _ => (1, 1)
        };
    }

    /// <summary>
    /// Returns a boolean expression over rowParameter. The values are already parsed to the field's
    /// type and counted by ValueCardinality, so values[0] and values[1] are within range.
    /// </summary>
    private static Expression BuildFilterBody(FieldDescriptor field, FilterOperator filterOperator, IReadOnlyList<object> values, ParameterExpression rowParameter)
    {
        var selector = BindSelector(field, rowParameter);
        switch (filterOperator)
        {
            case FilterOperator.Equals:
                return Expression.Equal(selector, ParameterizedValue(values[0], selector.Type));
            case FilterOperator.NotEquals:
                return Expression.NotEqual(selector, ParameterizedValue(values[0], selector.Type));
            case FilterOperator.LessThan:
                return Expression.LessThan(selector, ParameterizedValue(values[0], selector.Type));
            case FilterOperator.LessThanOrEqual:
                return Expression.LessThanOrEqual(selector, ParameterizedValue(values[0], selector.Type));
            case FilterOperator.GreaterThan:
                return Expression.GreaterThan(selector, ParameterizedValue(values[0], selector.Type));
            case FilterOperator.GreaterThanOrEqual:
                return Expression.GreaterThanOrEqual(selector, ParameterizedValue(values[0], selector.Type));
            case FilterOperator.Contains:
                // Contains and StartsWith call the string instance method with one string
                // argument, so they bind only when the selector is a string.
                return Expression.Call(selector, nameof(string.Contains), Type.EmptyTypes, ParameterizedValue(values[0], typeof(string)));
            case FilterOperator.StartsWith:
                return Expression.Call(selector, nameof(string.StartsWith), Type.EmptyTypes, ParameterizedValue(values[0], typeof(string)));
            case FilterOperator.In:
                // The parsed values are copied into an array of the selector's type; for example,
                // 1, 2 and 3 become new int[] {1, 2, 3}.Contains(row.X). The array goes in as a
                // plain constant, not through ValueHolder.
                var array = Array.CreateInstance(selector.Type, values.Count);
                for (var i = 0; i < values.Count; i++)
                {
                    array.SetValue(values[i], i);
                }

                return Expression.Call(typeof(Enumerable), nameof(Enumerable.Contains), new[] { selector.Type }, Expression.Constant(array), selector);
            case FilterOperator.Between:
                // Between is inclusive at both ends: values "10" and "20" give selector >= 10 &&
                // selector <= 20.
                return Expression.AndAlso(
                    Expression.GreaterThanOrEqual(selector, ParameterizedValue(values[0], selector.Type)),
                    Expression.LessThanOrEqual(selector, ParameterizedValue(values[1], selector.Type)));
            case FilterOperator.IsNull:
                // The null constant is typed as the selector, so both operands of Equal share one
                // type.
                return Expression.Equal(selector, Expression.Constant(null, selector.Type));
            default:
                // Reached only by an operator that is defined in the enum but has no case here;
                // validation does not catch that case.
                throw new InvalidOperationException($"Filter operator '{filterOperator}' has no expression factory.");
        }
    }

    /// <summary>
    /// Builds Queryable.Where&lt;TRow&gt; by name because the element type is known only as a Type.
    /// Quote keeps the predicate as an expression tree for the provider rather than a delegate.
    /// </summary>
    private static IQueryable ApplyWhere(IQueryable query, LambdaExpression predicate)
    {
        var call = Expression.Call(
            typeof(Queryable),
            nameof(Queryable.Where),
            new[] { query.ElementType },
            query.Expression,
            Expression.Quote(predicate));
        return query.Provider.CreateQuery(call);
    }

    private static IQueryable ApplyOrder(IQueryable query, LambdaExpression keySelector, string methodName)
    {
        // The generic arguments are the row type and the key type taken from the selector body,
        // matching the OrderBy and ThenBy signatures. The ThenBy variants need an ordered query,
        // which TryBuild ensures by applying an OrderBy first.
        var call = Expression.Call(
            typeof(Queryable),
            methodName,
            new[] { query.ElementType, keySelector.Body.Type },
            query.Expression,
            Expression.Quote(keySelector));
        return query.Provider.CreateQuery(call);
    }

    private static Func<object, object[]> CompileProjector(Type rowType, IReadOnlyList<FieldDescriptor> columns)
    {
        // The delegate takes each row as object so callers can project without knowing the row
        // type. Each call casts the row once and boxes every column value into the array in column
        // order.
        var rowParameter = Expression.Parameter(typeof(object), "row");
        var typedRow = Expression.Convert(rowParameter, rowType);
        var columnExpressions = columns
            .Select(column => (Expression)Expression.Convert(BindSelector(column, typedRow), typeof(object)))
            .ToArray();

        var body = Expression.NewArrayInit(typeof(object), columnExpressions);
        // Compiled once per TryBuild call, so a single delegate serves every row of that query.
        return Expression.Lambda<Func<object, object[]>>(body, rowParameter).Compile();
    }
}
