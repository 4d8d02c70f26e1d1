using FluentMigrator;
using Nop.Data.Extensions;
using Nop.Data.Mapping;
using Nop.Data.Migrations;
using Nop.Plugin.Misc.ReportBuilder.Domain;

namespace Nop.Plugin.Misc.ReportBuilder.Data.Migrations;

/// <summary>
/// Adds the IsSeededTemplate flag so curated, seeded templates can be marked. Lives in its own
/// migration rather than being folded into Migration_0001_Schema; new schema additions always
/// ship as new individually-numbered migrations.
/// </summary>
[NopMigration("2026/07/28 13:00:00", "Nop.Plugin.Misc.ReportBuilder seeded-template flag", MigrationProcessType.NoMatter)]
public class Migration_0005_TemplateFlag : Migration
{
    public override void Up()
    {
        // Resolved through the name mapping, so it follows the table name registered in
        // ReportBuilderNameCompatibility.
        var tableName = NameCompatibilityManager.GetTableName(typeof(ReportDefinition));

        // Returns when the table is missing or the column is already there, so rerunning never
        // adds the column twice.
        if (!Schema.Table(tableName).Exists() || Schema.Table(tableName).Column(nameof(ReportDefinition.IsSeededTemplate)).Exists())
            return;

        // NotNullable with default false lets existing rows gain the column without a value
        // supplied.
        _ = Alter.Table(tableName)
            .AddColumn(nameof(ReportDefinition.IsSeededTemplate))
            .AsBoolean()
            .NotNullable()
            .WithDefaultValue(false);
    }

    public override void Down()
    {
    }
}
