/*
 * Rebuilds the phasor and measurement views around a reshuffled Measurement table in a single
 * forward-only step. Up first drops the four views, then recreates PhasorDetail. It then moves
 * AlternateTag, AlternateTag2, AlternateTag3 and Description by adding a copy column, filling it
 * from the old column, dropping the old one and renaming the copy. Added columns go after the
 * existing ones, so handling the four in this order leaves them last, in this sequence.
 * ActiveMeasurement and MeasurementDetail name those columns, so both are recreated only after the
 * columns exist again under their old names. PhasorValues reads ActiveMeasurement and therefore
 * follows it.
 */
using FluentMigrator;
using Gemstone.Data.SchemaMigration;

namespace SchemaDefinition.Migrations;

/// <summary>
/// The attribute's arguments identify this class to the Gemstone schema migration framework as a
/// migration to run. The class holds no state of its own: all of its work is the schema expressions
/// it records in Up.
/// </summary>
[SchemaMigration(2025, 9, 17, "Alex Morgan")]
public class PhasorMeasurementFix : Migration
{
    /// <summary>
    /// Down is left empty, so rolling this migration back does not restore the earlier definitions
    /// of the dropped views. It also does not move the four rebuilt Measurement columns back, so
    /// the table keeps the column order Up produced and the views stay as Up recreated them.
    /// </summary>
    public override void Down()
    {

    }

