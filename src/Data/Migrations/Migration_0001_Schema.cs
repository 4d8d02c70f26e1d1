using FluentMigrator;
using Nop.Data.Extensions;
using Nop.Core;
using Nop.Data.Mapping;
using Nop.Data.Migrations;
using Nop.Plugin.Misc.ReportBuilder.Domain;

namespace Nop.Plugin.Misc.ReportBuilder.Data.Migrations;

/// <summary>
/// Initial schema for the plugin: one table (report definitions) and its indexes. Later schema
/// changes are new, individually-numbered migrations.
/// </summary>
[NopMigration("2026/07/28 09:00:00", "Nop.Plugin.Misc.ReportBuilder schema", MigrationProcessType.Installation)]
public class Migration_0001_Schema : Migration
{
    /// <summary>
    /// Skips creation when the table already exists, so rerunning the migration on an existing
    /// schema is harmless.
    /// </summary>
    private void CreateTableIfNotExists<TEntity>() where TEntity : BaseEntity
    {
        var tableName = NameCompatibilityManager.GetTableName(typeof(TEntity));

        if (Schema.Table(tableName).Exists())
            return;

        _ = Create.TableFor<TEntity>();
        _createdTables.Add(typeof(TEntity));
    }

    private void CreateIndexIfNotExists<TEntity>(string indexName, params string[] columns) where TEntity : BaseEntity
    {
        var tableName = NameCompatibilityManager.GetTableName(typeof(TEntity));

        // A table created in this run is indexed without Exists() checks; otherwise the index is
        // skipped when the table is absent or the index already exists.
        if (!_createdTables.Contains(typeof(TEntity)) &&
            (!Schema.Table(tableName).Exists() || Schema.Table(tableName).Index(indexName).Exists()))
        {
            return;
        }

        // Columns are added in the given order, so the first name leads the composite index.
        var indexDefinition = Create.Index(indexName).OnTable(tableName).OnColumn(columns[0]).Ascending();

        for (var i = 1; i < columns.Length; i++)
            indexDefinition = indexDefinition.OnColumn(columns[i]).Ascending();

        indexDefinition.WithOptions().NonClustered();
    }

    public override void Up()
    {
        CreateTableIfNotExists<ReportDefinition>();

        // StoreId comes first so store lookups can use the index, with Deleted narrowing to live
        // rows.
        CreateIndexIfNotExists<ReportDefinition>("IX_GALRATOR_ReportDefinition_Store", nameof(ReportDefinition.StoreId), nameof(ReportDefinition.Deleted));
        CreateIndexIfNotExists<ReportDefinition>("IX_GALRATOR_ReportDefinition_Owner", nameof(ReportDefinition.OwnerCustomerId));
    }

    // Report definitions are real report configurations an administrator may have built, so the
    // schema is left in place on uninstall and a reinstall keeps them.
    public override void Down()
    {
    }

    // Tables this migration has created itself, so their indexes are created without relying on
    // Exists() checks alone.
    private readonly HashSet<Type> _createdTables = new();
}
