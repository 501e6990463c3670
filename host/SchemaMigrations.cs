using FluentMigrator.Runner;
using FluentMigrator.Runner.Initialization;
using Microsoft.Extensions.DependencyInjection;
using SchemaDefinition.Migrations;

namespace Host;

/// <summary>
/// Runs the configuration database's schema migrations (part 005) on SQLite.
/// </summary>
public static class SchemaMigrations
{
    /// <summary>
    /// Creates a migration runner for the SQLite database of <paramref name="connectionString"/>,
    /// taking the migrations tagged "Dataset" (the initial dataset) besides the untagged ones.
    /// </summary>
    public static ServiceProvider CreateRunner(string connectionString) =>
        new ServiceCollection()
            .AddFluentMigratorCore()
            .ConfigureRunner(runner => runner
                .AddSQLite()
                .WithGlobalConnectionString(connectionString)
                .ScanIn(typeof(InitialSchema).Assembly).For.Migrations())
            .Configure<RunnerOptions>(options => options.Tags = ["Dataset"])
            .BuildServiceProvider(false);

    /// <summary>
    /// Migrates the database of <paramref name="connectionString"/> up to the latest version.
    /// </summary>
    public static void MigrateUp(string connectionString)
    {
        using ServiceProvider services = CreateRunner(connectionString);
        services.GetRequiredService<IMigrationRunner>().MigrateUp();
    }
}
