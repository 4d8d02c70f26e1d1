// Stands in for the shop platform's migration support: FluentMigrator's SQLite runner, applied per assembly.
using System.Globalization;
using System.Reflection;
using FluentMigrator;
using FluentMigrator.Builders.Create;
using FluentMigrator.Builders.Create.Table;
using FluentMigrator.Infrastructure;
using FluentMigrator.Runner;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Infrastructure;
using Nop.Data.Mapping;
using Nop.Data.Mapping.Builders;

namespace Nop.Data.Migrations
{
    /// <summary>
    /// When a migration runs: on install, on update, or on both.
    /// </summary>
    public enum MigrationProcessType
    {
        NoMatter,
        Installation,
        Update
    }

    /// <summary>
    /// A migration versioned by its date ("yyyy/MM/dd HH:mm:ss").
    /// </summary>
    public class NopMigrationAttribute : MigrationAttribute
    {
        public NopMigrationAttribute(string dateTime, string description, MigrationProcessType targetMigrationProcess)
            : base(DateTime.ParseExact(dateTime, "yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture).Ticks, description)
        {
            TargetMigrationProcess = targetMigrationProcess;
        }

        public MigrationProcessType TargetMigrationProcess { get; }
    }

    /// <summary>
    /// Applies an assembly's migrations.
    /// </summary>
    public interface IMigrationManager
    {
        void ApplyUpMigrations(Assembly assembly, MigrationProcessType migrationProcessType = MigrationProcessType.Installation);

        void ApplyDownMigrations(Assembly assembly);
    }

    /// <summary>
    /// Applies the assembly's migrations of the given process type and the NoMatter ones, in version order,
    /// each once; the runner records each applied version.
    /// </summary>
    public class MigrationManager : IMigrationManager
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly IMigrationRunner _migrationRunner;
        private readonly IVersionLoader _versionLoader;

        public MigrationManager(IServiceProvider serviceProvider, IMigrationRunner migrationRunner, IVersionLoader versionLoader)
        {
            _serviceProvider = serviceProvider;
            _migrationRunner = migrationRunner;
            _versionLoader = versionLoader;
        }

        private static IEnumerable<(Type Type, NopMigrationAttribute Attribute)> GetMigrations(Assembly assembly)
            => assembly.GetTypes()
                .Where(type => typeof(IMigration).IsAssignableFrom(type) && !type.IsAbstract)
                .Select(type => (Type: type, Attribute: type.GetCustomAttribute<NopMigrationAttribute>()))
                .Where(migration => migration.Attribute != null)
                .OrderBy(migration => migration.Attribute.Version);

        private MigrationInfo Info(Type type, NopMigrationAttribute attribute)
            => new(attribute.Version, attribute.Description, TransactionBehavior.None, false,
                () => (IMigration)ActivatorUtilities.CreateInstance(_serviceProvider, type));

        public void ApplyUpMigrations(Assembly assembly, MigrationProcessType migrationProcessType = MigrationProcessType.Installation)
        {
            foreach (var (type, attribute) in GetMigrations(assembly).Where(migration =>
                         migration.Attribute.TargetMigrationProcess == migrationProcessType
                         || migration.Attribute.TargetMigrationProcess == MigrationProcessType.NoMatter))
            {
                _versionLoader.LoadVersionInfo();
                if (!_versionLoader.VersionInfo.HasAppliedMigration(attribute.Version))
                    ((MigrationRunner)_migrationRunner).ApplyMigrationUp(Info(type, attribute), false);
            }
        }

        /// <summary>
        /// Runs Down of each applied migration of the assembly, newest first, and forgets it, so a new
        /// install applies it again.
        /// </summary>
        public void ApplyDownMigrations(Assembly assembly)
        {
            foreach (var (type, attribute) in GetMigrations(assembly).Reverse())
            {
                _versionLoader.LoadVersionInfo();
                if (_versionLoader.VersionInfo.HasAppliedMigration(attribute.Version))
                    ((MigrationRunner)_migrationRunner).ApplyMigrationDown(Info(type, attribute), false);
            }
        }
    }
}

namespace Nop.Data.Mapping.Builders
{
    /// <summary>
    /// Maps an entity's columns, after the Id column.
    /// </summary>
    public abstract class NopEntityBuilder<TEntity> where TEntity : BaseEntity
    {
        public abstract void MapEntity(CreateTableExpressionBuilder table);
    }
}

namespace Nop.Data.Extensions
{
    /// <summary>
    /// Table creation from an entity type.
    /// </summary>
    public static class FluentMigratorExtensions
    {
        /// <summary>
        /// Creates the entity's table: the Id identity key, then the entity builder's columns, then a column
        /// for each remaining property.
        /// </summary>
        public static CreateTableExpressionBuilder TableFor<TEntity>(this ICreateExpressionRoot expressionRoot) where TEntity : BaseEntity
            => expressionRoot.TableFor(typeof(TEntity));

        public static CreateTableExpressionBuilder TableFor(this ICreateExpressionRoot expressionRoot, Type type)
        {
            var table = (CreateTableExpressionBuilder)expressionRoot.Table(NameCompatibilityManager.GetTableName(type));
            table.WithColumn(nameof(BaseEntity.Id)).AsInt32().PrimaryKey().Identity();

            var builderType = NopTypeFinder.FindClassesOf(typeof(NopEntityBuilder<>).MakeGenericType(type)).FirstOrDefault();
            if (builderType != null)
                builderType.GetMethod(nameof(NopEntityBuilder<BaseEntity>.MapEntity))!.Invoke(Activator.CreateInstance(builderType), new object[] { table });

            var mapped = table.Expression.Columns.Select(column => column.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanWrite && !mapped.Contains(p.Name)))
            {
                var propertyType = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                var column = table.WithColumn(property.Name);
                var options = propertyType == typeof(int) || propertyType.IsEnum ? column.AsInt32()
                    : propertyType == typeof(bool) ? column.AsBoolean()
                    : propertyType == typeof(decimal) ? column.AsDecimal(18, 4)
                    : propertyType == typeof(DateTime) ? column.AsDateTime2()
                    : column.AsString(int.MaxValue);
                if (propertyType == typeof(string) || Nullable.GetUnderlyingType(property.PropertyType) != null)
                    options.Nullable();
                else
                    options.NotNullable();
            }

            return table;
        }
    }
}
