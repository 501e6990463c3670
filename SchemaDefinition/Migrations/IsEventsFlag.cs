/*
 * Adds a non-nullable IsEvents flag to the Historian table, and Down drops it again.
 */
using Gemstone.Data.SchemaMigration;
using FluentMigrator;

namespace SchemaDefinition.Migrations;

/// <summary>
/// Adds the IsEvents flag to historians.
/// </summary>
[SchemaMigration(0, 2025, 09, 22, "Alex Morgan")]
public class IsEventsFlag : Migration
{
    /// <inheritdoc />
    public override void Up()
    {
        // The false default fills every existing historian row, so the NOT NULL constraint holds
        // without a separate update.
        Alter.Table("Historian").AddColumn("IsEvents").AsBoolean().NotNullable().WithDefaultValue(false);
    }

    /// <inheritdoc />
    public override void Down()
    {
        Delete.Column("IsEvents").FromTable("Historian");
    }
}
