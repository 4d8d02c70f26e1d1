using Nop.Data.Mapping;
using Nop.Plugin.Misc.ReportBuilder.Domain;

namespace Nop.Plugin.Misc.ReportBuilder.Data;

/// <summary>
/// Registers explicit table-name mappings for plugin entities; runtime code reads the physical
/// names through Nop.Data.Mapping.NameCompatibilityManager.GetTableName().
/// </summary>
public class ReportBuilderNameCompatibility : INameCompatibility
{
    /// <summary>
    /// The physical table name is fixed here; migrations resolve it through
    /// NameCompatibilityManager, so renaming it here points them at a different table.
    /// </summary>
    public Dictionary<Type, string> TableNames => new()
    {
        [typeof(ReportDefinition)] = "GALRATOR_ReportDefinition"
    };

    /// <summary>
    /// No column-name overrides: every property name already matches its column name exactly.
    /// </summary>
    public Dictionary<(Type, string), string> ColumnName => new();
}
