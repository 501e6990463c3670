/*
 * Replays an opening and a closing EVENTS:ALARM row for one event GUID, with a HISTORIAN output
 * adapter that has an empty type name, then checks the archived event and the log.
 */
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

        // The single row takes its start from the value-1 row, its end from the value-0 row and
        // its details from the opening row, since the closing row's details are {}. HISTORIAN is
        // only logged as skipped, and the other adapters still run.
        object?[] row = Assert.Single(host.Query("SELECT EventGuid, Type, StartTime, EndTime, Details FROM EventDetails"));
        Assert.Equal(["9a0e2c52-5c1b-4a52-9a55-2b4f1f0c0001", "oscillation", "2026-01-05 12:00:00.0000000", "2026-01-05 12:01:00.0000000", """{"Frequency": 0.5}"""], row);
        Assert.Contains("[HISTORIAN] skipped", host.Log);
    }
}
