/*
 * Seeds the authentication data in one forward-only migration. It inserts a Windows provider, a
 * matching rule keyed on the built-in Users group SID, a set of assigned claims, three claim
 * groups, the links between groups and claims, and one link from the matching rule to the
 * Administrators group. Rows that point at other rows never carry numeric IDs. Each foreign key is
 * a raw SQL scalar subquery, built by the private helpers, that finds its target by natural key
 * when the insert executes. So the Insert blocks in Up must keep their order, because each lookup
 * needs its target row to be inserted first.
 */
using FluentMigrator;
using Gemstone.Data.SchemaMigration;
using Gemstone.Security.AccessControl;
using System.Security.Principal;

namespace SchemaDefinition.Migrations;

/// <summary>
/// Adds initial dataset for authentication.
/// </summary>
[SchemaMigration(0, 2025, 08, 13, "Jordan Example")]
[Tags(TagBehavior.RequireAny, "Dataset")]
// ReSharper disable once InconsistentNaming
public class InitialDatasetAuthentication : Migration
{
    /// <summary>
    /// Down is empty, so rolling this migration back deletes none of the rows that Up inserts.
    /// </summary>
    public override void Down()
    {
    }

    /// <summary>
    /// FluentMigrator runs these Insert expressions in the order they are declared. That order is
    /// what lets the subquery lookups in later blocks find rows inserted by earlier ones:
    /// providers, then matching claims, assigned claims, groups, group-claim links and finally
    /// provider-claim links.
    /// </summary>
    public override void Up()
    {
        // The ProviderIdentity value "windows" is the key that GetAuthenticationProvider and
        // GetMatchingClaim search for. Changing it here means changing every call that passes that
        // string, or those subqueries will find no row.
        Insert.IntoTable("AuthenticationProvider")
            .Row(new
            {
                ProviderIdentity = "windows",
                Name = "Windows Integrated Authentication (AD)",
                Enabled = 1
            });


        // AuthenticationProviderID is a subquery that resolves to the provider row inserted just
        // above. The Type string and BuiltinUsersSID value are repeated in the ProviderClaims
        // lookup at the end of Up. All three identifying values there must match these exactly, or
        // that lookup returns no row.
        Insert.IntoTable("MatchingClaim")
            .Row(new
            {
                AuthenticationProviderID = GetAuthenticationProvider("windows"),
                Type = "http://schemas.microsoft.com/ws/2008/06/identity/claims/groupsid",
                Value = BuiltinUsersSID,
                SourceType = "GroupSid",
                DisplayText = "BUILTIN\\Users"
            });

        // Interpolating an enum member yields its name, so $"{ResourceAccessType.C}" stores "C".
        // Deny values follow the pattern "Controller <name> <access>", for example "Controller
        // MatchingClaim R", which is the exact text GetDenyAccessClaim rebuilds. Each Type and
        // Value pair should stay unique within this table. The helper lookups are scalar
        // subqueries, and standard SQL raises an error when one of them returns more than one row.
        Insert.IntoTable("AssignedClaim")
            .Row(new
            {
                Type = "Gemstone.ResourceAccess.Default",
                Value = $"{ResourceAccessType.C}",
                Description = "Access to create new resources"
            })
            .Row(new
            {
                Type = "Gemstone.ResourceAccess.Default",
                Value = $"{ResourceAccessType.R}",
                Description = "Access to read data from all resources"
            })
            .Row(new
            {
                Type = "Gemstone.ResourceAccess.Default",
                Value = $"{ResourceAccessType.U}",
                Description = "Access to update data on all resources"
            })
            .Row(new
            {
                Type = "Gemstone.ResourceAccess.Default",
                Value = $"{ResourceAccessType.D}",
                Description = "Access to delete existing resources"
            })
            .Row(new
            {
                Type = "Gemstone.ResourceAccess.Deny",
                Value = $"Controller AuthenticationProvider {ResourceAccessType.C}",
                Description = "Deny access to create authentication providers"
            })
            .Row(new
            {
                Type = "Gemstone.ResourceAccess.Deny",
                Value = $"Controller AuthenticationProvider {ResourceAccessType.R}",
                Description = "Deny access to view authentication providers"
            })
            .Row(new
            {
                Type = "Gemstone.ResourceAccess.Deny",
                Value = $"Controller AuthenticationProvider {ResourceAccessType.U}",
                Description = "Deny access to update authentication providers"
            })
            .Row(new
            {
                Type = "Gemstone.ResourceAccess.Deny",
                Value = $"Controller AuthenticationProvider {ResourceAccessType.D}",
                Description = "Deny access to delete authentication providers"
            })
            .Row(new
            {
                Type = "Gemstone.ResourceAccess.Deny",
                Value = $"Controller MatchingClaim {ResourceAccessType.C}",
                Description = "Deny access to create authentication provider claims"
            })
            .Row(new
            {
                Type = "Gemstone.ResourceAccess.Deny",
                Value = $"Controller MatchingClaim {ResourceAccessType.R}",
                Description = "Deny access to view authentication provider claims"
            })
            .Row(new
            {
                Type = "Gemstone.ResourceAccess.Deny",
                Value = $"Controller MatchingClaim {ResourceAccessType.U}",
                Description = "Deny access to update authentication provider claims"
            })
            .Row(new
            {
                Type = "Gemstone.ResourceAccess.Deny",
                Value = $"Controller MatchingClaim {ResourceAccessType.D}",
                Description = "Deny access to delete authentication provider claims"
            })
            .Row(new
            {
                Type = "Gemstone.ResourceAccess.Deny",
                Value = $"Controller AssignedClaim {ResourceAccessType.C}",
                Description = "Deny access to create user-assigned claims"
            })
            .Row(new
            {
                Type = "Gemstone.ResourceAccess.Deny",
                Value = $"Controller AssignedClaim {ResourceAccessType.R}",
                Description = "Deny access to view user-assigned claims"
            })
            .Row(new
            {
                Type = "Gemstone.ResourceAccess.Deny",
                Value = $"Controller AssignedClaim {ResourceAccessType.U}",
                Description = "Deny access to update user-assigned claims"
            })
            .Row(new
            {
                Type = "Gemstone.ResourceAccess.Deny",
                Value = $"Controller AssignedClaim {ResourceAccessType.D}",
                Description = "Deny access to delete user-assigned claims"
            })
            .Row(new
            {
                Type = "Gemstone.ResourceAccess.Deny",
                Value = $"Controller ClaimGroup {ResourceAccessType.C}",
                Description = "Deny access to create claim groups"
            })
            .Row(new
            {
                Type = "Gemstone.ResourceAccess.Deny",
                Value = $"Controller ClaimGroup {ResourceAccessType.R}",
                Description = "Deny access to view claim groups"
            })
            .Row(new
            {
                Type = "Gemstone.ResourceAccess.Deny",
                Value = $"Controller ClaimGroup {ResourceAccessType.U}",
                Description = "Deny access to update claim groups"
            })
            .Row(new
            {
                Type = "Gemstone.ResourceAccess.Deny",
                Value = $"Controller ClaimGroup {ResourceAccessType.D}",
                Description = "Deny access to delete claim groups"
            })
            .Row(new
            {
                Type = "Gemstone.ResourceAccess.Deny",
                Value = $"Controller ClaimGroupClaim {ResourceAccessType.C}",
                Description = "Deny access to create claim groups"
            })
            .Row(new
            {
                Type = "Gemstone.ResourceAccess.Deny",
                Value = $"Controller ClaimGroupClaim {ResourceAccessType.R}",
                Description = "Deny access to view claim groups"
            })
            .Row(new
            {
                Type = "Gemstone.ResourceAccess.Deny",
                Value = $"Controller ClaimGroupClaim {ResourceAccessType.U}",
                Description = "Deny access to update claim groups"
            })
            .Row(new
            {
                Type = "Gemstone.ResourceAccess.Deny",
                Value = $"Controller ClaimGroupClaim {ResourceAccessType.D}",
                Description = "Deny access to delete claim groups"
            })
            .Row(new
            {
                Type = "Grafana.Role",
                Value = "Admin",
                Description = "Administrative access to Grafana"
            })
            .Row(new
            {
                Type = "Grafana.Role",
                Value = "Editor",
                Description = "Access to edit dashboards in Grafana"
            })
            .Row(new
            {
                Type = "Grafana.Role",
                Value = "Viewer",
                Description = "Access to view dashboards in Grafana"
            });

        // These three names are the keys that GetClaimGroup matches on. They must stay in step
        // with the string literals passed to it in the two blocks below.
        Insert.IntoTable("ClaimGroup")
            .Row(new
            {
                Name = "Administrators"
            })
            .Row(new
            {
                Name = "Editors"
            })
            .Row(new
            {
                Name = "Viewers"
            });

        // Administrators get the four Default claims plus the Grafana Admin role and no Deny
        // claims. Editors get the same four Default claims, all twenty Deny claims (five
        // controllers times C, R, U and D) and the Grafana Editor role. Viewers get only Default R
        // and the Grafana Viewer role. Both columns of every row are subqueries, so the row count
        // here does not depend on the generated IDs.
        Insert.IntoTable("ClaimGroupClaim")
            .Row(new
            {
                ClaimGroupID = GetClaimGroup("Administrators"),
                AssignedClaimID = GetDefaultAccessClaim(ResourceAccessType.C)
            })
            .Row(new
            {
                ClaimGroupID = GetClaimGroup("Administrators"),
                AssignedClaimID = GetDefaultAccessClaim(ResourceAccessType.R)
            })
            .Row(new
            {
                ClaimGroupID = GetClaimGroup("Administrators"),
                AssignedClaimID = GetDefaultAccessClaim(ResourceAccessType.U)
            })
            .Row(new
            {
                ClaimGroupID = GetClaimGroup("Administrators"),
                AssignedClaimID = GetDefaultAccessClaim(ResourceAccessType.D)
            })
            .Row(new
            {
                ClaimGroupID = GetClaimGroup("Administrators"),
                AssignedClaimID = GetGrafanaRoleClaim("Admin")
            })
            .Row(new
            {
                ClaimGroupID = GetClaimGroup("Editors"),
                AssignedClaimID = GetDefaultAccessClaim(ResourceAccessType.C)
            })
            .Row(new
            {
                ClaimGroupID = GetClaimGroup("Editors"),
                AssignedClaimID = GetDefaultAccessClaim(ResourceAccessType.R)
            })
            .Row(new
            {
                ClaimGroupID = GetClaimGroup("Editors"),
                AssignedClaimID = GetDefaultAccessClaim(ResourceAccessType.U)
            })
            .Row(new
            {
                ClaimGroupID = GetClaimGroup("Editors"),
                AssignedClaimID = GetDefaultAccessClaim(ResourceAccessType.D)
            })
            .Row(new
            {
                ClaimGroupID = GetClaimGroup("Editors"),
                AssignedClaimID = GetDenyAccessClaim("AuthenticationProvider", ResourceAccessType.C)
            })
            .Row(new
            {
                ClaimGroupID = GetClaimGroup("Editors"),
                AssignedClaimID = GetDenyAccessClaim("AuthenticationProvider", ResourceAccessType.R)
            })
            .Row(new
            {
                ClaimGroupID = GetClaimGroup("Editors"),
                AssignedClaimID = GetDenyAccessClaim("AuthenticationProvider", ResourceAccessType.U)
            })
            .Row(new
            {
                ClaimGroupID = GetClaimGroup("Editors"),
                AssignedClaimID = GetDenyAccessClaim("AuthenticationProvider", ResourceAccessType.D)
            })
            .Row(new
            {
                ClaimGroupID = GetClaimGroup("Editors"),
                AssignedClaimID = GetDenyAccessClaim("MatchingClaim", ResourceAccessType.C)
            })
            .Row(new
            {
                ClaimGroupID = GetClaimGroup("Editors"),
                AssignedClaimID = GetDenyAccessClaim("MatchingClaim", ResourceAccessType.R)
            })
            .Row(new
            {
                ClaimGroupID = GetClaimGroup("Editors"),
                AssignedClaimID = GetDenyAccessClaim("MatchingClaim", ResourceAccessType.U)
            })
            .Row(new
            {
                ClaimGroupID = GetClaimGroup("Editors"),
                AssignedClaimID = GetDenyAccessClaim("MatchingClaim", ResourceAccessType.D)
            })
            .Row(new
            {
                ClaimGroupID = GetClaimGroup("Editors"),
                AssignedClaimID = GetDenyAccessClaim("AssignedClaim", ResourceAccessType.C)
            })
            .Row(new
            {
                ClaimGroupID = GetClaimGroup("Editors"),
                AssignedClaimID = GetDenyAccessClaim("AssignedClaim", ResourceAccessType.R)
            })
            .Row(new
            {
                ClaimGroupID = GetClaimGroup("Editors"),
                AssignedClaimID = GetDenyAccessClaim("AssignedClaim", ResourceAccessType.U)
            })
            .Row(new
            {
                ClaimGroupID = GetClaimGroup("Editors"),
                AssignedClaimID = GetDenyAccessClaim("AssignedClaim", ResourceAccessType.D)
            })
            .Row(new
            {
                ClaimGroupID = GetClaimGroup("Editors"),
                AssignedClaimID = GetDenyAccessClaim("ClaimGroup", ResourceAccessType.C)
            })
            .Row(new
            {
                ClaimGroupID = GetClaimGroup("Editors"),
                AssignedClaimID = GetDenyAccessClaim("ClaimGroup", ResourceAccessType.R)
            })
            .Row(new
            {
                ClaimGroupID = GetClaimGroup("Editors"),
                AssignedClaimID = GetDenyAccessClaim("ClaimGroup", ResourceAccessType.U)
            })
            .Row(new
            {
                ClaimGroupID = GetClaimGroup("Editors"),
                AssignedClaimID = GetDenyAccessClaim("ClaimGroup", ResourceAccessType.D)
            })
            .Row(new
            {
                ClaimGroupID = GetClaimGroup("Editors"),
                AssignedClaimID = GetDenyAccessClaim("ClaimGroupClaim", ResourceAccessType.C)
            })
            .Row(new
            {
                ClaimGroupID = GetClaimGroup("Editors"),
                AssignedClaimID = GetDenyAccessClaim("ClaimGroupClaim", ResourceAccessType.R)
            })
            .Row(new
            {
                ClaimGroupID = GetClaimGroup("Editors"),
                AssignedClaimID = GetDenyAccessClaim("ClaimGroupClaim", ResourceAccessType.U)
            })
            .Row(new
            {
                ClaimGroupID = GetClaimGroup("Editors"),
                AssignedClaimID = GetDenyAccessClaim("ClaimGroupClaim", ResourceAccessType.D)
            })
            .Row(new
            {
                ClaimGroupID = GetClaimGroup("Editors"),
                AssignedClaimID = GetGrafanaRoleClaim("Editor")
            })
            .Row(new
            {
                ClaimGroupID = GetClaimGroup("Viewers"),
                AssignedClaimID = GetDefaultAccessClaim(ResourceAccessType.R)
            })
            .Row(new
            {
                ClaimGroupID = GetClaimGroup("Viewers"),
                AssignedClaimID = GetGrafanaRoleClaim("Viewer")
            });

        // This is the only ProviderClaims row. It joins the Windows group-SID matching claim to
        // the Administrators group, and the matching claim is found again by provider identity,
        // claim type and BuiltinUsersSID rather than by ID.
        Insert.IntoTable("ProviderClaims")
            .Row(new
            {
                MatchingClaimID = GetMatchingClaim("windows", "http://schemas.microsoft.com/ws/2008/06/identity/claims/groupsid", BuiltinUsersSID),
                ClaimGroupID = GetClaimGroup("Administrators")
            });
    }

