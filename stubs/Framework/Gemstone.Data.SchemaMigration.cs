// Stand-in for the Gemstone schema migration helpers (namespaces Gemstone.Data.SchemaMigration and
// Gemstone.Security.AccessControl) over FluentMigrator. Not the library's own code.
using FluentMigrator;
using FluentMigrator.Builders.Create.Table;
using FluentMigrator.Builders.Execute;

namespace Gemstone.Data.SchemaMigration
{
    /// <summary>
    /// Marks a migration with a version made from its date, so migrations run in date order.
    /// </summary>
    public class SchemaMigrationAttribute : MigrationAttribute
    {
        public SchemaMigrationAttribute(int year, int month, int day, string author)
            : this(0, year, month, day, author)
        {
        }

        public SchemaMigrationAttribute(int branch, int year, int month, int day, string author)
            : base(branch * 100_000_000L + year * 10_000L + month * 100L + day, $"{year:D4}-{month:D2}-{day:D2} by {author}")
        {
        }
    }

    /// <summary>
    /// Views and audit columns for migrations.
    /// </summary>
    public static class FluentExtension
    {
        /// <summary>
        /// Creates view <paramref name="name"/> selecting <paramref name="body"/>, the text after SELECT.
        /// </summary>
        public static void AddView(this Migration migration, string name, string body) =>
            migration.Execute.Sql($"CREATE VIEW {name} AS SELECT {body.Trim().TrimEnd(';')}");

        /// <summary>
        /// Drops view <paramref name="name"/> where it exists.
        /// </summary>
        public static void DeleteView(this IExecuteExpressionRoot execute, string name) =>
            execute.Sql($"DROP VIEW IF EXISTS {name}");

        /// <summary>
        /// Adds the CreatedOn, CreatedBy, UpdatedOn and UpdatedBy columns.
        /// </summary>
        public static ICreateTableColumnOptionOrWithColumnSyntax WithCreatedBy(this ICreateTableColumnOptionOrWithColumnSyntax table) =>
            table.WithColumn("CreatedOn").AsDateTime().NotNullable().WithDefault(SystemMethods.CurrentUTCDateTime)
                 .WithColumn("CreatedBy").AsString(200).Nullable()
                 .WithColumn("UpdatedOn").AsDateTime().NotNullable().WithDefault(SystemMethods.CurrentUTCDateTime)
                 .WithColumn("UpdatedBy").AsString(200).Nullable();
    }
}

namespace Gemstone.Security.AccessControl
{
    /// <summary>
    /// Kinds of access to a resource: create, read, update, delete.
    /// </summary>
    public enum ResourceAccessType
    {
        C,
        R,
        U,
        D
    }
}
