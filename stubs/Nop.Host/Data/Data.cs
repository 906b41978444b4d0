// Stand-in for the shop host: the in-memory data layer, name compatibility, table creation and the migration attribute.
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using FluentMigrator;
using FluentMigrator.Builders.Create;
using FluentMigrator.Builders.Create.Table;
using Nop.Core;
using Nop.Data.Mapping;

namespace Nop.Data
{
    /// <summary>Stores entities of one type.</summary>
    public interface IRepository<TEntity> where TEntity : BaseEntity
    {
        /// <summary>A query over copies of the stored rows.</summary>
        IQueryable<TEntity> Table { get; }

        Task<TEntity> GetByIdAsync(int? id);
        Task InsertAsync(TEntity entity, bool publishEvent = true);
        Task UpdateAsync(TEntity entity, bool publishEvent = true);
        Task DeleteAsync(TEntity entity, bool publishEvent = true);
        Task<int> DeleteAsync(Expression<Func<TEntity, bool>> predicate);
    }

    /// <summary>
    /// In-memory table: insert assigns the id, insert and update store a copy, reads hand out copies,
    /// so an unsaved change is lost as in a database. (No entity events are published: <c>publishEvent</c> is accepted for the host's signature.)
    /// </summary>
    public class EntityRepository<TEntity> : IRepository<TEntity> where TEntity : BaseEntity
    {
        private readonly List<TEntity> _rows = new();
        private int _lastId;

        public IQueryable<TEntity> Table
        {
            get { lock (_rows) return _rows.Select(row => row.Copy<TEntity>()).ToList().AsQueryable(); }
        }

        public virtual Task<TEntity> GetByIdAsync(int? id)
        {
            lock (_rows)
                return Task.FromResult(_rows.FirstOrDefault(row => row.Id == id)?.Copy<TEntity>());
        }

        public virtual Task InsertAsync(TEntity entity, bool publishEvent = true)
        {
            ArgumentNullException.ThrowIfNull(entity);
            lock (_rows)
            {
                entity.Id = ++_lastId;
                _rows.Add(entity.Copy<TEntity>());
            }
            return Task.CompletedTask;
        }

        public virtual Task UpdateAsync(TEntity entity, bool publishEvent = true)
        {
            ArgumentNullException.ThrowIfNull(entity);
            lock (_rows)
            {
                var index = _rows.FindIndex(row => row.Id == entity.Id);
                // An id that is not stored throws here, while the host's repository sends the
                // update to the database, where such an entity matches no row and no error is
                // raised.
                if (index < 0)
                    throw new InvalidOperationException($"{typeof(TEntity).Name} {entity.Id} is not stored");
                _rows[index] = entity.Copy<TEntity>();
            }
            return Task.CompletedTask;
        }

        public virtual Task DeleteAsync(TEntity entity, bool publishEvent = true)
        {
            ArgumentNullException.ThrowIfNull(entity);
            lock (_rows)
                _rows.RemoveAll(row => row.Id == entity.Id);
            return Task.CompletedTask;
        }

        public virtual Task<int> DeleteAsync(Expression<Func<TEntity, bool>> predicate)
        {
            var match = predicate.Compile();
            lock (_rows)
                return Task.FromResult(_rows.RemoveAll(row => match(row)));
        }
    }
}

namespace Nop.Data.Mapping
{
    /// <summary>Table and column names that differ from the entity and property names.</summary>
    public interface INameCompatibility
    {
        Dictionary<Type, string> TableNames { get; }
        Dictionary<(Type, string), string> ColumnName { get; }
    }

    /// <summary>Collects the names of every <see cref="INameCompatibility"/> in the loaded assemblies.</summary>
    public static class NameCompatibilityManager
    {
        private static IEnumerable<INameCompatibility> Compatibilities()
            => AppDomain.CurrentDomain.GetAssemblies()
                .Where(assembly => !assembly.IsDynamic)
                .SelectMany(assembly =>
                {
                    try { return assembly.GetTypes(); }
                    catch (ReflectionTypeLoadException exception) { return exception.Types.Where(type => type != null); }
                })
                .Where(type => typeof(INameCompatibility).IsAssignableFrom(type) && type.IsClass && !type.IsAbstract && type.GetConstructor(Type.EmptyTypes) != null)
                .Select(type => (INameCompatibility)Activator.CreateInstance(type));

        public static string GetTableName(Type type)
            => Compatibilities().Select(names => names.TableNames.GetValueOrDefault(type)).FirstOrDefault(name => name != null) ?? type.Name;

        public static string GetColumnName(Type type, string propertyName)
            => Compatibilities().Select(names => names.ColumnName.GetValueOrDefault((type, propertyName))).FirstOrDefault(name => name != null) ?? propertyName;
    }
}

namespace Nop.Data.Extensions
{
    /// <summary>Creates entity tables.</summary>
    public static class FluentMigratorExtensions
    {
        private static readonly Dictionary<Type, Func<ICreateTableColumnAsTypeSyntax, ICreateTableColumnOptionOrWithColumnSyntax>> _columnTypes = new()
        {
            [typeof(int)] = column => column.AsInt32(),
            [typeof(long)] = column => column.AsInt64(),
            [typeof(bool)] = column => column.AsBoolean(),
            [typeof(decimal)] = column => column.AsDecimal(18, 4),
            [typeof(double)] = column => column.AsDouble(),
            [typeof(string)] = column => column.AsString(int.MaxValue),
            [typeof(DateTime)] = column => column.AsDateTime2(),
            [typeof(Guid)] = column => column.AsGuid(),
        };

        /// <summary>
        /// Creates the table of <typeparamref name="TEntity"/>: an identity primary key <c>Id</c> and a column for each other
        /// public read/write property of a simple type (enum wrappers are skipped).
        /// </summary>
        public static ICreateTableWithColumnSyntax TableFor<TEntity>(this ICreateExpressionRoot expressionRoot)
        {
            var type = typeof(TEntity);
            ICreateTableWithColumnSyntax table = expressionRoot.Table(NameCompatibilityManager.GetTableName(type))
                .WithColumn(nameof(BaseEntity.Id)).AsInt32().NotNullable().PrimaryKey().Identity();

            foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(property => property.CanRead && property.CanWrite && property.Name != nameof(BaseEntity.Id)))
            {
                var underlying = Nullable.GetUnderlyingType(property.PropertyType);
                if (!_columnTypes.TryGetValue(underlying ?? property.PropertyType, out var asType))
                    continue;

                var column = asType(table.WithColumn(NameCompatibilityManager.GetColumnName(type, property.Name)));
                table = underlying != null || property.PropertyType == typeof(string) ? column.Nullable() : column.NotNullable();
            }

            return table;
        }
    }
}

namespace Nop.Data.Migrations
{
    public enum MigrationProcessType { NoMatter, Installation, Update }

    /// <summary>A host migration, versioned by its date ("yyyy/MM/dd HH:mm:ss:fffffff").</summary>
    public class NopMigrationAttribute : MigrationAttribute
    {
        public NopMigrationAttribute(string dateTime, string description, MigrationProcessType processType)
            : base(DateTime.ParseExact(dateTime, "yyyy/MM/dd HH:mm:ss:fffffff", CultureInfo.InvariantCulture).Ticks, description)
            => ProcessType = processType;

        public MigrationProcessType ProcessType { get; }
    }
}