    /// <summary>
    /// Each helper wraps its SELECT in parentheses and passes it to RawSql.Insert. That makes
    /// FluentMigrator emit the text verbatim as the column value instead of quoting it as a string
    /// literal. If no provider has this identity, the scalar subquery yields NULL under standard
    /// SQL.
    /// </summary>
    private static RawSql GetAuthenticationProvider(string identity) =>
        RawSql.Insert($"(SELECT ID FROM AuthenticationProvider WHERE ProviderIdentity = '{Escape(identity)}')");

    /// <summary>
    /// Joining to AuthenticationProvider lets a matching claim be found from literal values alone:
    /// provider identity, claim type and claim value. The provider's numeric ID is never needed in
    /// C#. All three strings pass through Escape because the claim type and SID values are embedded
    /// inside quoted SQL literals.
    /// </summary>
    private static RawSql GetMatchingClaim(string providerIdentity, string type, string value) =>
        RawSql.Insert(
            $"""
             (SELECT MatchingClaim.ID
             FROM
                 MatchingClaim JOIN
                 AuthenticationProvider ON MatchingClaim.AuthenticationProviderID = AuthenticationProvider.ID
             WHERE
                 AuthenticationProvider.ProviderIdentity = '{Escape(providerIdentity)}' AND
                 MatchingClaim.Type = '{Escape(type)}' AND
                 MatchingClaim.Value = '{Escape(value)}')
             """
        );

