/*
 * Widens the ConnectionString columns of Historian, Device and OutputStream to the maximum string
 * length in Up, and narrows them back to the default string length in Down. Each column is swapped
 * in four steps: add a nullable temporary column, copy the old values into it, drop the old
 * column, then rename the temporary one. The eight views that select these columns, directly or
 * through one another, are dropped before the swaps. They are re-created afterwards from the same
 * SQL in both directions, so the view definitions are identical after Up and after Down.
 */
using Gemstone.Data.SchemaMigration;
using FluentMigrator;

namespace SchemaDefinition.Migrations;

/// <summary>
/// Widens the connection string columns to their maximum length.
/// </summary>
[SchemaMigration(0, 2025, 08, 28, "Alex Morgan")]
public class MaxValueConnectionStrings : Migration
{
    /// <inheritdoc />
    public override void Up()
    {
        // Delete all associated Views
        DeleteAssociatedViews();

        // New column
        Alter.Table("Historian").AddColumn("ConnectionString_new").AsString(int.MaxValue).Nullable();
        // RawSql.Insert makes the value a raw SQL expression, so each row receives its own
        // ConnectionString value rather than the literal text "ConnectionString".
        Update.Table("Historian").Set(new { ConnectionString_new = RawSql.Insert("ConnectionString") }).AllRows();
        // The old column is dropped only after its values are copied; doing these two steps the
        // other way round would lose every connection string.
        Delete.Column("ConnectionString").FromTable("Historian");
        // The rename gives the wide column its original name, which the re-created views select it
        // by.
        Rename.Column("ConnectionString_new").OnTable("Historian").To("ConnectionString");

        //Device
        Alter.Table("Device").AddColumn("ConnectionString_new").AsString(int.MaxValue).Nullable();
        // Same copy for Device; a NULL connection string stays NULL because the new column is
        // nullable.
        Update.Table("Device").Set(new { ConnectionString_new = RawSql.Insert("ConnectionString") }).AllRows();
        Delete.Column("ConnectionString").FromTable("Device");
        Rename.Column("ConnectionString_new").OnTable("Device").To("ConnectionString");

        // OutputStream
        Alter.Table("OutputStream").AddColumn("ConnectionString_new").AsString(int.MaxValue).Nullable();
        // OutputStream follows the same add, copy, drop, rename order.
        Update.Table("OutputStream").Set(new { ConnectionString_new = RawSql.Insert("ConnectionString") }).AllRows();
        Delete.Column("ConnectionString").FromTable("OutputStream");
        Rename.Column("ConnectionString_new").OnTable("OutputStream").To("ConnectionString");

        // Add all associated Views
        AddAssociatedViews();
    }

    /// <inheritdoc />
    public override void Down()
    {
        // Delete all associated Views
        DeleteAssociatedViews();

        // New column
        Alter.Table("Historian").AddColumn("ConnectionString_old").AsString().Nullable();
        // Down copies the values back into a column declared with AsString() and no explicit
        // length, so its size is the migration generator's default for strings.
        Update.Table("Historian").Set(new { ConnectionString_old = RawSql.Insert("ConnectionString") }).AllRows();
        Delete.Column("ConnectionString").FromTable("Historian");
        Rename.Column("ConnectionString_old").OnTable("Historian").To("ConnectionString");

        //Device
        Alter.Table("Device").AddColumn("ConnectionString_old").AsString().Nullable();
        Update.Table("Device").Set(new { ConnectionString_old = RawSql.Insert("ConnectionString") }).AllRows();
        Delete.Column("ConnectionString").FromTable("Device");
        Rename.Column("ConnectionString_old").OnTable("Device").To("ConnectionString");

        // OutputStream
        Alter.Table("OutputStream").AddColumn("ConnectionString_old").AsString().Nullable();
        // Same narrowing swap for OutputStream.
        Update.Table("OutputStream").Set(new { ConnectionString_old = RawSql.Insert("ConnectionString") }).AllRows();
        Delete.Column("ConnectionString").FromTable("OutputStream");
        Rename.Column("ConnectionString_old").OnTable("OutputStream").To("ConnectionString");

        // Add all associated Views
        AddAssociatedViews();
    }

    /// <summary>
    /// Drops every view that reads a ConnectionString column or builds on a view that does. Up and
    /// Down both call it before touching any table, and AddAssociatedViews must run afterwards to
    /// restore the views.
    /// </summary>
    private void DeleteAssociatedViews()
    {
        Execute.DeleteView("RuntimeHistorian");
        Execute.DeleteView("RuntimeDevice");
        Execute.DeleteView("RuntimeOutputStream");
        Execute.DeleteView("IaonInputAdapter");
        Execute.DeleteView("IaonOutputAdapter");
        Execute.DeleteView("IaonActionAdapter");
        // DeviceDetail and MeasurementDetail return Device.ConnectionString and
        // Historian.ConnectionString as columns.
        Execute.DeleteView("DeviceDetail");
        Execute.DeleteView("MeasurementDetail");
    }

