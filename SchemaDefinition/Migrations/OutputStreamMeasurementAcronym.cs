/*
 * Replaces the OutputStreamMeasurement view, which gives each output stream measurement a
 * SignalReference label built from an acronym, a signal type suffix and an optional position
 * number. Up and Down follow the same steps: drop the current view, then recreate it from the full
 * query text. The two query texts differ only in which joined table supplies the acronym. Each
 * query joins the output stream measurement list to its output device, the measurement, the
 * measurement's Device and the signal type, then left-joins a numbered list of analog, digital and
 * phasor entries to find the position.
 */
using FluentMigrator;
using Gemstone.Data;
using Gemstone.Data.SchemaMigration;

namespace SchemaDefinition.Migrations;

/// <summary>
///  Update the OutputStreamMeasurement view:
///     Build the SignalReference expression from OSD.Acronym (output stream device) instead of D.Acronym (source device).
/// </summary>
[SchemaMigration(0, 2026, 7, 8, "Alex Example")]
public class OutputStreamMeasurementAcronym : Migration
{
    /// <summary>
    /// Rolls back to the earlier definition, where the label's acronym comes from the Device row
    /// reached through the measurement's DeviceID.
    /// </summary>
    public override void Down()
    {
        // A view of the same name cannot be created while the old one still exists, so the drop
        // must run first in both directions.
        Execute.DeleteView("OutputStreamMeasurement");

        // Apart from D.Acronym in the SignalReference column, this text matches Up line for line,
        // so rolling back changes only which acronym starts the label.
        this.AddView("OutputStreamMeasurement", """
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
        """);
    }

    /// <summary>
    /// The Device join stays even though the label no longer reads D.Acronym, so the inner join
    /// still drops rows whose measurement has no matching Device row.
    /// </summary>
    public override void Up()
    {
        Execute.DeleteView("OutputStreamMeasurement");

        // Each branch of the Matched subquery numbers its own table's rows per output stream
        // device by LoadOrder. Analogs, digitals, phasor magnitudes and phasor angles therefore
        // each count from 1 separately, and a phasor's magnitude and angle share a number. For
        // example, the second phasor of output device ABC with suffix PA gets IndexNo 2 and the
        // label ABC-PA2. A measurement in none of those lists gets a NULL IndexNo, which COALESCE
        // turns into an empty string, giving ABC-PA.
        this.AddView("OutputStreamMeasurement", """
            M.HistorianID             AS HistorianID,
                M.PointID                 AS PointID,
                M.PointTag                AS PointTag,
                M.SignalID                AS SignalID,
                OSD.AdapterID             AS AdapterID,
                OSDM.OutputStreamDeviceID AS OutputStreamDeviceID,
                CONCAT(OSD.Acronym, '-', ST.Suffix, COALESCE(CAST(Matched.IndexNo AS VARCHAR(10)), '')) AS SignalReference,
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
        """);
    }
}
