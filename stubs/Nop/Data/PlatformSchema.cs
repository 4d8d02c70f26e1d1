// Stands in for the shop platform's own installation schema: one table per platform entity.
using FluentMigrator;
using Nop.Core;
using Nop.Data.Extensions;

namespace Nop.Data.Migrations;

/// <summary>
/// Creates the platform's tables on a new database.
/// </summary>
[NopMigration("2020/01/01 00:00:00", "Platform schema", MigrationProcessType.Installation)]
public class PlatformSchemaMigration : Migration
{
    public override void Up()
    {
        foreach (var entityType in typeof(BaseEntity).Assembly.GetTypes().Where(type => type.IsSubclassOf(typeof(BaseEntity)) && !type.IsAbstract))
            Create.TableFor(entityType);
    }

    public override void Down()
    {
    }
}
