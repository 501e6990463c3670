/*
 * Defines a schema migration that moves output stream settings out of their own columns on
 * OutputStream and into its ConnectionString. It also turns text-coded format columns into integer
 * codes and replaces the OutputStreamMeasurement table with a view over a new
 * OutputStreamDeviceMeasurement table. Up first drops the views that read the affected columns,
 * then rewrites each column through a temporary column. It folds the OutputStream settings into
 * the connection string before dropping them, and finally recreates the runtime views in
 * dependency order. Down converts the column types back, restores the OutputStreamMeasurement
 * table and rebuilds the IaonActionAdapter and RuntimeOutputStream views. Both methods rely on
 * steps running in the order declared, since later steps read columns that earlier steps produce.
 */
using FluentMigrator;
using Gemstone.Data.SchemaMigration;

namespace SchemaDefinition.Migrations;

/// <summary>
/// The SchemaMigration attribute marks the class for the Gemstone migration runner; Up applies the
/// change and Down rolls it back, as the FluentMigrator Migration base class requires, and neither
/// keeps state between calls.
/// </summary>
[SchemaMigration(0, 2025, 8, 12, "Jordan Reyes")]
public class OutputStreams : Migration
{
    /// <summary>
    /// Works in five phases: drop dependent views, create the link table, convert the
    /// OutputStreamDevice and OutputStream format columns, fold OutputStream settings into
    /// ConnectionString and drop them, then add signal columns and rebuild the views. The phases
    /// cannot be reordered freely, because the fold reads the converted columns and the views read
    /// the new columns and table.
    /// </summary>
    public override void Up()
    {
        // Delete Views to free dependencies
        Execute.DeleteView("RuntimeDevice");
        // IaonInputAdapter is rebuilt below as a union over RuntimeDevice, so both are dropped
        // here and later recreated with RuntimeDevice first.
        Execute.DeleteView("IaonInputAdapter");
        // RuntimeOutputStreamDevice reads the four device format columns that are dropped and
        // renamed below, so it has to go before those columns change.
        Execute.DeleteView("RuntimeOutputStreamDevice");
        // RuntimeOutputStream reads OutputStream, whose setting columns are dropped further down;
        // it is recreated afterwards to read only Acronym and ConnectionString.
        Execute.DeleteView("RuntimeOutputStream");

        // Create OutputStreamDeviceMeasurement table
        Create.Table("OutputStreamDeviceMeasurement")
            .WithColumn("OutputStreamDeviceID").AsInt32().NotNullable().ForeignKey("OutputStreamDevice", "ID").OnDelete(System.Data.Rule.Cascade)
            .WithColumn("SignalID").AsString(36).NotNullable()
            .WithCreatedBy();

        // Update OutputStreamDevice table columns from string to int
        // PhasorDataFormat - a) Create tmp, b) Transition values, c) Drop and Rename
        Alter.Table("OutputStreamDevice")
            .AddColumn("PhasorDataFormat_new").AsInt32().Nullable();

        // Only the two known text values are mapped; any other text, an empty string or NULL
        // matches neither Where clause and leaves NULL in the nullable temporary column. For
        // example, 'FloatingPoint' becomes 1.
        Update.Table("OutputStreamDevice")
            .Set(new { PhasorDataFormat_new = 0 })
            .Where(new { PhasorDataFormat = "FixedInteger" }); // int16
        Update.Table("OutputStreamDevice")
            .Set(new { PhasorDataFormat_new = 1 })
            .Where(new { PhasorDataFormat = "FloatingPoint" }); // single

        // The old column can be dropped only after both updates, since their Where clauses read
        // it; dropped earlier, the new column would stay all NULL.
        Delete.Column("PhasorDataFormat").FromTable("OutputStreamDevice");

        // After the rename the column keeps its old name but holds 0, 1 or NULL, which is what the
        // rebuilt RuntimeOutputStreamDevice view exposes.
        Rename.Column("PhasorDataFormat_new").OnTable("OutputStreamDevice").To("PhasorDataFormat");

        // FrequencyDataFormat - a) Create tmp, b) Transition values, c) Drop and Rename
        Alter.Table("OutputStreamDevice")
            .AddColumn("FrequencyDataFormat_new").AsInt32().Nullable();

        // Same mapping and NULL rule as PhasorDataFormat: 'FixedInteger' gives 0, 'FloatingPoint'
        // gives 1, anything else NULL.
        Update.Table("OutputStreamDevice")
            .Set(new { FrequencyDataFormat_new = 0 })
            .Where(new { FrequencyDataFormat = "FixedInteger" }); // int16
        Update.Table("OutputStreamDevice")
            .Set(new { FrequencyDataFormat_new = 1 })
            .Where(new { FrequencyDataFormat = "FloatingPoint" }); // single

        Delete.Column("FrequencyDataFormat").FromTable("OutputStreamDevice");

        // From here on FrequencyDataFormat holds the integer code under its original name.
        Rename.Column("FrequencyDataFormat_new").OnTable("OutputStreamDevice").To("FrequencyDataFormat");

        // AnalogDataFormat - a) Create tmp, b) Transition values, c) Drop and Rename
        Alter.Table("OutputStreamDevice")
            .AddColumn("AnalogDataFormat_new").AsInt32().Nullable();

        Update.Table("OutputStreamDevice")
            .Set(new { AnalogDataFormat_new = 0 })
            .Where(new { AnalogDataFormat = "FixedInteger" }); // int16
        Update.Table("OutputStreamDevice")
            .Set(new { AnalogDataFormat_new = 1 })
            .Where(new { AnalogDataFormat = "FloatingPoint" }); // single

        Delete.Column("AnalogDataFormat").FromTable("OutputStreamDevice");

        // The temporary columns are nullable, so each renamed column stays nullable too, and rows
        // with no recognised value keep NULL.
        Rename.Column("AnalogDataFormat_new").OnTable("OutputStreamDevice").To("AnalogDataFormat");

        // CoordinateFormat - a) Create tmp, b) Transition values, c) Drop and Rename
        Alter.Table("OutputStreamDevice")
            .AddColumn("CoordinateFormat_new").AsInt32().Nullable();

        // Coordinate codes follow the same pattern with 'Rectangular' as 0 and 'Polar' as 1; the
        // OutputStream table below uses the identical mapping.
        Update.Table("OutputStreamDevice")
            .Set(new { CoordinateFormat_new = 0 })
            .Where(new { CoordinateFormat = "Rectangular" });
        Update.Table("OutputStreamDevice")
            .Set(new { CoordinateFormat_new = 1 })
            .Where(new { CoordinateFormat = "Polar" });

        Delete.Column("CoordinateFormat").FromTable("OutputStreamDevice");

        Rename.Column("CoordinateFormat_new").OnTable("OutputStreamDevice").To("CoordinateFormat");

        // Update OutputStream table columns
        // OutputStream.Type - a) Create tmp string, b) Transition values, c) Drop, d) Rename
        Alter.Table("OutputStream").AddColumn("Type_new").AsString().Nullable();

        // Type goes the opposite way, from an integer code to a protocol name string. Codes 0 and
        // 3 both become 'IEEEC37_118V2', so the two are no longer distinct afterwards, and any
        // code outside 0 to 3 leaves NULL.
        Update.Table("OutputStream").Set(new { Type_new = "IEEEC37_118V2" }).Where(new { Type = 0 }); // PdcPhasorProtocol.IeeeC37_118V1
        Update.Table("OutputStream").Set(new { Type_new = "IEEEC37_118V2" }).Where(new { Type = 3 }); // PdcPhasorProtocol.IeeeC37_118V2
        Update.Table("OutputStream").Set(new { Type_new = "BPAPDCstream" }).Where(new { Type = 1 }); // PdcPhasorProtocol.Bpa
        Update.Table("OutputStream").Set(new { Type_new = "Iec61850_90_5" }).Where(new { Type = 2 }); // PdcPhasorProtocol.Iec61850_90_5

        // Dropping Type and renaming Type_new keeps the name the connection-string fold below
        // reads, now holding the protocol name instead of a number.
        Delete.Column("Type").FromTable("OutputStream");

        // The setting columns, this one included, are dropped only after the fold below has copied
        // them into ConnectionString.
        Rename.Column("Type_new").OnTable("OutputStream").To("Type");

        // OutputStream.DownsamplingMethod - a) Create tmp, b) Transition values, c) Drop and Rename
        Alter.Table("OutputStream").AddColumn("DownsamplingMethod_new").AsInt32().Nullable();

        // The four named methods map to 0 through 3 in the order listed; for example 'Filtered'
        // becomes 2, and an unrecognised or NULL value stays NULL, which the fold below then
        // skips.
        Update.Table("OutputStream").Set(new { DownsamplingMethod_new = 0 }).Where(new { DownsamplingMethod = "LastReceived" }); // DownsamplingMethod.LastReceived
        Update.Table("OutputStream").Set(new { DownsamplingMethod_new = 1 }).Where(new { DownsamplingMethod = "Closest" }); // DownsamplingMethod.Closest
        Update.Table("OutputStream").Set(new { DownsamplingMethod_new = 2 }).Where(new { DownsamplingMethod = "Filtered" }); // DownsamplingMethod.Filtered
        Update.Table("OutputStream").Set(new { DownsamplingMethod_new = 3 }).Where(new { DownsamplingMethod = "BestQuality" }); // DownsamplingMethod.BestQuality

        Delete.Column("DownsamplingMethod").FromTable("OutputStream");

        // DownsamplingMethod now holds 0 to 3 or NULL, so a filtered stream is later written into
        // the connection string as 'DownsamplingMethod=2;'.
        Rename.Column("DownsamplingMethod_new").OnTable("OutputStream").To("DownsamplingMethod");

        // OutputStream.DataFormat - a) Create tmp, b) Transition values, c) Drop and Rename
        Alter.Table("OutputStream").AddColumn("DataFormat_new").AsInt32().Nullable();

        // DataFormat uses the same 0 and 1 codes as the device format columns.
        Update.Table("OutputStream").Set(new { DataFormat_new = 0 }).Where(new { DataFormat = "FixedInteger" }); // DataFormat.FixedInteger
        Update.Table("OutputStream").Set(new { DataFormat_new = 1 }).Where(new { DataFormat = "FloatingPoint" }); // DataFormat.FloatingPoint

        Delete.Column("DataFormat").FromTable("OutputStream");

        Rename.Column("DataFormat_new").OnTable("OutputStream").To("DataFormat");

        // OutputStream.CoordinateFormat - a) Create tmp, b) Transition values, c) Drop and Rename
        Alter.Table("OutputStream")
            .AddColumn("CoordinateFormat_new").AsInt32().Nullable();

        // This CoordinateFormat is a separate column on OutputStream, converted with the same
        // codes as the OutputStreamDevice column handled earlier.
        Update.Table("OutputStream")
            .Set(new { CoordinateFormat_new = 0 })
            .Where(new { CoordinateFormat = "Rectangular" });
        Update.Table("OutputStream")
            .Set(new { CoordinateFormat_new = 1 })
            .Where(new { CoordinateFormat = "Polar" });

        Delete.Column("CoordinateFormat").FromTable("OutputStream");

        // The rename must precede the ConnectionString update below, which reads Type,
        // DownsamplingMethod, DataFormat and CoordinateFormat by name and so writes their
        // converted values. That update keeps existing text, adds ';' only if the text is
        // non-empty and, after trimming trailing spaces, lacks one, then appends 'Key=value;' for
        // each non-NULL setting, skipping empty Type and channel strings and wrapping channels in
        // braces. For example 'port=4712' with Type 'BPAPDCstream', IDCode 5 and all else NULL
        // yields 'port=4712;PhasorProtocol=BPAPDCstream;IDCode=5;'. Its Where compares Enabled
        // with itself, selecting rows whose Enabled is not NULL.
        Rename.Column("CoordinateFormat_new").OnTable("OutputStream").To("CoordinateFormat");

        // ConnectionString = ConnectionString + ...
        Update.Table("OutputStream")
            .Set(new
            {
                ConnectionString = RawSql.Insert(@"
            CONCAT(
                    COALESCE(ConnectionString, ''),

                    CASE
                        WHEN COALESCE(ConnectionString, '') = '' THEN ''
                        WHEN RTRIM(ConnectionString) LIKE '%;' THEN ''
                        ELSE ';'
                    END,

                    CASE WHEN Type IS NOT NULL AND Type <> '' THEN CONCAT('PhasorProtocol=', Type, ';') ELSE '' END,
                    CASE WHEN DataChannel IS NOT NULL AND DataChannel <> '' THEN CONCAT('DataChannel={', DataChannel, '};') ELSE '' END,
                    CASE WHEN CommandChannel IS NOT NULL AND CommandChannel <> '' THEN CONCAT('CommandChannel={', CommandChannel, '};') ELSE '' END,
                    CASE WHEN IDCode IS NOT NULL THEN CONCAT('IDCode=', IDCode, ';') ELSE '' END,
                    CASE WHEN AutoPublishConfigFrame IS NOT NULL THEN CONCAT('AutoPublishConfigFrame=', AutoPublishConfigFrame, ';') ELSE '' END,
                    CASE WHEN AutoStartDataChannel IS NOT NULL THEN CONCAT('AutoStartDataChannel=', AutoStartDataChannel, ';') ELSE '' END,
                    CASE WHEN NominalFrequency IS NOT NULL THEN CONCAT('NominalFrequency=', NominalFrequency, ';') ELSE '' END,
                    CASE WHEN FramesPerSecond IS NOT NULL THEN CONCAT('FramesPerSecond=', FramesPerSecond, ';') ELSE '' END,
                    CASE WHEN LagTime IS NOT NULL THEN CONCAT('LagTime=', LagTime, ';') ELSE '' END,
                    CASE WHEN LeadTime IS NOT NULL THEN CONCAT('LeadTime=', LeadTime, ';') ELSE '' END,
                    CASE WHEN UseLocalClockAsRealTime IS NOT NULL THEN CONCAT('UseLocalClockAsRealTime=', UseLocalClockAsRealTime, ';') ELSE '' END,
                    CASE WHEN AllowSortsByArrival IS NOT NULL THEN CONCAT('AllowSortsByArrival=', AllowSortsByArrival, ';') ELSE '' END,
                    CASE WHEN IgnoreBadTimeStamps IS NOT NULL THEN CONCAT('IgnoreBadTimeStamps=', IgnoreBadTimeStamps, ';') ELSE '' END,
                    CASE WHEN TimeResolution IS NOT NULL THEN CONCAT('TimeResolution=', TimeResolution, ';') ELSE '' END,
                    CASE WHEN AllowPreemptivePublishing IS NOT NULL THEN CONCAT('AllowPreemptivePublishing=', AllowPreemptivePublishing, ';') ELSE '' END,
                    CASE WHEN PerformTimeReasonabilityCheck IS NOT NULL THEN CONCAT('PerformTimeReasonabilityCheck=', PerformTimeReasonabilityCheck, ';') ELSE '' END,
                    CASE WHEN DownsamplingMethod IS NOT NULL THEN CONCAT('DownsamplingMethod=', DownsamplingMethod, ';') ELSE '' END,
                    CASE WHEN DataFormat IS NOT NULL THEN CONCAT('DataFormat=', DataFormat, ';') ELSE '' END,
                    CASE WHEN CoordinateFormat IS NOT NULL THEN CONCAT('CoordinateFormat=', CoordinateFormat, ';') ELSE '' END,
                    CASE WHEN CurrentScalingValue IS NOT NULL THEN CONCAT('CurrentScalingValue=', CurrentScalingValue, ';') ELSE '' END,
                    CASE WHEN VoltageScalingValue IS NOT NULL THEN CONCAT('VoltageScalingValue=', VoltageScalingValue, ';') ELSE '' END,
                    CASE WHEN AnalogScalingValue IS NOT NULL THEN CONCAT('AnalogScalingValue=', AnalogScalingValue, ';') ELSE '' END,
                    CASE WHEN DigitalMaskValue IS NOT NULL THEN CONCAT('DigitalMaskValue=', DigitalMaskValue, ';') ELSE '' END
            )
            ")
            })
            .Where(new { Enabled = RawSql.Insert("Enabled") });

        // Delete selected OutputStream columns
        Delete.Column("Type").Column("DataChannel").Column("CommandChannel").Column("IDCode")
            .Column("AutoPublishConfigFrame").Column("AutoStartDataChannel").Column("NominalFrequency")
            .Column("FramesPerSecond").Column("LagTime").Column("LeadTime").Column("UseLocalClockAsRealTime")
            .Column("AllowSortsByArrival").Column("IgnoreBadTimeStamps").Column("TimeResolution")
            .Column("AllowPreemptivePublishing").Column("PerformTimeReasonabilityCheck")
            .Column("DownsamplingMethod").Column("DataFormat").Column("CoordinateFormat")
            .Column("CurrentScalingValue").Column("VoltageScalingValue").Column("AnalogScalingValue")
            .Column("DigitalMaskValue")
            .FromTable("OutputStream");

        // Add missing data to OutputStreamDeviceAnalog, OutputStreamDeviceDigital and OutputStreamDevicePhasor
        Alter.Table("OutputStreamDeviceAnalog").AddColumn("OutputMeasurementID").AsString(36).NotNullable().WithDefaultValue("");
        // The new text columns are added as not-nullable with an empty default, so tables that
        // already hold rows can take them.
        Alter.Table("OutputStreamDeviceDigital").AddColumn("OutputMeasurementID").AsString(36).NotNullable().WithDefaultValue("");
        // Each phasor row now records two signals, magnitude and angle, which the
        // OutputStreamMeasurement view numbers separately; analog and digital rows record one
        // signal each.
        Alter.Table("OutputStreamDevicePhasor")
            .AddColumn("AngleSignalID").AsString(36).NotNullable().WithDefaultValue("")
            .AddColumn("MagnitudeSignalID").AsString(36).NotNullable().WithDefaultValue("");

        ///////////////////////// Views /////////////////////////

        // Create OutputStreamMeasurement View
        Delete.Table("OutputStreamMeasurement");
        // The old OutputStreamMeasurement table is dropped just before this without its rows being
        // copied, so the view's content comes only from OutputStreamDeviceMeasurement.
        // SignalReference joins the measurement's own device acronym, '-', the signal type suffix
        // and an index from the derived Matched set, which numbers each of the four lists per
        // output device by LoadOrder from 1, each list on its own. For example a magnitude signal
        // on the second phasor, with acronym 'SUB1' and suffix 'PM', gives 'SUB1-PM2'; a signal
        // found in no list gets no index, as in 'SUB1-PM'.
        this.AddView("OutputStreamMeasurement", @"
            M.HistorianID             AS HistorianID,
                M.PointID                 AS PointID,
                M.PointTag                AS PointTag,
                M.SignalID                AS SignalID,
                OSD.AdapterID             AS AdapterID,
                OSDM.OutputStreamDeviceID AS OutputStreamDeviceID,
                CONCAT(D.Acronym, '-', ST.Suffix, COALESCE(CAST(Matched.IndexNo AS VARCHAR(10)), '')) AS SignalReference,
                OSDM.CreatedOn            AS CreatedOn,
                OSDM.CreatedBy            AS CreatedBy,
                OSDM.UpdatedOn            AS UpdatedOn,
                OSDM.UpdatedBy            AS UpdatedBy
            FROM OutputStreamDeviceMeasurement AS OSDM
            INNER JOIN OutputStreamDevice   AS OSD ON OSD.ID         = OSDM.OutputStreamDeviceID
            INNER JOIN Measurement          AS M   ON OSDM.SignalID  = M.SignalID
            INNER JOIN Device               AS D   ON M.DeviceID     = D.ID
            INNER JOIN SignalType           AS ST  ON M.SignalTypeID = ST.ID
            LEFT JOIN (
                SELECT OutputStreamDeviceID, OutputMeasurementID AS SignalID,
                       ROW_NUMBER() OVER (PARTITION BY OutputStreamDeviceID ORDER BY LoadOrder) AS IndexNo
                FROM OutputStreamDeviceAnalog
                UNION ALL
                SELECT OutputStreamDeviceID, OutputMeasurementID AS SignalID,
                       ROW_NUMBER() OVER (PARTITION BY OutputStreamDeviceID ORDER BY LoadOrder) AS IndexNo
                FROM OutputStreamDeviceDigital
                UNION ALL
                SELECT OutputStreamDeviceID, MagnitudeSignalID AS SignalID,
                       ROW_NUMBER() OVER (PARTITION BY OutputStreamDeviceID ORDER BY LoadOrder) AS IndexNo
                FROM OutputStreamDevicePhasor
                UNION ALL
                SELECT OutputStreamDeviceID, AngleSignalID AS SignalID,
                       ROW_NUMBER() OVER (PARTITION BY OutputStreamDeviceID ORDER BY LoadOrder) AS IndexNo
                FROM OutputStreamDevicePhasor
            ) AS Matched
              ON Matched.OutputStreamDeviceID = OSDM.OutputStreamDeviceID
             AND Matched.SignalID             = OSDM.SignalID;
        ");


        // Create RuntimeDevice View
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

        // Create IaonInputAdapter View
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

        // Create RuntimeOutputStreamDevice View
        this.AddView("RuntimeOutputStreamDevice", @"
                Runtime.ID AS ParentID,
                OutputStreamDevice.ID,
                OutputStreamDevice.IDCode,
                OutputStreamDevice.Acronym,
                OutputStreamDevice.BpaAcronym,
                OutputStreamDevice.Name,
                NULLIF(OutputStreamDevice.PhasorDataFormat, '') AS PhasorDataFormat,
                NULLIF(OutputStreamDevice.FrequencyDataFormat, '') AS FrequencyDataFormat,
                NULLIF(OutputStreamDevice.AnalogDataFormat, '') AS AnalogDataFormat,
                NULLIF(OutputStreamDevice.CoordinateFormat, '') AS CoordinateFormat,
                OutputStreamDevice.LoadOrder
            FROM 
                OutputStreamDevice
                LEFT OUTER JOIN Runtime 
                    ON OutputStreamDevice.AdapterID = Runtime.SourceID 
                    AND Runtime.SourceTable = 'OutputStream'
            WHERE 
                (OutputStreamDevice.Enabled <> 0)
            ORDER BY 
                OutputStreamDevice.LoadOrder;
        ");

        // Create RuntimeOutputStream View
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

        // Create Iaon Action Adapter View - included here since it references RuntimeOutputStream view
        Execute.DeleteView("IaonActionAdapter");
        // IaonActionAdapter is dropped and rebuilt only now, after RuntimeOutputStream exists,
        // because it unions the custom action adapters with RuntimeOutputStream rows. Those rows
        // carry empty assembly and type names and pass through the ConnectionString that Up
        // assembled. UNION rather than UNION ALL removes rows identical in all five columns.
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
    }

    /// <summary>
    /// Rolls back in roughly reverse order: drop the views that read changing columns, restore the
    /// OutputStreamMeasurement table, drop the new signal columns and the link table, convert
    /// device formats back to text, restore the OutputStream setting columns, then rebuild
    /// IaonActionAdapter before RuntimeOutputStream. Rows in OutputStreamDeviceMeasurement and the
    /// new signal columns are discarded, and the recreated OutputStreamMeasurement table starts
    /// empty.
    /// </summary>
    public override void Down()
    {
        // Delete Views to free dependencies; RuntimeOutputStreamDevice reads the device format
        // columns that are dropped and renamed below.
        Execute.DeleteView("OutputStreamMeasurement");
        Execute.DeleteView("RuntimeOutputStreamDevice");

        // Recreate OutputStreamMeasurement table with created by columns
        Create.Table("OutputStreamMeasurement")
            .WithColumn("AdapterID").AsInt32().NotNullable().ForeignKey("OutputStream", "ID").OnDelete(System.Data.Rule.Cascade)
            .WithColumn("ID").AsInt32().PrimaryKey().Identity().NotNullable()
            .WithColumn("HistorianID").AsInt32().Nullable().ForeignKey("Historian", "ID")
            .WithColumn("PointID").AsInt32().NotNullable().ForeignKey("Measurement", "PointID").OnDelete(System.Data.Rule.Cascade)
            .WithColumn("SignalReference").AsString(200).NotNullable()
            .WithCreatedBy();

        // Drop OutputStreamDevicePhasor, OutputStreamDeviceDigital and OutputStreamDeviceAnalog columns
        Delete.Column("AngleSignalID").FromTable("OutputStreamDevicePhasor");
        // These drops come after the OutputStreamMeasurement view is deleted above, since that
        // view reads all four columns.
        Delete.Column("MagnitudeSignalID").FromTable("OutputStreamDevicePhasor");
        Delete.Column("OutputMeasurementID").FromTable("OutputStreamDeviceDigital");
        Delete.Column("OutputMeasurementID").FromTable("OutputStreamDeviceAnalog");

        // Drop OutputStreamDeviceMeasurement table
        Delete.Table("OutputStreamDeviceMeasurement");

        // Update OutputStreamDevice table columns from int to string
        // PhasorDataFormat - a) Create tmp, b) Transition values, c) Drop and Rename
        Alter.Table("OutputStreamDevice")
            .AddColumn("PhasorDataFormat_tmp").AsString().Nullable();

        // The reverse mapping turns 0 into 'FixedInteger' and 1 into 'FloatingPoint'; NULL or any
        // other integer leaves NULL in the text column, as in Up.
        Update.Table("OutputStreamDevice")
            .Set(new { PhasorDataFormat_tmp = "FixedInteger" })
            .Where(new { PhasorDataFormat = 0 }); // int16
        Update.Table("OutputStreamDevice")
            .Set(new { PhasorDataFormat_tmp = "FloatingPoint" })
            .Where(new { PhasorDataFormat = 1 }); // single

        // Both updates read the integer column, so it is dropped only after them.
        Delete.Column("PhasorDataFormat").FromTable("OutputStreamDevice");
        
        Rename.Column("PhasorDataFormat_tmp").OnTable("OutputStreamDevice").To("PhasorDataFormat");

        // FrequencyDataFormat - a) Create tmp, b) Transition values, c) Drop and Rename
        Alter.Table("OutputStreamDevice")
            .AddColumn("FrequencyDataFormat_tmp").AsString().Nullable();

        // Frequency uses the same reverse mapping, 0 to 'FixedInteger' and 1 to 'FloatingPoint'.
        Update.Table("OutputStreamDevice")
            .Set(new { FrequencyDataFormat_tmp = "FixedInteger" })
            .Where(new { FrequencyDataFormat = 0 }); // int16
        Update.Table("OutputStreamDevice")
            .Set(new { FrequencyDataFormat_tmp = "FloatingPoint" })
            .Where(new { FrequencyDataFormat = 1 }); // single

        Delete.Column("FrequencyDataFormat").FromTable("OutputStreamDevice");

        Rename.Column("FrequencyDataFormat_tmp").OnTable("OutputStreamDevice").To("FrequencyDataFormat");
        
        // AnalogDataFormat - a) Create tmp, b) Transition values, c) Drop and Rename
        Alter.Table("OutputStreamDevice")
            .AddColumn("AnalogDataFormat_tmp").AsString().Nullable();

        Update.Table("OutputStreamDevice")
            .Set(new { AnalogDataFormat_tmp = "FixedInteger" })
            .Where(new { AnalogDataFormat = 0 }); // int16
        Update.Table("OutputStreamDevice")
            .Set(new { AnalogDataFormat_tmp = "FloatingPoint" })
            .Where(new { AnalogDataFormat = 1 }); // single

        Delete.Column("AnalogDataFormat").FromTable("OutputStreamDevice");

        Rename.Column("AnalogDataFormat_tmp").OnTable("OutputStreamDevice").To("AnalogDataFormat");

        // CoordinateFormat - a) Create tmp, b) Transition values, c) Drop and Rename
        Alter.Table("OutputStreamDevice")
            .AddColumn("CoordinateFormat_tmp").AsString().Nullable();

        // Coordinate codes return as 'Rectangular' for 0 and 'Polar' for 1.
        Update.Table("OutputStreamDevice")
            .Set(new { CoordinateFormat_tmp = "Rectangular" })
            .Where(new { CoordinateFormat = 0 });
        Update.Table("OutputStreamDevice")
            .Set(new { CoordinateFormat_tmp = "Polar" })
            .Where(new { CoordinateFormat = 1 });

        Delete.Column("CoordinateFormat").FromTable("OutputStreamDevice");

        // The OutputStream setting columns, which Up dropped outright, are re-added below as
        // non-nullable columns with defaults rather than converted. Every existing row therefore
        // receives those defaults, such as Type 0 and FramesPerSecond 30, and the values Up folded
        // into ConnectionString stay there and are not parsed back.
        Rename.Column("CoordinateFormat_tmp").OnTable("OutputStreamDevice").To("CoordinateFormat");

        // Add columns to OutputStream
        Alter.Table("OutputStream")
            .AddColumn("Type").AsInt32().NotNullable().WithDefaultValue(0)
            .AddColumn("DataChannel").AsString().Nullable()
            .AddColumn("CommandChannel").AsString().Nullable()
            .AddColumn("IDCode").AsInt32().NotNullable().WithDefaultValue(0)
            .AddColumn("AutoPublishConfigFrame").AsBoolean().NotNullable().WithDefaultValue(false)
            .AddColumn("AutoStartDataChannel").AsBoolean().NotNullable().WithDefaultValue(true)
            .AddColumn("NominalFrequency").AsInt32().NotNullable().WithDefaultValue(60)
            .AddColumn("FramesPerSecond").AsInt32().NotNullable().WithDefaultValue(30)
            .AddColumn("LagTime").AsDecimal().NotNullable().WithDefaultValue(3.0)
            .AddColumn("LeadTime").AsDecimal().NotNullable().WithDefaultValue(1.0)
            .AddColumn("UseLocalClockAsRealTime").AsBoolean().NotNullable().WithDefaultValue(0)
            .AddColumn("AllowSortsByArrival").AsBoolean().NotNullable().WithDefaultValue(1)
            .AddColumn("IgnoreBadTimeStamps").AsBoolean().NotNullable().WithDefaultValue(0)
            .AddColumn("TimeResolution").AsInt32().NotNullable().WithDefaultValue(330000)
            .AddColumn("AllowPreemptivePublishing").AsBoolean().NotNullable().WithDefaultValue(1)
            .AddColumn("PerformTimeReasonabilityCheck").AsBoolean().NotNullable().WithDefaultValue(1)
            .AddColumn("DownsamplingMethod").AsString(15).NotNullable().WithDefaultValue("LastReceived")
            .AddColumn("DataFormat").AsString(15).NotNullable().WithDefaultValue("FloatingPoint")
            .AddColumn("CoordinateFormat").AsString(15).NotNullable().WithDefaultValue("Polar")
            .AddColumn("CurrentScalingValue").AsInt32().NotNullable().WithDefaultValue(2423)
            .AddColumn("VoltageScalingValue").AsInt32().NotNullable().WithDefaultValue(2725785)
            .AddColumn("AnalogScalingValue").AsInt32().NotNullable().WithDefaultValue(1373291)
            .AddColumn("DigitalMaskValue").AsInt32().NotNullable().WithDefaultValue(-65536);

        // Recreate Iaon Action Adapter View without RuntimeOutputStream
        Execute.DeleteView("IaonActionAdapter");
        // IaonActionAdapter must be dropped before RuntimeOutputStream, because the version Up
        // created selects from it; the rebuilt one reads only RuntimeCustomActionAdapter.
        this.AddView("IaonActionAdapter", @"
                RCA.ID,
                RCA.AdapterName,
                RCA.AssemblyName,
                RCA.TypeName,
                RCA.ConnectionString
            FROM RuntimeCustomActionAdapter AS RCA;
        ");

        // Create RuntimeOutputStream View
        Execute.DeleteView("RuntimeOutputStream");
        // The restored view derives TypeName from the integer Type: 1 and 2 pick the BpaPdcStream
        // and Iec61850_90_5 concentrators, and every other value, including the default 0, picks
        // the IeeeC37_118 one. Its connection string is ConnectionString plus ';' followed by
        // lower-camel 'key=value;' pairs, ending with digitalMaskValue without a trailing ';'.
        // With the defaults, for example, IDCode contributes 'idCode=0;' and FramesPerSecond
        // contributes 'framesPerSecond=30;'.
        this.AddView("RuntimeOutputStream", @"
                Runtime.ID,
                OutputStream.Acronym AS AdapterName,
                'PhasorProtocolAdapters.dll' AS AssemblyName,
                CASE 
                    Type 
                    WHEN 1 THEN 'PhasorProtocolAdapters.BpaPdcStream.Concentrator'
                    WHEN 2 THEN 'PhasorProtocolAdapters.Iec61850_90_5.Concentrator'
                    ELSE 'PhasorProtocolAdapters.IeeeC37_118.Concentrator'
                END AS TypeName,
                CONCAT(COALESCE(CONCAT(OutputStream.ConnectionString, ';'), ''),
                COALESCE(CONCAT('dataChannel={', OutputStream.DataChannel, '};'), ''),
                COALESCE(CONCAT('commandChannel={', OutputStream.CommandChannel, '};'), ''),
                COALESCE(CONCAT('idCode=', OutputStream.IDCode, ';'), ''),
                COALESCE(CONCAT('autoPublishConfigFrame=', OutputStream.AutoPublishConfigFrame, ';'), ''),
                COALESCE(CONCAT('autoStartDataChannel=', OutputStream.AutoStartDataChannel, ';'), ''),
                COALESCE(CONCAT('nominalFrequency=', OutputStream.NominalFrequency, ';'), ''),
                COALESCE(CONCAT('lagTime=', OutputStream.LagTime, ';'), ''),
                COALESCE(CONCAT('leadTime=', OutputStream.LeadTime, ';'), ''),
                COALESCE(CONCAT('framesPerSecond=', OutputStream.FramesPerSecond, ';'), ''),
                COALESCE(CONCAT('useLocalClockAsRealTime=', OutputStream.UseLocalClockAsRealTime, ';'), ''),
                COALESCE(CONCAT('allowSortsByArrival=', OutputStream.AllowSortsByArrival, ';'), ''),
                COALESCE(CONCAT('ignoreBadTimestamps=', OutputStream.IgnoreBadTimeStamps, ';'), ''),
                COALESCE(CONCAT('timeResolution=', OutputStream.TimeResolution, ';'), ''),
                COALESCE(CONCAT('allowPreemptivePublishing=', OutputStream.AllowPreemptivePublishing, ';'), ''),
                COALESCE(CONCAT('downsamplingMethod=', OutputStream.DownsamplingMethod, ';'), ''),
                COALESCE(CONCAT('dataFormat=', OutputStream.DataFormat, ';'), ''),
                COALESCE(CONCAT('coordinateFormat=', OutputStream.CoordinateFormat, ';'), ''),
                COALESCE(CONCAT('currentScalingValue=', OutputStream.CurrentScalingValue, ';'), ''),
                COALESCE(CONCAT('voltageScalingValue=', OutputStream.VoltageScalingValue, ';'), ''),
                COALESCE(CONCAT('analogScalingValue=', OutputStream.AnalogScalingValue, ';'), ''),
                COALESCE(CONCAT('performTimestampReasonabilityCheck=', OutputStream.PerformTimeReasonabilityCheck, ';'), ''),
                COALESCE(CONCAT('digitalMaskValue=', OutputStream.DigitalMaskValue), '')) AS ConnectionString
            FROM 
                OutputStream
                LEFT OUTER JOIN Runtime 
                    ON OutputStream.ID = Runtime.SourceID 
                    AND Runtime.SourceTable = 'OutputStream'
            WHERE 
                (OutputStream.Enabled <> 0)
            ORDER BY 
                OutputStream.LoadOrder;
        ");
    }
}
