// Stands in for the shop platform's Nop.Data assembly: linq2db over SQLite, repositories, table names.
using System.Linq.Expressions;
using System.Reflection;
using LinqToDB;
using LinqToDB.Async;
using LinqToDB.Data;
using LinqToDB.Mapping;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Infrastructure;
using Nop.Data.Mapping;

namespace Nop.Data
{
    /// <summary>
    /// Direct access to the database tables.
    /// </summary>
    public interface INopDataProvider
    {
        IQueryable<TEntity> GetTable<TEntity>() where TEntity : BaseEntity;

        TEntity InsertEntity<TEntity>(TEntity entity) where TEntity : BaseEntity;

        void DeleteEntity<TEntity>(TEntity entity) where TEntity : BaseEntity;
    }

    /// <summary>
    /// One SQLite connection per scope, so that queries over several tables run as one SQL statement.
    /// </summary>
    public class SqliteNopDataProvider : INopDataProvider, IDisposable
    {
        private static readonly MappingSchema _mappingSchema = new();
        private static readonly HashSet<Type> _mappedTypes = new();
        private readonly string _connectionString;
        private DataConnection _connection;

        public SqliteNopDataProvider(string connectionString)
        {
            _connectionString = connectionString;
        }

        /// <summary>
        /// The scope's connection.
        /// </summary>
        public DataConnection Connection => _connection ??= CreateConnection();

        /// <summary>
        /// Maps every entity type of the loaded assemblies to its table first, as a connection does not see
        /// mappings added after it was made.
        /// </summary>
        private DataConnection CreateConnection()
        {
            var ensureMapped = typeof(SqliteNopDataProvider).GetMethod(nameof(EnsureMapped), BindingFlags.NonPublic | BindingFlags.Static)!;
            foreach (var entityType in NopTypeFinder.FindClassesOf(typeof(BaseEntity)))
                ensureMapped.MakeGenericMethod(entityType).Invoke(null, null);

            return new DataConnection(new DataOptions()
                .UseSQLite(_connectionString, LinqToDB.DataProvider.SQLite.SQLiteProvider.Microsoft)
                .UseMappingSchema(_mappingSchema));
        }

        private static void EnsureMapped<TEntity>() where TEntity : BaseEntity
        {
            lock (_mappedTypes)
            {
                if (!_mappedTypes.Add(typeof(TEntity)))
                    return;

                var builder = new FluentMappingBuilder(_mappingSchema);
                builder.Entity<TEntity>()
                    .HasTableName(NameCompatibilityManager.GetTableName(typeof(TEntity)))
                    .HasPrimaryKey(entity => entity.Id)
                    .HasIdentity(entity => entity.Id);
                builder.Build();
            }
        }

        public IQueryable<TEntity> GetTable<TEntity>() where TEntity : BaseEntity => Connection.GetTable<TEntity>();

        public TEntity InsertEntity<TEntity>(TEntity entity) where TEntity : BaseEntity
        {
            entity.Id = Connection.InsertWithInt32Identity(entity);
            return entity;
        }

        public void DeleteEntity<TEntity>(TEntity entity) where TEntity : BaseEntity => Connection.Delete(entity);

        public void Dispose() => _connection?.Dispose();
    }

    /// <summary>
    /// Reads and writes one entity type.
    /// </summary>
    public interface IRepository<TEntity> where TEntity : BaseEntity
    {
        IQueryable<TEntity> Table { get; }

        Task<TEntity> GetByIdAsync(int? id, Func<IStaticCacheManager, CacheKey> getCacheKey = null, bool includeDeleted = true);

        Task<IPagedList<TEntity>> GetAllPagedAsync(Func<IQueryable<TEntity>, IQueryable<TEntity>> func = null,
            int pageIndex = 0, int pageSize = int.MaxValue, bool includeDeleted = true);

        Task InsertAsync(TEntity entity);

        Task UpdateAsync(TEntity entity, bool publishEvent = true);

        Task DeleteAsync(TEntity entity);
    }

    /// <summary>
    /// Repository over the scope's SQLite connection.
    /// </summary>
    public class EntityRepository<TEntity> : IRepository<TEntity> where TEntity : BaseEntity
    {
        private readonly SqliteNopDataProvider _dataProvider;

