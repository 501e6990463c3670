using System.ComponentModel;
using System.Data;
using Gemstone;
using Gemstone.Timeseries;
using Gemstone.Timeseries.Adapters;

namespace Tests.Host;

public class AdapterHostTests
{
    [Fact]
    public void ReplayedAlarmIsArchivedAsAnEvent()
    {
        using TestHost host = new();
        string events = host.WriteFile("events.csv", """
            2026-01-05T12:00:00Z,EVENTS:ALARM,1,9a0e2c52-5c1b-4a52-9a55-2b4f1f0c0001,oscillation,{"Frequency": 0.5}
            2026-01-05T12:01:00Z,EVENTS:ALARM,0,9a0e2c52-5c1b-4a52-9a55-2b4f1f0c0001,oscillation,{}
            """);
        host.Execute($"""
            INSERT INTO Measurement(SignalID, PointTag, SignalTypeID, SignalReference, Enabled) VALUES ('e0000000-0000-0000-0000-000000000001', 'EVENTS:ALARM', 11, 'EVENTS-AL1', 1);
            INSERT INTO CustomInputAdapter(AdapterName, AssemblyName, TypeName, ConnectionString, Enabled) VALUES ('EVENTS', 'Framework.dll', 'Devices.ReplayInputAdapter', 'FileName={events}', 1);
            INSERT INTO CustomOutputAdapter(AdapterName, AssemblyName, TypeName, ConnectionString, Enabled) VALUES ('ARCHIVE', 'Framework.dll', 'Devices.EventsArchiveAdapter', '', 1);
            INSERT INTO CustomOutputAdapter(AdapterName, AssemblyName, TypeName, ConnectionString, Enabled) VALUES ('HISTORIAN', 'HistorianAdapters.dll', '', '', 1);
            """);

        host.Run();

        object?[] row = Assert.Single(host.Query("SELECT EventGuid, Type, StartTime, EndTime, Details FROM EventDetails"));
        Assert.Equal(["9a0e2c52-5c1b-4a52-9a55-2b4f1f0c0001", "oscillation", "2026-01-05 12:00:00.0000000", "2026-01-05 12:01:00.0000000", """{"Frequency": 0.5}"""], row);
        Assert.Contains("[HISTORIAN] skipped", host.Log);
    }

    private class FrameRecorder : CalculatedMeasurementBase
    {
        [ConnectionStringParameter]
        [DefaultValue(0.25D)]
        public double Threshold { get; set; }

        [ConnectionStringParameter]
        [DefaultValue("none")]
        public string Label { get; set; } = "";

        public List<(long timestamp, int count, int index)> Frames { get; } = [];

        protected override void PublishFrame(IFrame frame, int index) => Frames.Add((frame.Timestamp, frame.Measurements.Count, index));
    }

    private static DataSet Metadata()
    {
        DataTable table = new("ActiveMeasurements");
        table.Columns.Add("ID");
        table.Columns.Add("SignalID");
        table.Columns.Add("PointTag");
        table.Columns.Add("SignalType");

        for (int i = 1; i <= 3; i++)
        {
            Guid signalID = Guid.NewGuid();
            MeasurementKey.CreateOrUpdate(signalID, "TEST", (ulong)i, $"PMU{i}:FREQ");
            table.Rows.Add($"TEST:{i}", signalID.ToString(), $"PMU{i}:FREQ", i == 3 ? "VPHM" : "FREQ");
        }

        DataSet dataSet = new();
        dataSet.Tables.Add(table);
        return dataSet;
    }

    [Fact]
    public void InputKeysParseFromFilterListAndPointTag()
    {
        DataSet metadata = Metadata();

        Assert.Equal(["TEST:1", "TEST:2"], AdapterBase.ParseInputMeasurementKeys(metadata, true, "FILTER ActiveMeasurements WHERE SignalType = 'FREQ' ORDER BY ID").Select(key => key.ToString()));
        Assert.Equal(["TEST:3", "TEST:1"], AdapterBase.ParseInputMeasurementKeys(metadata, true, "TEST:3; PMU1:FREQ").Select(key => key.ToString()));
        Assert.Throws<InvalidOperationException>(() => AdapterBase.ParseInputMeasurementKeys(metadata, true, "PMU9:FREQ"));
    }

    [Fact]
    public void ParametersComeFromSettingsOrDefaults()
    {
        FrameRecorder adapter = new() { DataSource = Metadata(), ConnectionString = "threshold=1.5; inputMeasurementKeys={TEST:1;TEST:3}" };
        adapter.Initialize();

        Assert.Equal((1.5, "none", 30), (adapter.Threshold, adapter.Label, adapter.FramesPerSecond));
        Assert.Equal([Gemstone.Numeric.EE.SignalType.FREQ, Gemstone.Numeric.EE.SignalType.VPHM], adapter.InputMeasurementKeyTypes);
    }

    [Fact]
    public void FramesArePublishedOnceInTimeOrder()
    {
        FrameRecorder adapter = new() { DataSource = Metadata(), ConnectionString = "inputMeasurementKeys={TEST:1;TEST:2}" };
        adapter.Initialize();
        long second = new DateTime(2026, 1, 5, 12, 0, 0, DateTimeKind.Utc).Ticks, frame = Ticks.PerSecond / 30;
        MeasurementKey one = MeasurementKey.LookUpBySource("TEST:1")!, two = MeasurementKey.LookUpBySource("TEST:2")!, three = MeasurementKey.LookUpBySource("TEST:3")!;
        IMeasurement At(MeasurementKey key, long ticks) => new Measurement { Metadata = key.Metadata, Timestamp = ticks, Value = 60 };

        adapter.QueueMeasurementsForProcessing([At(one, second + frame), At(one, second), At(two, second), At(three, second)]);
        adapter.QueueMeasurementsForProcessing([At(two, second + frame), At(one, second + 2 * frame)]);
        adapter.QueueMeasurementsForProcessing([At(two, second)]);
        adapter.Stop();

        Assert.Equal([(second, 2, 0), (second + frame, 2, 1), (second + 2 * frame, 1, 2)], adapter.Frames);
    }
}
