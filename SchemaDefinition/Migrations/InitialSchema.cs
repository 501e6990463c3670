/*
 * Creates the configuration tables in one pass and seeds the signal types. For each of the three
 * custom adapter kinds it adds a table and a view of its enabled rows. No foreign keys are
 * declared: columns ending in ID that name another table are plain integers, so the database does
 * not check them. Down drops the views named in s_views, then the tables in s_tables order, which
 * lists every table Up creates.
 */
using FluentMigrator;
using Gemstone.Data.SchemaMigration;

namespace SchemaDefinition.Migrations;

/// <summary>
/// Creates the base configuration schema that the later migrations build on: only the tables, columns
/// and views that they and the adapters read.
/// </summary>
[SchemaMigration(0, 2025, 08, 01, "Adapters")]
public class InitialSchema : Migration
{
    /// <summary>
    /// Names of the views Down drops, all of them before any table.
    /// </summary>
    private static readonly string[] s_views =
    [
        "PhasorDetail", "PhasorValues", "ActiveMeasurement", "MeasurementDetail", "DeviceDetail",
        "IaonInputAdapter", "IaonActionAdapter", "IaonOutputAdapter", "RuntimeHistorian", "RuntimeDevice", "RuntimeOutputStream",
        "RuntimeOutputStreamDevice", "RuntimeCustomInputAdapter", "RuntimeCustomActionAdapter", "RuntimeCustomOutputAdapter"
    ];

    /// <summary>
    /// Drop order for Down. A table that holds another table's ID comes before that table:
    /// ProviderClaims comes before MatchingClaim and ClaimGroup, Measurement before Device,
    /// Historian and SignalType, and the three OutputStreamDevice child tables before
    /// OutputStreamDevice. Keep that order when adding a table, and list every table Up creates.
    /// </summary>
    private static readonly string[] s_tables =
    [
        "EventDetails", "ProviderClaims", "ClaimGroupClaim", "ClaimGroup", "MatchingClaim", "AuthenticationProvider", "AssignedClaim",
        "OutputStreamMeasurement", "OutputStreamDevicePhasor", "OutputStreamDeviceDigital", "OutputStreamDeviceAnalog", "OutputStreamDevice",
        "OutputStream", "Measurement", "Phasor", "Device", "Historian", "SignalType", "VendorDeviceDetail", "VendorDevice", "Interconnection",
        "Company", "Runtime", "CustomInputAdapter", "CustomActionAdapter", "CustomOutputAdapter"
    ];

