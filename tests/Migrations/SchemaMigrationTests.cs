/*
 * Checks the schema migrations on a throwaway SQLite file. The first test stops at version
 * 20250801 and seeds rows in that version's table layout. It then runs the remaining migrations
 * and checks how the seeded rows were carried into views and reshaped columns. Last, it migrates
 * down to version 0 and expects no table or view to remain besides the version and sequence
 * tables. The second test runs SchemaMigrations.MigrateUp twice and checks the claim rows after
 * each run.
 */
using FluentMigrator.Runner;
using Host;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;

namespace Tests.Migrations;

public class SchemaMigrationTests : IDisposable
{
    /// <summary>
    /// A fresh GUID in the name gives every test instance its own database file in the temp folder.
    /// </summary>
    private readonly string m_file = Path.Combine(Path.GetTempPath(), $"config-{Guid.NewGuid():N}.db");

    /// <summary>
    /// With pooling off, disposing a connection releases the file, so File.Delete in Dispose can
    /// remove it.
    /// </summary>
    private string ConnectionString => $"Data Source={m_file};Pooling=False";

    public void Dispose() => File.Delete(m_file);

    private void Execute(string sql)
    {
        using SqliteConnection connection = new(ConnectionString);
        connection.Open();
        using SqliteCommand command = new(sql, connection);
        command.ExecuteNonQuery();
    }

    private object? Scalar(string sql)
    {
        using SqliteConnection connection = new(ConnectionString);
        connection.Open();
        using SqliteCommand command = new(sql, connection);
        return command.ExecuteScalar();
    }

    [Fact]
    public void MigratesSeededDatabaseUpAndBackDown()
    {
        // Stopping at 20250801 lets the INSERTs below use that version's columns before later
        // migrations reshape them.
        using (ServiceProvider services = SchemaMigrations.CreateRunner(ConnectionString))
            services.GetRequiredService<IMigrationRunner>().MigrateUp(20250801);

        Execute("""
            INSERT INTO Historian(Acronym, Name, Enabled) VALUES ('PPA', 'Primary', 1), ('STAT', 'Statistics', 1);
            INSERT INTO Company(Acronym, MapAcronym, Name) VALUES ('tva', 'tv', 'Valley');
            INSERT INTO Interconnection(Acronym, Name) VALUES ('east', 'Eastern');
            INSERT INTO Device(Acronym, Name, CompanyID, Enabled) VALUES ('PMU1', 'Station One', 1, 1);
            INSERT INTO Phasor(DeviceID, Label, Type, SourceIndex) VALUES (1, 'Bus V', 'V', 1);
            INSERT INTO Measurement(SignalID, HistorianID, DeviceID, PointTag, SignalTypeID, PhasorSourceIndex, SignalReference, Enabled) VALUES
                ('0b1f3e3c-0000-0000-0000-000000000001', 1, 1, 'PMU1:VM', (SELECT ID FROM SignalType WHERE Acronym = 'VPHM'), 1, 'PMU1-PM1', 1),
                ('0b1f3e3c-0000-0000-0000-000000000002', 1, 1, 'PMU1:VA', (SELECT ID FROM SignalType WHERE Acronym = 'VPHA'), 1, 'PMU1-PA1', 1);
            INSERT INTO OutputStream(Acronym, Name, Type, ConnectionString, IDCode, DataFormat, Enabled) VALUES ('OUT', 'Stream', 1, 'port=4712', 235, 'FixedInteger', 1);
            INSERT INTO OutputStreamDevice(AdapterID, Acronym, Name, PhasorDataFormat, CoordinateFormat, Enabled) VALUES (1, 'PMU1', 'Station One', 'FloatingPoint', 'Rectangular', 1);
            INSERT INTO OutputStreamDevicePhasor(OutputStreamDeviceID, Label) VALUES (1, 'Bus V');
            """);

        using ServiceProvider runner = SchemaMigrations.CreateRunner(ConnectionString);
        // With no target version, every remaining migration runs over the seeded rows.
        runner.GetRequiredService<IMigrationRunner>().MigrateUp();

        // The expected ID joins the historian acronym PPA with the point number 1; SignalType and
        // Device come from the joined acronyms.
        Assert.Equal("PPA:1|VPHM|PMU1", Scalar("SELECT ID || '|' || SignalType || '|' || Device FROM ActiveMeasurement WHERE PointTag = 'PMU1:VM'"));
        // Three flags per historian in row order: PPA is primary only, STAT is statistic only.
        Assert.Equal("1|0|0|0|1|0", Scalar("SELECT group_concat(IsPrimary || '|' || IsStatistic || '|' || IsEvents, '|') FROM Historian"));
        string connectionString = (string)Scalar("SELECT ConnectionString FROM OutputStream")!;
        // The original 'port=4712' setting stays first, followed by the protocol and the old
        // IDCode column value 235.
        Assert.StartsWith("port=4712;PhasorProtocol=BPAPDCstream;IDCode=235;", connectionString);
        // The text format 'FixedInteger' is expected to reach the connection string as the number
        // 0.
        Assert.Contains(";DataFormat=0;CoordinateFormat=1;", connectionString);
        // The text 'FloatingPoint' is expected to become the number 1.
        Assert.Equal(1L, Scalar("SELECT PhasorDataFormat FROM OutputStreamDevice"));
        // Company and interconnection acronyms are expected in upper case after migrating.
        Assert.Equal("TVA|TV|EAST", Scalar("SELECT c.Acronym || '|' || c.MapAcronym || '|' || i.Acronym FROM Company c, Interconnection i"));
        // The tag is built from device acronym PMU1, the phasor's source index (P1) and its type
        // V.
        Assert.Equal("PMU1-P1:V", Scalar("SELECT PointTag FROM PhasorValues"));

        // Version 0 runs every Down step.
        runner.GetRequiredService<IMigrationRunner>().MigrateDown(0);
        // The version table and SQLite's own sequence table are excluded, since neither is dropped
        // by the Down steps.
        Assert.Equal(0L, Scalar("SELECT COUNT(*) FROM sqlite_master WHERE type IN ('table', 'view') AND name NOT IN ('VersionInfo', 'sqlite_sequence')"));
    }

    [Fact]
    public void DatasetTagAddsTheInitialClaims()
    {
        SchemaMigrations.MigrateUp(ConnectionString);

        // A fresh database is expected to hold 27 assigned claims and one provider row.
        Assert.Equal(27L, Scalar("SELECT COUNT(*) FROM AssignedClaim"));
        Assert.Equal(1L, Scalar("SELECT COUNT(*) FROM ProviderClaims"));

        SchemaMigrations.MigrateUp(ConnectionString);
        // After a second run, no assigned claim is left with an empty Value.
        Assert.Equal(0L, Scalar("SELECT COUNT(*) FROM AssignedClaim WHERE Value = ''"));
    }
}
