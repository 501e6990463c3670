using FluentMigrator;
using Gemstone.Data.SchemaMigration;

namespace SchemaDefinition.Migrations;

/// <summary>
/// Adds the ProxyMeasurement table, which holds proxy tags for one measurement, each with a start
/// and end time.
/// </summary>
[SchemaMigration(2026, 08, 12, "Alex Morgan")]
public class ProxyMeasurement : Migration
{
    /// <summary>
    /// Dropping the table also drops its foreign key to Measurement, and all proxy rows are lost.
    /// </summary>
    public override void Down()
    {
        // Drop the ProxyMeasurement table
        Delete.Table("ProxyMeasurement");
    }

    /// <summary>
    /// MeasurementID references Measurement.PointID with cascade on delete and update, so deleting
    /// or renumbering a measurement removes or follows its proxy rows. StartOn and EndOn are both
    /// required, but the schema puts no check on their order. ReplaceSource is false unless a value
    /// is given.
    /// </summary>
    public override void Up()
    {
        // ProxyMeasurement for ProxyProtocol
        Create.Table("ProxyMeasurement")
        .WithColumn("ID").AsInt32().PrimaryKey().Identity() // Creates the ProxyMeasurement table
        .WithColumn("MeasurementID").AsInt32().NotNullable() // Associates the Measurement table with the Proxymeasurement
            .ForeignKey("Measurement", "PointID")  // Associates the PointID column with the Measurement table
            .OnDelete(System.Data.Rule.Cascade) // On delete cascade so an tags are not dangling
            .OnUpdate(System.Data.Rule.Cascade)
        .WithColumn("ProxyMeasurements").AsString(int.MaxValue).NotNullable() // Creates a column allowing the user to input unlimited number of characters
        .WithColumn("ReplaceSource").AsBoolean().NotNullable().WithDefaultValue(false)
        .WithColumn("StartOn").AsDateTime().NotNullable() // Associates a start date for the proxy tag
        .WithColumn("EndOn").AsDateTime().NotNullable(); // Associates an end date for the proxy tag
    }
}
