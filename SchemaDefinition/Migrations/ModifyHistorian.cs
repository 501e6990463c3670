/*
 * Adds IsPrimary and IsStatistic flags to Historian, both false by default, then sets each flag on
 * the historian whose acronym matches.
 */
using Gemstone.Data.SchemaMigration;
using FluentMigrator;

namespace SchemaDefinition.Migrations;

/// <summary>
/// Adds the IsPrimary and IsStatistic flags to historians.
/// </summary>
[SchemaMigration(0, 2025, 09, 04, "Alex Morgan")]
public class ModifyHistorian : Migration
{
    /// <inheritdoc />
    public override void Up()
    {
        Alter.Table("Historian").AddColumn("IsPrimary").AsBoolean().NotNullable().WithDefaultValue(false)
                                .AddColumn("IsStatistic").AsBoolean().NotNullable().WithDefaultValue(false);

        // Only rows whose Acronym equals "PPA" exactly are flagged; if no such row exists, nothing
        // changes.
        Update.Table("Historian").Set(new { IsPrimary = true }).Where(new { Acronym = "PPA" });

        // Same for "STAT" and IsStatistic; a historian with neither acronym keeps both flags
        // false.
        Update.Table("Historian").Set(new { IsStatistic = true }).Where(new { Acronym = "STAT" });
    }

    /// <inheritdoc />
    public override void Down()
    {
        Delete.Column("IsPrimary").FromTable("Historian");
        Delete.Column("IsStatistic").FromTable("Historian");
    }
}
