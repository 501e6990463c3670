/*
 * Adds a non-nullable Internal flag to the Phasor table, marks every existing Phasor, Device and
 * Measurement row as internal, and rebuilds the DeviceDetail view so it also returns the device's
 * Internal column. A view's column list is fixed when the view is created, so both Up and Down
 * drop DeviceDetail and re-create it from its full SQL text. Down removes only the Phasor column
 * and restores the view without D.Internal. The values Up wrote into Device and Measurement stay
 * as they are.
 */
using Gemstone.Data.SchemaMigration;
using FluentMigrator;

namespace SchemaDefinition.Migrations;

/// <summary>
/// Adds the Internal flag to phasors and exposes it in the DeviceDetail view.
/// </summary>
[SchemaMigration(0, 2025, 09, 09, "Alex Morgan")]
public class InternalFlag : Migration
{
    /// <inheritdoc />
    public override void Down()
    {
        // The view reads only Device and the tables joined to it, never Phasor, so this column can
        // be dropped before the view is.
        Delete.Column("Internal").FromTable("Phasor");

        // Update DeviceDetail view
        Execute.DeleteView("DeviceDetail");

        // Same column list the view had before Up, without D.Internal. The SQL text starts at the
        // select list, so AddView supplies what comes before it. Each LEFT OUTER JOIN keeps
        // devices that have no matching company, historian, vendor device, interconnection or
        // parent. COALESCE turns those missing names into empty strings, so a top-level device
        // gets ParentAcronym ''.
        this.AddView("DeviceDetail", @"
                D.ID,
                D.ParentID,
                D.UniqueID,
                D.Acronym,
                COALESCE(D.Name, '') AS Name,
                D.OriginalSource,
                D.IsConcentrator,
                D.CompanyID,
                D.HistorianID,
                D.AccessID,
                D.VendorDeviceID, 
                D.Longitude,
                D.Latitude,
                D.InterconnectionID,
                COALESCE(D.ConnectionString, '') AS ConnectionString,
                COALESCE(D.Description, '') AS Description,
                COALESCE(D.TimeZone, '') AS TimeZone, 
                D.TimeAdjustmentTicks,
                COALESCE(D.ContactList, '') AS ContactList,
                D.Subscribed,
                D.LoadOrder,
                D.Enabled,
                D.CreatedOn,
                D.UpdatedOn,
                D.CreatedBy,
                D.UpdatedBy,
                COALESCE(C.Name, '') AS CompanyName,
                COALESCE(C.Acronym, '') AS CompanyAcronym,
                COALESCE(C.MapAcronym, '') AS CompanyMapAcronym,
                COALESCE(H.Acronym, '') AS HistorianAcronym,
                COALESCE(VD.VendorAcronym, '') AS VendorAcronym,
                COALESCE(VD.Name, '') AS VendorDeviceName,
                COALESCE(I.Name, '') AS InterconnectionName,
                COALESCE(PD.Acronym, '') AS ParentAcronym
            FROM Device AS D 
                LEFT OUTER JOIN Company AS C
                    ON C.ID = D.CompanyID
                LEFT OUTER JOIN Historian AS H
                    ON H.ID = D.HistorianID
                LEFT OUTER JOIN VendorDeviceDetail AS VD
                    ON VD.ID = D.VendorDeviceID
                LEFT OUTER JOIN Interconnection AS I
                    ON I.ID = D.InterconnectionID
                LEFT OUTER JOIN Device AS PD
                    ON PD.ID = D.ParentID;
        ");
    }

    /// <inheritdoc />
    public override void Up()
    {
        // Update DeviceDetail view
        Execute.DeleteView("DeviceDetail");

        // Add a new column
        Alter.Table("Phasor").AddColumn("Internal").AsBoolean()
            .NotNullable()
            .WithDefaultValue(true);

        // Update the existing rows
        Update.Table("Phasor").Set(new { Internal = true }).AllRows();
        // Sets Internal to true on every Device row, so the D.Internal column that the re-created
        // view exposes reads true for every device that already exists.
        Update.Table("Device").Set(new { Internal = true }).AllRows();
        // Measurement rows are marked the same way; the MeasurementDetail view returns
        // Measurement.Internal.
        Update.Table("Measurement").Set(new { Internal = true }).AllRows();

        // Re-creates DeviceDetail with D.Internal inserted after InterconnectionID. That value
        // comes from the Device table, not from the Phasor column added above.
        this.AddView("DeviceDetail", @"
                D.ID,
                D.ParentID,
                D.UniqueID,
                D.Acronym,
                COALESCE(D.Name, '') AS Name,
                D.OriginalSource,
                D.IsConcentrator,
                D.CompanyID,
                D.HistorianID,
                D.AccessID,
                D.VendorDeviceID, 
                D.Longitude,
                D.Latitude,
                D.InterconnectionID,
                D.Internal,
                COALESCE(D.ConnectionString, '') AS ConnectionString,
                COALESCE(D.Description, '') AS Description,
                COALESCE(D.TimeZone, '') AS TimeZone, 
                D.TimeAdjustmentTicks,
                COALESCE(D.ContactList, '') AS ContactList,
                D.Subscribed,
                D.LoadOrder,
                D.Enabled,
                D.CreatedOn,
                D.UpdatedOn,
                D.CreatedBy,
                D.UpdatedBy,
                COALESCE(C.Name, '') AS CompanyName,
                COALESCE(C.Acronym, '') AS CompanyAcronym,
                COALESCE(C.MapAcronym, '') AS CompanyMapAcronym,
                COALESCE(H.Acronym, '') AS HistorianAcronym,
                COALESCE(VD.VendorAcronym, '') AS VendorAcronym,
                COALESCE(VD.Name, '') AS VendorDeviceName,
                COALESCE(I.Name, '') AS InterconnectionName,
                COALESCE(PD.Acronym, '') AS ParentAcronym
            FROM Device AS D 
                LEFT OUTER JOIN Company AS C
                    ON C.ID = D.CompanyID
                LEFT OUTER JOIN Historian AS H
                    ON H.ID = D.HistorianID
                LEFT OUTER JOIN VendorDeviceDetail AS VD
                    ON VD.ID = D.VendorDeviceID
                LEFT OUTER JOIN Interconnection AS I
                    ON I.ID = D.InterconnectionID
                LEFT OUTER JOIN Device AS PD
                    ON PD.ID = D.ParentID;
        ");
    }
}
