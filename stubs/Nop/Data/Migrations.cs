// Stand-in for nopCommerce, the host program (not on NuGet): migration attribute, table names and table creation for entities.
using System.Globalization;
using System.Reflection;
using FluentMigrator;
using FluentMigrator.Builders.Create;
using FluentMigrator.Builders.Create.Table;
using Nop.Core;
using Nop.Data.Mapping;

namespace Nop.Data.Migrations
{
    public enum MigrationProcessType
    {
        NoMatter,
        Installation,
        Update
    }

    /// <summary>
    /// A FluentMigrator migration whose version is the moment given as "yyyy/MM/dd HH:mm:ss:fffffff" (in ticks).
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class NopMigrationAttribute : MigrationAttribute
    {
        public NopMigrationAttribute(string dateTime, string description, MigrationProcessType targetMigrationProcess = MigrationProcessType.NoMatter)
            : base(GetVersion(dateTime), description)
        {
            TargetMigrationProcess = targetMigrationProcess;
        }

        public MigrationProcessType TargetMigrationProcess { get; }

        private static long GetVersion(string dateTime)
        {
            return DateTime.ParseExact(dateTime, "yyyy/MM/dd HH:mm:ss:fffffff", CultureInfo.InvariantCulture).Ticks;
        }
    }
}

namespace Nop.Data.Mapping
{
    public static class NameCompatibilityManager
    {
        /// <summary>
        /// The table of an entity type is named after the type.
        /// </summary>
        public static string GetTableName(Type type)
        {
            return type.Name;
        }
    }
}

namespace Nop.Data.Extensions
{
    public static class FluentMigratorExtensions
    {
        private static readonly HashSet<Type> MappedTypes =
            [typeof(string), typeof(int), typeof(long), typeof(bool), typeof(decimal), typeof(DateTime), typeof(Guid)];

        /// <summary>
        /// Creates the table of an entity: an auto-increment int primary key Id and one column per public
        /// settable property of a mapped type (numbers, bool, DateTime, Guid, string, enum as int; a
        /// nullable type gives a nullable column). An enum property that wraps an int property named
        /// after it with the suffix "Id" is not a column of its own.
        /// </summary>
        public static ICreateTableWithColumnSyntax TableFor<TEntity>(this ICreateExpressionRoot expressionRoot) where TEntity : BaseEntity
        {
            var type = typeof(TEntity);
            ICreateTableWithColumnSyntax table = expressionRoot.Table(NameCompatibilityManager.GetTableName(type))
                .WithColumn(nameof(BaseEntity.Id)).AsInt32().PrimaryKey().Identity();

            var properties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(property => property.CanRead && property.GetSetMethod() is not null && property.GetIndexParameters().Length == 0)
                .ToList();
            var names = properties.Select(property => property.Name).ToHashSet();

            foreach (var property in properties.Where(property => property.Name != nameof(BaseEntity.Id)))
            {
                var underlying = Nullable.GetUnderlyingType(property.PropertyType);
                var columnType = underlying ?? property.PropertyType;

                if (columnType.IsEnum ? names.Contains(property.Name + "Id") : !MappedTypes.Contains(columnType))
                    continue;

                var column = table.WithColumn(property.Name);
                var typed = columnType.IsEnum ? column.AsInt32() : columnType switch
                {
                    _ when columnType == typeof(string) => column.AsString(int.MaxValue),
                    _ when columnType == typeof(int) => column.AsInt32(),
                    _ when columnType == typeof(long) => column.AsInt64(),
                    _ when columnType == typeof(bool) => column.AsBoolean(),
                    _ when columnType == typeof(decimal) => column.AsDecimal(18, 4),
                    _ when columnType == typeof(DateTime) => column.AsDateTime2(),
                    _ => column.AsGuid()
                };

                table = underlying is not null || columnType == typeof(string) ? typed.Nullable() : typed.NotNullable();
            }

            return table;
        }
    }
}