        public EntityRepository(INopDataProvider dataProvider)
        {
            _dataProvider = (SqliteNopDataProvider)dataProvider;
        }

        public IQueryable<TEntity> Table => _dataProvider.GetTable<TEntity>();

        /// <summary>
        /// Leaves out soft-deleted rows when the entity has the flag.
        /// </summary>
        private static IQueryable<TEntity> WithoutDeleted(IQueryable<TEntity> query)
        {
            if (!typeof(ISoftDeletedEntity).IsAssignableFrom(typeof(TEntity)))
                return query;

            var entity = Expression.Parameter(typeof(TEntity), "entity");
            var notDeleted = Expression.Not(Expression.Property(entity, nameof(ISoftDeletedEntity.Deleted)));
            return query.Where(Expression.Lambda<Func<TEntity, bool>>(notDeleted, entity));
        }

        public async Task<TEntity> GetByIdAsync(int? id, Func<IStaticCacheManager, CacheKey> getCacheKey = null, bool includeDeleted = true)
        {
            if (!id.HasValue || id.Value == 0)
                return null;

            var query = includeDeleted ? Table : WithoutDeleted(Table);
            return await query.FirstOrDefaultAsync(entity => entity.Id == id.Value);
        }

        public async Task<IPagedList<TEntity>> GetAllPagedAsync(Func<IQueryable<TEntity>, IQueryable<TEntity>> func = null,
            int pageIndex = 0, int pageSize = int.MaxValue, bool includeDeleted = true)
        {
            var query = includeDeleted ? Table : WithoutDeleted(Table);
            query = func?.Invoke(query) ?? query;

            pageIndex = Math.Max(pageIndex, 0);
            pageSize = Math.Max(pageSize, 1);
            var totalCount = await query.CountAsync();
            var skip = (int)Math.Min((long)pageIndex * pageSize, int.MaxValue);
            var items = await query.Skip(skip).Take(pageSize).ToListAsync();

            return new PagedList<TEntity>(items, totalCount);
        }

        public async Task InsertAsync(TEntity entity)
        {
            ArgumentNullException.ThrowIfNull(entity);
            entity.Id = await _dataProvider.Connection.InsertWithInt32IdentityAsync(entity);
        }

        public async Task UpdateAsync(TEntity entity, bool publishEvent = true)
        {
            ArgumentNullException.ThrowIfNull(entity);
            await _dataProvider.Connection.UpdateAsync(entity);
        }

        /// <summary>
        /// A soft-deleted entity is only flagged; any other is removed.
        /// </summary>
        public async Task DeleteAsync(TEntity entity)
        {
            ArgumentNullException.ThrowIfNull(entity);
            if (entity is ISoftDeletedEntity softDeleted)
            {
                softDeleted.Deleted = true;
                await UpdateAsync(entity);
                return;
            }

            await _dataProvider.Connection.DeleteAsync(entity);
        }
    }
}

namespace Nop.Data.Mapping
{
    /// <summary>
    /// Table names that differ from the entity's class name.
    /// </summary>
    public interface INameCompatibility
    {
        Dictionary<Type, string> TableNames { get; }

        Dictionary<(Type, string), string> ColumnName { get; }
    }

    /// <summary>
    /// Resolves an entity's table name from every <see cref="INameCompatibility"/> in the loaded assemblies.
    /// </summary>
    public static class NameCompatibilityManager
    {
        private static readonly Dictionary<Type, string> _tableNames = new();
        private static readonly HashSet<Type> _read = new();

        public static string GetTableName(Type type)
        {
            lock (_tableNames)
            {
                foreach (var compatibility in NopTypeFinder.FindClassesOf(typeof(INameCompatibility)).Where(_read.Add))
                {
                    foreach (var (entityType, tableName) in ((INameCompatibility)Activator.CreateInstance(compatibility)).TableNames)
                        _tableNames[entityType] = tableName;
                }

                return _tableNames.TryGetValue(type, out var name) ? name : type.Name;
            }
        }
    }
}