    /// <summary>
    /// Re-creates the views dropped by DeleteAssociatedViews. Each SQL text starts at the select
    /// list, so AddView supplies what comes before it. The Runtime views are created before the
    /// Iaon views that select from them, so each view's sources exist when it is created.
    /// </summary>
    private void AddAssociatedViews()
    {
        // Lists each enabled historian as an output adapter. A blank or whitespace AssemblyName
        // falls back to HistorianAdapters.dll. A blank TypeName falls back to the local or remote
        // adapter, chosen by IsLocal. The connection string gets instance, source and interval
        // settings appended: ConnectionString 'a=1', Acronym 'H1' and interval 100000 give
        // 'a=1;instanceName=H1;sourceids=H1;measurementReportingInterval=100000'. The LEFT OUTER
        // JOIN keeps historians that have no Runtime row, and their ID is then NULL.
        this.AddView("RuntimeHistorian", @"
                Runtime.ID,
                Historian.Acronym AS AdapterName,
                COALESCE(NULLIF(TRIM(Historian.AssemblyName), ''), 'HistorianAdapters.dll') AS AssemblyName, 
                COALESCE(
                    NULLIF(TRIM(Historian.TypeName), ''), 
                    CASE WHEN IsLocal = 1 THEN 'HistorianAdapters.LocalOutputAdapter' ELSE 'HistorianAdapters.RemoteOutputAdapter' END
                ) AS TypeName, 
                CONCAT(COALESCE(CONCAT(Historian.ConnectionString, ';'), ''),
                COALESCE(CONCAT('instanceName=', Historian.Acronym, ';'), ''),
                COALESCE(CONCAT('sourceids=', Historian.Acronym, ';'), ''),
                COALESCE(CONCAT('measurementReportingInterval=', Historian.MeasurementReportingInterval), '')) AS ConnectionString
            FROM 
                Historian
                LEFT OUTER JOIN Runtime 
                    ON Historian.ID = Runtime.SourceID 
                    AND Runtime.SourceTable = 'Historian'
            WHERE 
                (Historian.Enabled <> 0)
            ORDER BY 
                Historian.LoadOrder;
        ");
        // Lists only enabled devices that have no parent, so devices under a parent device get no
        // row of their own. The connection string gets isConcentrator, accessID, timeZone and
        // timeAdjustmentTicks appended, each ending in ';'.
        this.AddView("RuntimeDevice", @"
                Runtime.ID,
                Device.Acronym AS AdapterName,
                CONCAT(COALESCE(CONCAT(Device.ConnectionString, ';'), ''),
                COALESCE(CONCAT('isConcentrator=', Device.IsConcentrator, ';'), ''),
                COALESCE(CONCAT('accessID=', Device.AccessID, ';'), ''),
                COALESCE(CONCAT('timeZone=', Device.TimeZone, ';'), ''),
                COALESCE(CONCAT('timeAdjustmentTicks=', Device.TimeAdjustmentTicks, ';'), '')) AS ConnectionString
            FROM 
                Device
                LEFT OUTER JOIN Runtime 
                    ON Device.ID = Runtime.SourceID 
                    AND Runtime.SourceTable = 'Device'
            WHERE 
                (Device.Enabled <> 0 AND Device.ParentID IS NULL)
            ORDER BY 
                Device.LoadOrder;
        ");
        // Enabled output streams, with their connection string passed through unchanged.
        this.AddView("RuntimeOutputStream", @"
                Runtime.ID,
                OutputStream.Acronym AS AdapterName,
                OutputStream.ConnectionString AS ConnectionString
            FROM 
                OutputStream
                LEFT OUTER JOIN Runtime 
                    ON OutputStream.ID = Runtime.SourceID 
                    AND Runtime.SourceTable = 'OutputStream'
            WHERE 
                (OutputStream.Enabled <> 0)
            ORDER BY 
                OutputStream.LoadOrder
        ");
        // Input adapters are the RuntimeDevice rows, with empty AssemblyName and TypeName, plus
        // the custom input adapter rows. UNION, not UNION ALL, drops rows that are identical in
        // all five columns.
        this.AddView("IaonInputAdapter", @"
                RD.ID,
                RD.AdapterName,
                '' as AssemblyName,
                '' as TypeName,
                RD.ConnectionString
            FROM RuntimeDevice AS RD
            UNION
            SELECT
                RCIA.ID,
                RCIA.AdapterName,
                RCIA.AssemblyName,
                RCIA.TypeName,
                RCIA.ConnectionString
            FROM RuntimeCustomInputAdapter AS RCIA;
        ");
        // Action adapters are the custom action adapters plus every enabled output stream, the
        // output streams again with empty assembly and type names.
        this.AddView("IaonActionAdapter", @"
                RCA.ID,
                RCA.AdapterName,
                RCA.AssemblyName,
                RCA.TypeName,
                RCA.ConnectionString
            FROM RuntimeCustomActionAdapter AS RCA

            UNION

            SELECT
                ROS.ID AS ID,                                
                ROS.AdapterName AS AdapterName,                 
                '' AS AssemblyName,                                 
                '' AS TypeName,
                ROS.ConnectionString AS ConnectionString
            FROM RuntimeOutputStream AS ROS;
        ");
        // Output adapters are the historians from RuntimeHistorian plus the custom output
        // adapters.
        this.AddView("IaonOutputAdapter", @"
                RH.ID,
                RH.AdapterName,
                RH.AssemblyName,
                RH.TypeName,
                RH.ConnectionString
            FROM RuntimeHistorian AS RH
            UNION
            SELECT
                RCOA.ID,
                RCOA.AdapterName,
                RCOA.AssemblyName,
                RCOA.TypeName,
                RCOA.ConnectionString
            FROM RuntimeCustomOutputAdapter AS RCOA;
        ");
        // Same DeviceDetail definition that InternalFlag.Down re-creates, without an Internal
        // column; missing text values and joined names become ''.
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
        // Joins each measurement to its signal type, its device and that device's company, its
        // phasor, its vendor device and its historian. ID is the historian acronym, else the
        // device acronym, else '__', followed by ':' and PointID. So point 42 on historian H1
        // gives 'H1:42', and with neither a historian nor a device it gives '__:42'. A NULL
        // FramesPerSecond reads as 30. The phasor is matched on the same device with
        // Phasor.SourceIndex equal to PhasorSourceIndex.
        this.AddView("MeasurementDetail", @"
                Measurement.PointID,
                Measurement.SignalID, 
                Measurement.HistorianID, 
                Measurement.DeviceID, 
                Measurement.PointTag,
                Measurement.AlternateTag,
                Measurement.AlternateTag2,
                Measurement.AlternateTag3,
                Measurement.SignalTypeID, 
                Measurement.PhasorSourceIndex,
                Measurement.SignalReference,
                COALESCE(Measurement.FramesPerSecond, 30) AS FramesPerSecond,
                Measurement.Adder,
                Measurement.Multiplier,
                Measurement.Description,
                Measurement.Internal,
                Measurement.Subscribed,
                Measurement.Manual, 
                Measurement.Enabled, 
                Measurement.UpdatedOn,
                Measurement.UpdatedBy,
                Measurement.CreatedOn,
                Measurement.CreatedBy,
                Measurement.SignalAcronym,
                Measurement.SignalName, 
                Measurement.SignalTypeSuffix,
                Measurement.Label,
                CONCAT(COALESCE(Historian.Acronym, Device.Acronym, '__'), ':', Measurement.PointID) AS ID,
                Device.CompanyID,
                Device.CompanyName, 
                Historian.Name AS HistorianName,
                Historian.Acronym AS HistorianAcronym,
                Historian.ConnectionString AS HistorianConnectionString, 
                Device.Acronym AS DeviceAcronym,
                Device.Name AS DeviceName, 
                Device.Enabled AS DeviceEnabled,
                Device.ContactList, 
                Device.Longitude,
                Device.Latitude,
                Device.VendorDeviceID,
                VendorDevice.Name AS VendorDeviceName,
                VendorDevice.Description AS VendorDeviceDescription, 
                Phasor.Label AS PhasorLabel,
                Phasor.Type AS PhasorType,
                Phasor.Phase,
                Phasor.BaseKV
        FROM (SELECT Measurement.*, SignalType.Acronym AS SignalAcronym, SignalType.Name AS SignalName, SignalType.Suffix AS SignalTypeSuffix FROM Measurement LEFT OUTER JOIN SignalType ON Measurement.SignalTypeID = SignalType.ID)
        AS Measurement LEFT OUTER JOIN
            (SELECT Device.*, Company.Acronym AS CompanyAcronym, Company.Name AS CompanyName 
        FROM Device LEFT OUTER JOIN
            Company ON Device.CompanyID = Company.ID) AS Device ON Device.ID = Measurement.DeviceID LEFT OUTER JOIN
            Phasor ON Measurement.DeviceID = Phasor.DeviceID AND Measurement.PhasorSourceIndex = Phasor.SourceIndex LEFT OUTER JOIN
            VendorDevice ON Device.VendorDeviceID = VendorDevice.ID LEFT OUTER JOIN
            Historian ON Measurement.HistorianID = Historian.ID;
        ");
    }
}
