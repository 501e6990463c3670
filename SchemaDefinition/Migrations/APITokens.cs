/*
 * Creates the schema that lets API keys carry claims: an APIToken table of named, expiring keys,
 * an APITokenClaim table linking each token to rows of the AssignedClaim table, and a view joining
 * all three. Down removes these objects in reverse dependency order.
 */
using FluentMigrator;
using Gemstone.Data.SchemaMigration;
using System.Data;

namespace SchemaDefinition.Migrations;

[SchemaMigration(0, 2026, 08, 03, "Alex Morgan")]
public class APITokens : Migration
{
    public override void Up()
    {
        // APIKey is unique, so each key string maps to at most one token, and Expiration is
        // required, so every token has an end time.
        Create
            .Table("APIToken")
            .WithColumn("ID")
                .AsInt32()
                .NotNullable()
                .PrimaryKey()
                .Identity()
            .WithColumn("Name")
                .AsString(200)
                .NotNullable()
            .WithColumn("Description")
                .AsString(200)
                .Nullable()
            .WithColumn("APIKey")
                .AsString(64)
                .NotNullable()
                .Unique("IX_APIToken_APIKey")
            .WithColumn("Expiration")
                .AsDateTime()
                .NotNullable()
                .WithCreatedBy();

        // Deleting a token cascades to its claim links, but AssignedClaimID sets only an update
        // cascade, so deleting an AssignedClaim does not cascade to these rows.
        Create
            .Table("APITokenClaim")
            .WithColumn("ID")
                .AsInt32()
                .NotNullable()
                .PrimaryKey()
                .Identity()
            .WithColumn("APITokenID")
                .AsInt32()
                .NotNullable()
                .ForeignKey("APIToken", "ID")
                .OnDelete(Rule.Cascade)
                .OnUpdate(Rule.Cascade)
                .Indexed("IX_APITokenClaim_APITokenID")
            .WithColumn("AssignedClaimID")
                .AsInt32()
                .NotNullable()
                .ForeignKey("AssignedClaim", "ID")
                .OnUpdate(Rule.Cascade)
                .Indexed("IX_APITokenClaim_AssignedClaimID")
                .WithCreatedBy();

        // This stops the same claim from being linked to one token twice.
        Create
            .UniqueConstraint("IX_APITokenClaim_APITokenID_AssignedClaimID")
            .OnTable("APITokenClaim")
            .Columns("APITokenID", "AssignedClaimID");

        // The inner joins mean the view shows only links whose token and claim rows both exist.
        this.AddView("APITokenClaimDetail",
            """
                APITokenClaim.ID,
                APITokenClaim.APITokenID,
                APIToken.Name AS APITokenName,
                APIToken.Description AS APITokenDescription,
                APITokenClaim.AssignedClaimID,
                AssignedClaim.Type AS AssignedClaimType,
                AssignedClaim.Value AS AssignedClaimValue,
                AssignedClaim.Description AS AssignedClaimDescription
            FROM
                APITokenClaim
                JOIN APIToken ON APITokenClaim.APITokenID = APIToken.ID
                JOIN AssignedClaim ON APITokenClaim.AssignedClaimID = AssignedClaim.ID
            """
        );
    }

    public override void Down()
    {
        // The view reads both tables, so it is dropped first, and APITokenClaim goes before
        // APIToken because its foreign key references it.
        Execute.DeleteView("APITokenClaimDetail");
        Delete.Table("APITokenClaim");
        Delete.Table("APIToken");
    }
}