    /// <summary>
    /// The enum is interpolated as its member name, so ResourceAccessType.R produces Value = 'R',
    /// which equals the Value stored for the Default rows. It is not passed through Escape because
    /// the text comes from an enum member name rather than from caller-supplied text.
    /// </summary>
    private static RawSql GetDefaultAccessClaim(ResourceAccessType accessType) =>
        RawSql.Insert($"(SELECT ID FROM AssignedClaim WHERE Type = 'Gemstone.ResourceAccess.Default' AND Value = '{accessType}')");

    /// <summary>
    /// Rebuilds the Deny value format used in the AssignedClaim insert. For example, ("ClaimGroup",
    /// ResourceAccessType.D) produces Value = 'Controller ClaimGroup D', with single spaces
    /// matching the stored rows exactly.
    /// </summary>
    private static RawSql GetDenyAccessClaim(string controller, ResourceAccessType accessType) =>
        RawSql.Insert($"(SELECT ID FROM AssignedClaim WHERE Type = 'Gemstone.ResourceAccess.Deny' AND Value = 'Controller {Escape(controller)} {accessType}')");

    /// <summary>
    /// The role is compared against the Grafana.Role rows, so only "Admin", "Editor" and "Viewer"
    /// resolve. Any other string gives a subquery with no row.
    /// </summary>
    private static RawSql GetGrafanaRoleClaim(string role) =>
        RawSql.Insert($"(SELECT ID FROM AssignedClaim WHERE Type = 'Grafana.Role' AND Value = '{Escape(role)}')");

    /// <summary>
    /// The name is escaped and compared to ClaimGroup.Name, so the lookup depends on the three
    /// names inserted above staying unique.
    /// </summary>
    private static RawSql GetClaimGroup(string name) =>
        RawSql.Insert($"(SELECT ID FROM ClaimGroup WHERE Name = '{Escape(name)}')");

    /// <summary>
    /// Doubles each apostrophe so the value can sit inside a single-quoted SQL literal; for example
    /// O'Neil becomes O''Neil. A null argument returns null through the ?. operator, and C#
    /// interpolation turns null into an empty string, so the subquery then compares against ''.
    /// </summary>
    private static string Escape(string value) =>
        value?.Replace("'", "''");

    /// <summary>
    /// As an expression-bodied property, this is evaluated again on each read: once for the
    /// MatchingClaim insert and once for the ProviderClaims lookup. Both reads must produce the
    /// same text. The OperatingSystem.IsWindows check keeps the Windows-only SecurityIdentifier API
    /// from being called on other platforms, where the fixed string literal is returned instead.
    /// </summary>
    private static string BuiltinUsersSID =>
        OperatingSystem.IsWindows() ?
            new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null).ToString() :
            "S-1-5-32-545";
}