    /// <inheritdoc />
    public override void Up()
    {
        // Holds a row ID together with the name of a table as text, so one Runtime row can stand
        // for a row of any table rather than of one fixed table.
        Create.Table("Runtime")
            .WithColumn("ID").AsInt32().PrimaryKey().Identity()
            .WithColumn("SourceID").AsInt32().NotNullable()
            .WithColumn("SourceTable").AsString(200).NotNullable();

        // MapAcronym is capped at 10 characters while Acronym allows 200; all three text columns
        // are required, so inserts must fill each within its limit.
        Create.Table("Company")
            .WithColumn("ID").AsInt32().PrimaryKey().Identity()
            .WithColumn("Acronym").AsString(200).NotNullable()
            .WithColumn("MapAcronym").AsString(10).NotNullable()
            .WithColumn("Name").AsString(200).NotNullable();

        Create.Table("Interconnection")
            .WithColumn("ID").AsInt32().PrimaryKey().Identity()
            .WithColumn("Acronym").AsString(200).NotNullable()
            .WithColumn("Name").AsString(200).NotNullable();

        // Description uses int.MaxValue as its length, which FluentMigrator maps to the largest
        // text type the provider offers.
        Create.Table("VendorDevice")
            .WithColumn("ID").AsInt32().PrimaryKey().Identity()
            .WithColumn("Name").AsString(200).NotNullable()
            .WithColumn("Description").AsString(int.MaxValue).Nullable();

        // This is the only table here whose primary key is not an identity column, so each insert
        // must supply its own ID.
        Create.Table("VendorDeviceDetail")
            .WithColumn("ID").AsInt32().PrimaryKey()
            .WithColumn("VendorAcronym").AsString(200).NotNullable()
            .WithColumn("Name").AsString(200).NotNullable();

        // Acronym allows 4 characters and Suffix 2, which the seeded rows fill exactly, e.g. VPHM
        // and PM; EngineeringUnits is the only nullable column.
        Create.Table("SignalType")
            .WithColumn("ID").AsInt32().PrimaryKey().Identity()
            .WithColumn("Acronym").AsString(4).NotNullable()
            .WithColumn("Name").AsString(200).NotNullable()
            .WithColumn("Suffix").AsString(2).NotNullable()
            .WithColumn("EngineeringUnits").AsString(10).Nullable();

        // Seeds eleven signal types in list order. The tuple's units element is nullable, so types
        // without units, such as DFDT or ALRM, are stored with a null EngineeringUnits.
        foreach ((string acronym, string name, string suffix, string? units) in new[]
        {
            ("IPHM", "Current Magnitude", "PM", "Amps"), ("IPHA", "Current Phase Angle", "PA", "Degrees"),
            ("VPHM", "Voltage Magnitude", "PM", "Volts"), ("VPHA", "Voltage Phase Angle", "PA", "Degrees"),
            ("FREQ", "Frequency", "FQ", "Hz"), ("DFDT", "Frequency Delta (dF/dt)", "DF", null),
            ("ALOG", "Analog Value", "AV", null), ("DIGI", "Digital Value", "DV", null),
            ("CALC", "Calculated Value", "CV", null), ("STAT", "Statistic", "ST", null), ("ALRM", "Alarm", "AL", null)
        })
            Insert.IntoTable("SignalType").Row(new { Acronym = acronym, Name = name, Suffix = suffix, EngineeringUnits = units });

        // Enabled defaults to false here and in every table that has that column, so the
        // RuntimeCustom views below leave out adapter rows inserted without it. ConnectionString
        // is capped at 8000 characters, while AssemblyName and TypeName are unbounded.
        Create.Table("Historian")
            .WithColumn("ID").AsInt32().PrimaryKey().Identity()
            .WithColumn("Acronym").AsString(200).NotNullable()
            .WithColumn("Name").AsString(200).Nullable()
            .WithColumn("AssemblyName").AsString(int.MaxValue).Nullable()
            .WithColumn("TypeName").AsString(int.MaxValue).Nullable()
            .WithColumn("ConnectionString").AsString(8000).Nullable()
            .WithColumn("IsLocal").AsBoolean().NotNullable().WithDefaultValue(true)
            .WithColumn("MeasurementReportingInterval").AsInt32().NotNullable().WithDefaultValue(100000)
            .WithColumn("LoadOrder").AsInt32().NotNullable().WithDefaultValue(0)
            .WithColumn("Enabled").AsBoolean().NotNullable().WithDefaultValue(false);

        // UniqueID, like SignalID and EventGuid below, is 36 characters, the length of a GUID in
        // its hyphenated text form. Latitude and Longitude are decimal(9,6): six decimals and
        // three integer digits, enough for any value from -180 to 180. Every column linking to
        // another table (ParentID, CompanyID, HistorianID, VendorDeviceID, InterconnectionID) may
        // be left null.
        Create.Table("Device")
            .WithColumn("ID").AsInt32().PrimaryKey().Identity()
            .WithColumn("ParentID").AsInt32().Nullable()
            .WithColumn("UniqueID").AsString(36).Nullable()
            .WithColumn("Acronym").AsString(200).NotNullable()
            .WithColumn("Name").AsString(200).Nullable()
            .WithColumn("OriginalSource").AsString(200).Nullable()
            .WithColumn("IsConcentrator").AsBoolean().NotNullable().WithDefaultValue(false)
            .WithColumn("CompanyID").AsInt32().Nullable()
            .WithColumn("HistorianID").AsInt32().Nullable()
            .WithColumn("AccessID").AsInt32().NotNullable().WithDefaultValue(0)
            .WithColumn("VendorDeviceID").AsInt32().Nullable()
            .WithColumn("Longitude").AsDecimal(9, 6).Nullable()
            .WithColumn("Latitude").AsDecimal(9, 6).Nullable()
            .WithColumn("InterconnectionID").AsInt32().Nullable()
            .WithColumn("ConnectionString").AsString(8000).Nullable()
            .WithColumn("Description").AsString(int.MaxValue).Nullable()
            .WithColumn("TimeZone").AsString(200).Nullable()
            .WithColumn("TimeAdjustmentTicks").AsInt64().NotNullable().WithDefaultValue(0)
            .WithColumn("ContactList").AsString(int.MaxValue).Nullable()
            .WithColumn("Subscribed").AsBoolean().NotNullable().WithDefaultValue(false)
            .WithColumn("Internal").AsBoolean().NotNullable().WithDefaultValue(true)
            .WithColumn("LoadOrder").AsInt32().NotNullable().WithDefaultValue(0)
            .WithColumn("Enabled").AsBoolean().NotNullable().WithDefaultValue(false)
            .WithCreatedBy();

        // DeviceID is required here but nullable in Measurement, so every phasor row names a
        // device while a measurement row need not.
        Create.Table("Phasor")
            .WithColumn("ID").AsInt32().PrimaryKey().Identity()
            .WithColumn("DeviceID").AsInt32().NotNullable()
            .WithColumn("Label").AsString(200).NotNullable()
            .WithColumn("Type").AsString(1).NotNullable().WithDefaultValue("V")
            .WithColumn("Phase").AsString(1).NotNullable().WithDefaultValue("+")
            .WithColumn("PrimaryVoltageID").AsInt32().Nullable()
            .WithColumn("SecondaryVoltageID").AsInt32().Nullable()
            .WithColumn("SourceIndex").AsInt32().NotNullable().WithDefaultValue(0)
            .WithColumn("BaseKV").AsInt32().NotNullable().WithDefaultValue(0);

        // The key column is PointID, not ID, and it is generated by identity; SignalID and
        // SignalTypeID are required. Adder and Multiplier default to 0 and 1, the neutral values
        // for adding and multiplying.
        Create.Table("Measurement")
            .WithColumn("PointID").AsInt32().PrimaryKey().Identity()
            .WithColumn("SignalID").AsString(36).NotNullable()
            .WithColumn("HistorianID").AsInt32().Nullable()
            .WithColumn("DeviceID").AsInt32().Nullable()
            .WithColumn("PointTag").AsString(200).NotNullable()
            .WithColumn("AlternateTag").AsString(200).Nullable()
            .WithColumn("AlternateTag2").AsString(200).Nullable()
            .WithColumn("AlternateTag3").AsString(200).Nullable()
            .WithColumn("SignalTypeID").AsInt32().NotNullable()
            .WithColumn("PhasorSourceIndex").AsInt32().Nullable()
            .WithColumn("SignalReference").AsString(200).NotNullable()
            .WithColumn("FramesPerSecond").AsInt32().Nullable()
            .WithColumn("Adder").AsDouble().NotNullable().WithDefaultValue(0.0)
            .WithColumn("Multiplier").AsDouble().NotNullable().WithDefaultValue(1.0)
            .WithColumn("Description").AsString(4000).Nullable()
            .WithColumn("Label").AsString(200).Nullable()
            .WithColumn("Internal").AsBoolean().NotNullable().WithDefaultValue(true)
            .WithColumn("Subscribed").AsBoolean().NotNullable().WithDefaultValue(false)
            .WithColumn("Manual").AsBoolean().NotNullable().WithDefaultValue(false)
            .WithColumn("Enabled").AsBoolean().NotNullable().WithDefaultValue(false)
            .WithCreatedBy();

        // LagTime and LeadTime are decimals with no precision given, so their precision and scale
        // come from the provider's default. DataChannel and CommandChannel use AsString() with no
        // length, so they take the provider's default string size.
        Create.Table("OutputStream")
            .WithColumn("ID").AsInt32().PrimaryKey().Identity()
            .WithColumn("Acronym").AsString(200).NotNullable()
            .WithColumn("Name").AsString(200).Nullable()
            .WithColumn("Type").AsInt32().NotNullable().WithDefaultValue(0)
            .WithColumn("ConnectionString").AsString(8000).Nullable()
            .WithColumn("DataChannel").AsString().Nullable()
            .WithColumn("CommandChannel").AsString().Nullable()
            .WithColumn("IDCode").AsInt32().NotNullable().WithDefaultValue(0)
            .WithColumn("AutoPublishConfigFrame").AsBoolean().NotNullable().WithDefaultValue(false)
            .WithColumn("AutoStartDataChannel").AsBoolean().NotNullable().WithDefaultValue(true)
            .WithColumn("NominalFrequency").AsInt32().NotNullable().WithDefaultValue(60)
            .WithColumn("FramesPerSecond").AsInt32().NotNullable().WithDefaultValue(30)
            .WithColumn("LagTime").AsDecimal().NotNullable().WithDefaultValue(3.0)
            .WithColumn("LeadTime").AsDecimal().NotNullable().WithDefaultValue(1.0)
            .WithColumn("UseLocalClockAsRealTime").AsBoolean().NotNullable().WithDefaultValue(false)
            .WithColumn("AllowSortsByArrival").AsBoolean().NotNullable().WithDefaultValue(true)
            .WithColumn("IgnoreBadTimeStamps").AsBoolean().NotNullable().WithDefaultValue(false)
            .WithColumn("TimeResolution").AsInt32().NotNullable().WithDefaultValue(330000)
            .WithColumn("AllowPreemptivePublishing").AsBoolean().NotNullable().WithDefaultValue(true)
            .WithColumn("PerformTimeReasonabilityCheck").AsBoolean().NotNullable().WithDefaultValue(true)
            .WithColumn("DownsamplingMethod").AsString(15).NotNullable().WithDefaultValue("LastReceived")
            .WithColumn("DataFormat").AsString(15).NotNullable().WithDefaultValue("FloatingPoint")
            .WithColumn("CoordinateFormat").AsString(15).NotNullable().WithDefaultValue("Polar")
            .WithColumn("CurrentScalingValue").AsInt32().NotNullable().WithDefaultValue(2423)
            .WithColumn("VoltageScalingValue").AsInt32().NotNullable().WithDefaultValue(2725785)
            .WithColumn("AnalogScalingValue").AsInt32().NotNullable().WithDefaultValue(1373291)
            .WithColumn("DigitalMaskValue").AsInt32().NotNullable().WithDefaultValue(-65536)
            .WithColumn("LoadOrder").AsInt32().NotNullable().WithDefaultValue(0)
            .WithColumn("Enabled").AsBoolean().NotNullable().WithDefaultValue(false);

        // AdapterID is a required plain integer with no declared link. BpaAcronym allows 4
        // characters and, like the four format columns, may be null.
        Create.Table("OutputStreamDevice")
            .WithColumn("ID").AsInt32().PrimaryKey().Identity()
            .WithColumn("AdapterID").AsInt32().NotNullable()
            .WithColumn("IDCode").AsInt32().NotNullable().WithDefaultValue(0)
            .WithColumn("Acronym").AsString(200).NotNullable()
            .WithColumn("BpaAcronym").AsString(4).Nullable()
            .WithColumn("Name").AsString(200).NotNullable()
            .WithColumn("PhasorDataFormat").AsString(15).Nullable()
            .WithColumn("FrequencyDataFormat").AsString(15).Nullable()
            .WithColumn("AnalogDataFormat").AsString(15).Nullable()
            .WithColumn("CoordinateFormat").AsString(15).Nullable()
            .WithColumn("LoadOrder").AsInt32().NotNullable().WithDefaultValue(0)
            .WithColumn("Enabled").AsBoolean().NotNullable().WithDefaultValue(false);

        // The analog, digital and phasor tables share one column set, so a change here applies to
        // all three.
        foreach (string table in new[] { "OutputStreamDeviceAnalog", "OutputStreamDeviceDigital", "OutputStreamDevicePhasor" })
            Create.Table(table)
                .WithColumn("ID").AsInt32().PrimaryKey().Identity()
                .WithColumn("OutputStreamDeviceID").AsInt32().NotNullable()
                .WithColumn("Label").AsString(200).NotNullable()
                .WithColumn("LoadOrder").AsInt32().NotNullable().WithDefaultValue(0);

        // AdapterID is declared ahead of the identity ID column, which only affects column order;
        // PointID and SignalReference are required.
        Create.Table("OutputStreamMeasurement")
            .WithColumn("AdapterID").AsInt32().NotNullable()
            .WithColumn("ID").AsInt32().PrimaryKey().Identity()
            .WithColumn("HistorianID").AsInt32().Nullable()
            .WithColumn("PointID").AsInt32().NotNullable()
            .WithColumn("SignalReference").AsString(200).NotNullable()
            .WithCreatedBy();

        Create.Table("AssignedClaim")
            .WithColumn("ID").AsInt32().PrimaryKey().Identity()
            .WithColumn("Type").AsString(200).NotNullable()
            .WithColumn("Value").AsString(200).NotNullable()
            .WithColumn("Description").AsString(int.MaxValue).Nullable();

        Create.Table("AuthenticationProvider")
            .WithColumn("ID").AsInt32().PrimaryKey().Identity()
            .WithColumn("ProviderIdentity").AsString(200).NotNullable()
            .WithColumn("Name").AsString(200).NotNullable()
            .WithColumn("Enabled").AsBoolean().NotNullable().WithDefaultValue(false);

        Create.Table("MatchingClaim")
            .WithColumn("ID").AsInt32().PrimaryKey().Identity()
            .WithColumn("AuthenticationProviderID").AsInt32().NotNullable()
            .WithColumn("Type").AsString(200).NotNullable()
            .WithColumn("Value").AsString(200).NotNullable()
            .WithColumn("SourceType").AsString(200).Nullable()
            .WithColumn("DisplayText").AsString(200).Nullable();

        Create.Table("ClaimGroup")
            .WithColumn("ID").AsInt32().PrimaryKey().Identity()
            .WithColumn("Name").AsString(200).NotNullable();

        // Holds only an ID and two required IDs, pairing one ClaimGroup row with one AssignedClaim
        // row; no unique index is declared, so the same pair may be stored more than once.
        Create.Table("ClaimGroupClaim")
            .WithColumn("ID").AsInt32().PrimaryKey().Identity()
            .WithColumn("ClaimGroupID").AsInt32().NotNullable()
            .WithColumn("AssignedClaimID").AsInt32().NotNullable();

        // Has the same shape as ClaimGroupClaim, pairing a MatchingClaimID with a ClaimGroupID.
        Create.Table("ProviderClaims")
            .WithColumn("ID").AsInt32().PrimaryKey().Identity()
            .WithColumn("MatchingClaimID").AsInt32().NotNullable()
            .WithColumn("ClaimGroupID").AsInt32().NotNullable();

        // Each pass creates one adapter table and then its runtime view, so every view is created
        // after the table it reads from.
        foreach (string kind in new[] { "Input", "Action", "Output" })
        {
            Create.Table($"Custom{kind}Adapter")
                .WithColumn("ID").AsInt32().PrimaryKey().Identity()
                .WithColumn("AdapterName").AsString(200).NotNullable()
                .WithColumn("AssemblyName").AsString(int.MaxValue).NotNullable()
                .WithColumn("TypeName").AsString(int.MaxValue).NotNullable()
                .WithColumn("ConnectionString").AsString(int.MaxValue).Nullable()
                .WithColumn("LoadOrder").AsInt32().NotNullable().WithDefaultValue(0)
                .WithColumn("Enabled").AsBoolean().NotNullable().WithDefaultValue(false);

            // The view keeps rows whose Enabled is not 0 and returns them ordered by LoadOrder.
            // Its text begins at the column list, with no SELECT keyword, and is passed to AddView
            // as it stands.
            this.AddView($"RuntimeCustom{kind}Adapter", $@"
                    ID, AdapterName, AssemblyName, TypeName, ConnectionString
                FROM Custom{kind}Adapter
                WHERE Enabled <> 0
                ORDER BY LoadOrder");
        }

        // EventGuid is a 36-character string with an index, so events can be looked up by their
        // GUID. StartTime is required while EndTime may be null, and Details has no length limit.
        Create.Table("EventDetails")
            .WithColumn("ID").AsInt32().PrimaryKey().Identity()
            .WithColumn("EventGuid").AsString(36).NotNullable().Indexed()
            .WithColumn("Type").AsString(200).NotNullable()
            .WithColumn("StartTime").AsDateTime().NotNullable()
            .WithColumn("EndTime").AsDateTime().Nullable()
            .WithColumn("Details").AsString(int.MaxValue).Nullable();
    }

    /// <inheritdoc />
    public override void Down()
    {
        // Views go first, so no view is left reading from a table that has already been dropped.
        foreach (string view in s_views)
            Execute.DeleteView(view);

        // Tables go in s_tables order, so each table holding another table's ID is removed before
        // the table it names.
        foreach (string table in s_tables)
            Delete.Table(table);
    }
}
