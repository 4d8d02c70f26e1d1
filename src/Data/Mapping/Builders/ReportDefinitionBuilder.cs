/*
 * Declares the database table shape for report definitions by chaining one column definition per
 * persisted property, with explicit string lengths, types and nullability.
 */
using FluentMigrator.Builders.Create.Table;
using Nop.Data.Mapping.Builders;
using Nop.Plugin.Misc.ReportBuilder.Domain;

namespace Nop.Plugin.Misc.ReportBuilder.Data.Mapping.Builders;

/// <summary>
/// Configures table mapping for ReportDefinition entity
/// </summary>
public class ReportDefinitionBuilder : NopEntityBuilder<ReportDefinition>
{
    /// <summary>
    /// Maps entity properties to table columns
    /// </summary>
    /// <param name="table">The table definition builder</param>
    public override void MapEntity(CreateTableExpressionBuilder table)
    {
        // Only Description and LastRunOnUtc are marked Nullable, so every other column must be set
        // on insert. DefinitionJson is declared with length int.MaxValue, so the serialized
        // definition is not held to the 200 to 1000 character limits of the other string columns,
        // and the UTC timestamps use DateTime2.
        table
            .WithColumn(nameof(ReportDefinition.Name)).AsString(400)
            .WithColumn(nameof(ReportDefinition.Description)).AsString(1000).Nullable()
            .WithColumn(nameof(ReportDefinition.DataSourceKey)).AsString(200)
            .WithColumn(nameof(ReportDefinition.StoreId)).AsInt32()
            .WithColumn(nameof(ReportDefinition.OwnerCustomerId)).AsInt32()
            .WithColumn(nameof(ReportDefinition.IsShared)).AsBoolean()
            .WithColumn(nameof(ReportDefinition.IsSeededTemplate)).AsBoolean()
            .WithColumn(nameof(ReportDefinition.DefinitionJson)).AsString(int.MaxValue)
            .WithColumn(nameof(ReportDefinition.SchemaVersion)).AsInt32()
            .WithColumn(nameof(ReportDefinition.LastRunOnUtc)).AsDateTime2().Nullable()
            .WithColumn(nameof(ReportDefinition.CreatedOnUtc)).AsDateTime2()
            .WithColumn(nameof(ReportDefinition.UpdatedOnUtc)).AsDateTime2()
            .WithColumn(nameof(ReportDefinition.Deleted)).AsBoolean();
    }
}
