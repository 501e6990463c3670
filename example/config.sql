-- Example configuration: load into example/config.db after the first start has migrated it.
INSERT INTO Historian(Acronym, Name, Enabled) VALUES ('PPA', 'Primary archive', 0);

-- Events from sources outside this program, replayed from example/events.csv.
INSERT INTO Measurement(SignalID, HistorianID, PointTag, SignalTypeID, SignalReference, Enabled) VALUES
    ('e0000000-0000-0000-0000-000000000001', 1, 'EVENTS:ALARM', (SELECT ID FROM SignalType WHERE Acronym = 'ALRM'), 'EVENTS-AL1', 1);

INSERT INTO CustomInputAdapter(AdapterName, AssemblyName, TypeName, ConnectionString, Enabled) VALUES
    ('EVENTS', 'Framework.dll', 'Devices.ReplayInputAdapter', 'FileName=example/events.csv', 1);

INSERT INTO CustomOutputAdapter(AdapterName, AssemblyName, TypeName, ConnectionString, Enabled) VALUES
    ('EVENTARCHIVE', 'Framework.dll', 'Devices.EventsArchiveAdapter', '', 1);
