/*
 * Converts every Interconnection Acronym and every Company Acronym and MapAcronym to upper case;
 * Down is empty, so the original casing is not restored.
 */
using FluentMigrator;
using Gemstone.Data.SchemaMigration;

namespace SchemaDefinition.Migrations;


[SchemaMigration(2026, 02, 02, "Alex Morgan")]

public class UpperCaseInitialAcronyms : Migration
{
    public override void Down()
    {

    }

    public override void Up()
    {

        Execute.Sql($"Update Interconnection SET Acronym = Upper(Acronym)");
        Execute.Sql($"Update Company SET Acronym = Upper(Acronym), MapAcronym = Upper(MapAcronym)");

    }
}