    // This migration is REQUIRED to fix a bug in the ActiveMeasurement view dependency with respect to the PhasorDetail and PhasorValues views
    // It also fixes a bug in the Measurement table where the AlternateTag column order got misplaced
    public override void Up()
    {
        // Views that depend on the Measurement table are deleted so its columns can be rebuilt
        Execute.DeleteView("PhasorDetail");
        // ActiveMeasurement is rebuilt below with Measurement.AlternateTag and
        // Measurement.Description, two columns that Up drops and re-adds. Its ID joins the
        // historian acronym and the PointID: historian PPA with PointID 12 gives PPA:12, and no
        // historian gives __:12. DeviceID takes the parent device's Runtime ID when the device is
        // not a concentrator and has a ParentID; otherwise it takes the device's own.
        // FramesPerSecond defaults to 30 when null. Rows are kept only for enabled measurements
        // whose device is enabled, has a null Enabled value, or is absent.
        Execute.DeleteView("ActiveMeasurement");
        Execute.DeleteView("PhasorValues");
        // MeasurementDetail lists AlternateTag, AlternateTag2, AlternateTag3 and Description, all
        // of which are dropped and re-added below. It is therefore removed before those columns
        // change and recreated last, after they exist again. Unlike ActiveMeasurement, it applies
        // no enabled filter and returns every measurement, joining signal type, company, device,
        // vendor device, historian and phasor details where present. Its ID falls back from the
        // historian acronym to the device acronym and then to __, so PointID 7 with no historian
        // on device BUS1 gives BUS1:7.
        Execute.DeleteView("MeasurementDetail");

        // PhasorDetail
        this.AddView("PhasorDetail",
            $@"
                P.*,
                COALESCE(PrimaryVoltagePhasor.Label, '') AS PrimaryVoltageLabel,
                COALESCE(SecondaryVoltagePhasor.Label, '') AS SecondaryVoltageLabel,
                D.Acronym AS DeviceAcronym,
                D.Name AS DeviceName
        FROM Phasor P LEFT OUTER JOIN
            Phasor PrimaryVoltagePhasor ON P.PrimaryVoltageID = PrimaryVoltagePhasor.ID LEFT OUTER JOIN
            Phasor SecondaryVoltagePhasor ON P.SecondaryVoltageID = SecondaryVoltagePhasor.ID LEFT OUTER JOIN
            Device D ON P.DeviceID = D.ID;
        ");

        // Create a new column for AlternateTag so the new column is placed in the correct position
        Alter.Table("Measurement")
            .AddColumn("AlternateTag_new")
                .AsString(int.MaxValue)
                .Nullable();

        // Copy data to the new column
        Update.Table("Measurement")
            .Set(new { AlternateTag_new = RawSql.Insert("AlternateTag") })
            .AllRows();

        // Drop old column
        Delete.Column("AlternateTag")
            .FromTable("Measurement");

        // Rename new column to the old name
        Rename.Column("AlternateTag_new").OnTable("Measurement").To("AlternateTag");

        // Create a new column for AlternateTag2 so the new column is placed in the correct position
        Alter.Table("Measurement")
        .AddColumn("AlternateTag2_new").AsString(int.MaxValue).Nullable();

        // Copy data to the new column
        Update.Table("Measurement")
            .Set(new { AlternateTag2_new = RawSql.Insert("AlternateTag2") })
            .AllRows();

        // Drop old column
        Delete.Column("AlternateTag2")
            .FromTable("Measurement");

        // Rename new column to the old name
        Rename.Column("AlternateTag2_new").OnTable("Measurement").To("AlternateTag2");

        // Create a new column for AlternateTag3 so the new column is placed in the correct position
        Alter.Table("Measurement")
            .AddColumn("AlternateTag3_new")
                .AsString(int.MaxValue)
                .Nullable();

        // Copy data to the new column
        Update.Table("Measurement")
            .Set(new { AlternateTag3_new = RawSql.Insert("AlternateTag3") })
            .AllRows();

        // Drop old column
        Delete.Column("AlternateTag3")
            .FromTable("Measurement");

        // Rename new column to the old name
        Rename.Column("AlternateTag3_new").OnTable("Measurement").To("AlternateTag3");

        // Create a new column for Description so the new column is placed in the correct position
        Alter.Table("Measurement")
        .AddColumn("Description_new").AsString(int.MaxValue).Nullable();

        // Copy data to the new column
        Update.Table("Measurement")
            .Set(new { Description_new = RawSql.Insert("Description") })
            .AllRows();

        // Drop old column
        Delete.Column("Description")
            .FromTable("Measurement");

        // Rename new column to the old name
        Rename.Column("Description_new").OnTable("Measurement").To("Description");

        // ActiveMeasurement
        this.AddView("ActiveMeasurement",
            @"
                CONCAT(COALESCE(Historian.Acronym, '__'), ':', Measurement.PointID) AS ID,
                Measurement.SignalID,
                Measurement.PointTag,
                Measurement.AlternateTag,
                Measurement.SignalReference,
                Measurement.Internal,
                Measurement.Subscribed,
                Device.Acronym AS Device,
                CASE 
                  WHEN Device.IsConcentrator = 0 AND Device.ParentID IS NOT NULL 
                       THEN RuntimeP.ID 
                       ELSE Runtime.ID 
                END AS DeviceID,
                COALESCE(Measurement.FramesPerSecond, 30) AS FramesPerSecond,
                Measurement.SignalType,
                Measurement.EngineeringUnits,
                Phasor.ID AS PhasorID,
                Phasor.Label AS PhasorLabel,
                Phasor.Type AS PhasorType,
                Phasor.Phase,
                Phasor.BaseKV,
                Phasor.SourceIndex,
                Measurement.Adder,
                Measurement.Multiplier,
                Device.CompanyAcronym AS Company, 
                Device.Longitude,
                Device.Latitude,
                Measurement.Description,
                Measurement.UpdatedOn
            FROM 
            (
                SELECT 
                    M.*,
                    ST.Acronym AS SignalType,
                    ST.EngineeringUnits
                FROM 
                    Measurement AS M
                    LEFT OUTER JOIN SignalType AS ST 
                        ON M.SignalTypeID = ST.ID
            ) AS Measurement
            LEFT OUTER JOIN
            (
                SELECT 
                    D.*,
                    C.Acronym AS CompanyAcronym
                FROM 
                    Device AS D
                    LEFT OUTER JOIN Company AS C 
                        ON D.CompanyID = C.ID
            ) AS Device
                ON Device.ID = Measurement.DeviceID
            LEFT OUTER JOIN Phasor 
                ON Measurement.DeviceID = Phasor.DeviceID 
                AND Measurement.PhasorSourceIndex = Phasor.SourceIndex
            LEFT OUTER JOIN Historian 
                ON Measurement.HistorianID = Historian.ID
            LEFT OUTER JOIN Runtime 
                ON Device.ID = Runtime.SourceID 
                AND Runtime.SourceTable = 'Device'
            LEFT OUTER JOIN Runtime AS RuntimeP 
                ON RuntimeP.SourceID = Device.ParentID 
                AND RuntimeP.SourceTable = 'Device'
            WHERE 
                (Device.Enabled <> 0 OR Device.Enabled IS NULL)
                AND (Measurement.Enabled <> 0);
        ");

        // PhasorValues
        this.AddView("PhasorValues",
            @"
                CONCAT(COALESCE(CONCAT(M.Device, '-P'),''), M.SourceIndex, ':', COALESCE(M.PhasorType, 'V')) AS PointTag,
                P.PrimaryVoltageID AS PrimaryVoltagePhasorID,
                P.SecondaryVoltageID AS SecondaryVoltagePhasorID,
                M.DeviceID AS DeviceID,
                M.PointTag AS MagnitudePointTag,
                A.PointTag AS AnglePointTag,
                M.ID AS MagnitudeID,
                A.ID AS AngleID,
                M.PhasorID AS PhasorID,
                M.SignalID AS MagnitudeSignalID,
                A.SignalID AS AngleSignalID,
                M.SignalReference AS MagnitudeSignalReference,
                A.SignalReference AS AngleSignalReference,
                M.PhasorLabel AS Label,
                COALESCE(M.PhasorType, 'V') AS Type,
                COALESCE(M.Phase, '+') AS Phase,
                M.SourceIndex AS SourceIndex,
                P.BaseKV AS BaseKV,
                M.Longitude AS Longitude,
                M.Latitude AS Latitude,
                M.Company AS Company,
                CASE WHEN M.UpdatedOn > A.UpdatedOn THEN M.UpdatedOn ELSE A.UpdatedOn END AS UpdatedOn,
                M.ID AS ID,
                M.Device AS Device, 
                M.SignalID AS SignalID
            FROM 
                ActiveMeasurement M LEFT JOIN ActiveMeasurement A ON 
                M.PhasorID = A.PhasorID AND A.SignalType LIKE '%PHA' AND M.SignalType LIKE '%PHM'
                LEFT JOIN Phasor P ON M.PhasorID = P.ID
            WHERE A.PhasorID IS NOT NULL
        ");


        // MeasurementDetail
        this.AddView("MeasurementDetail",
            @"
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
