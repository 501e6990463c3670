/*
 * Database migration that upper-cases the point tag and signal reference of device-less STAT
 * measurements whose signal reference contains "!SYSTEM-ST" in any letter case.
 */
using FluentMigrator;
using Gemstone.Data.SchemaMigration;

namespace SchemaDefinition.Migrations;

[SchemaMigration(0, 2026, 9, 22, "Alex Sample")]
public class UpperCaseSystemStatistics : Migration
{
    public override void Up()
    {
        Execute.Sql("""
            UPDATE Measurement
            SET PointTag = UPPER(PointTag), SignalReference = UPPER(SignalReference)
            WHERE SignalTypeID = (SELECT ID FROM SignalType WHERE Acronym = 'STAT')
                AND DeviceID IS NULL
                AND UPPER(SignalReference) LIKE '%!SYSTEM-ST%'
            """);
    }

    /// <summary>
    /// Rolling back changes nothing, so the upper-cased values stay in place.
    /// </summary>
    public override void Down()
    {

    }
}
