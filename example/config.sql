-- Example configuration: load into example/config.db after the first start has migrated it.
INSERT INTO Historian(Acronym, Name, Enabled) VALUES ('PPA', 'Primary archive', 0);

-- Events from sources outside this program, replayed from example/events.csv.
INSERT INTO Measurement(SignalID, HistorianID, PointTag, SignalTypeID, SignalReference, Enabled) VALUES
    ('e0000000-0000-0000-0000-000000000001', 1, 'EVENTS:ALARM', (SELECT ID FROM SignalType WHERE Acronym = 'ALRM'), 'EVENTS-AL1', 1);

INSERT INTO CustomInputAdapter(AdapterName, AssemblyName, TypeName, ConnectionString, Enabled) VALUES
    ('EVENTS', 'Framework.dll', 'Devices.ReplayInputAdapter', 'FileName=example/events.csv', 1);

INSERT INTO CustomOutputAdapter(AdapterName, AssemblyName, TypeName, ConnectionString, Enabled) VALUES
    ('EVENTARCHIVE', 'Framework.dll', 'Devices.EventsArchiveAdapter', '', 1);

-- Islanding detection: five PMUs at 30 frames per second, replayed from example/islanding.csv.
INSERT INTO Device(Acronym, Name, Latitude, Longitude, Enabled) VALUES
    ('ISL1', 'Islanding PMU 1', 35.05, -85.31, 1), ('ISL2', 'Islanding PMU 2', 35.96, -83.92, 1), ('ISL3', 'Islanding PMU 3', 36.16, -86.78, 1),
    ('ISL4', 'Islanding PMU 4', 35.15, -90.05, 1), ('ISL5', 'Islanding PMU 5', 34.73, -86.59, 1);
INSERT INTO Phasor(DeviceID, Label, Type, SourceIndex) SELECT ID, Acronym || ' Bus V', 'V', 1 FROM Device WHERE Acronym LIKE 'ISL%';
INSERT INTO Measurement(SignalID, HistorianID, DeviceID, PointTag, SignalTypeID, PhasorSourceIndex, SignalReference, Enabled)
    SELECT lower(hex(randomblob(4)) || '-' || hex(randomblob(2)) || '-4' || substr(hex(randomblob(2)), 2) || '-a' || substr(hex(randomblob(2)), 2) || '-' || hex(randomblob(6))),
        1, Device.ID, Device.Acronym || ':' || SignalType.Acronym, SignalType.ID, CASE WHEN SignalType.Acronym LIKE 'VPH_' THEN 1 END, Device.Acronym || '-' || SignalType.Suffix, 1
    FROM Device, SignalType WHERE Device.Acronym LIKE 'ISL%' AND SignalType.Acronym IN ('VPHM', 'VPHA', 'FREQ');
INSERT INTO Measurement(SignalID, HistorianID, PointTag, SignalTypeID, SignalReference, Enabled) VALUES
    ('e0000000-0000-0000-0000-000000000002', 1, 'ISLANDING:ALARM', (SELECT ID FROM SignalType WHERE Acronym = 'ALRM'), 'ISLANDING-AL1', 1);

INSERT INTO CustomInputAdapter(AdapterName, AssemblyName, TypeName, ConnectionString, Enabled) VALUES
    ('ISLPMUS', 'Framework.dll', 'Devices.ReplayInputAdapter', 'FileName=example/islanding.csv', 1);
INSERT INTO CustomActionAdapter(AdapterName, AssemblyName, TypeName, ConnectionString, Enabled) VALUES
    ('ISLANDING', 'IslandingAdapter.dll', 'IslandingAdapter.IslandingDetection', 'Voltages={FILTER PhasorValues WHERE Device LIKE ''ISL%''}; OutputMeasurements=ISLANDING:ALARM', 1);

-- Oscillation detection: a device with a current and a voltage phasor and a frequency at 30 frames
-- per second, replayed from example/oscillation.csv.
INSERT INTO Device(Acronym, Name, Latitude, Longitude, Enabled) VALUES ('OSC1', 'Oscillation Station', 35.37, -84.99, 1);
INSERT INTO Phasor(DeviceID, Label, Type, SourceIndex) VALUES
    ((SELECT ID FROM Device WHERE Acronym = 'OSC1'), 'Line 1 I', 'I', 1), ((SELECT ID FROM Device WHERE Acronym = 'OSC1'), 'Bus 1 V', 'V', 2);
INSERT INTO Measurement(SignalID, HistorianID, DeviceID, PointTag, SignalTypeID, PhasorSourceIndex, SignalReference, Enabled)
    SELECT lower(hex(randomblob(4)) || '-' || hex(randomblob(2)) || '-4' || substr(hex(randomblob(2)), 2) || '-a' || substr(hex(randomblob(2)), 2) || '-' || hex(randomblob(6))),
        1, Device.ID, Device.Acronym || ':' || SignalType.Acronym, SignalType.ID, CASE WHEN SignalType.Acronym LIKE 'IPH_' THEN 1 WHEN SignalType.Acronym LIKE 'VPH_' THEN 2 END, Device.Acronym || '-' || SignalType.Suffix, 1
    FROM Device, SignalType WHERE Device.Acronym = 'OSC1' AND SignalType.Acronym IN ('IPHM', 'IPHA', 'VPHM', 'VPHA', 'FREQ');
INSERT INTO Measurement(SignalID, HistorianID, PointTag, SignalTypeID, SignalReference, Enabled) VALUES
    ('e0000000-0000-0000-0000-000000000003', 1, 'OSCILLATION:ALARM', (SELECT ID FROM SignalType WHERE Acronym = 'ALRM'), 'OSCILLATION-AL1', 1);

INSERT INTO CustomInputAdapter(AdapterName, AssemblyName, TypeName, ConnectionString, Enabled) VALUES
    ('OSCPMUS', 'Framework.dll', 'Devices.ReplayInputAdapter', 'FileName=example/oscillation.csv', 1);
INSERT INTO CustomActionAdapter(AdapterName, AssemblyName, TypeName, ConnectionString, Enabled) VALUES
    ('OSCILLATION', 'OscillationDetection.dll', 'OscillationDetection.OscillationDetection',
     'InputMeasurementKeys={FILTER ActiveMeasurements WHERE Device = ''OSC1''}; OutputMeasurements=OSCILLATION:ALARM; SubBandOscillationFrequency=0.2,1; SubBandOscillationMagnitudeThreshold=1,0.5; SubBandOscillationDurationThreshold=20; ReportFolder=example/reports', 1);

-- The RPC bridge: the remote adapter host (a stand-in) listens on port 7175 of this machine, the
-- subscriber proxy connects to it, and the PI buffer adapter registers with it; the PI archive is
-- example/pi-archive.csv.
INSERT INTO CustomActionAdapter(AdapterName, AssemblyName, TypeName, ConnectionString, Enabled) VALUES
    ('PROXYHOST', 'ProxyHost.dll', 'ProxyHost.RemoteProxyHost', 'port=7175', 1);
INSERT INTO CustomInputAdapter(AdapterName, AssemblyName, TypeName, ConnectionString, Enabled) VALUES
    ('PROXY', 'GemstoneProxyAdapters.dll', 'GemstoneProxyAdapters.STTPSubscriberProxy', 'server=127.0.0.1:7175; RPCTimeout=30', 1),
    ('PI', 'PIAdapters.dll', 'PIAdapters.PIBufferAdapter', 'ServerName=example/pi-archive.csv', 1);

-- Oscillation source location: a DEF computation and a DEF identification (from the upstream
-- adapters that are not part of this program, replayed from example/events.csv) drive the SCADA
-- computation (PI data through the bridge), the EMS alarm message and the DEF e-mail, which goes to
-- an SMTP server on port 2525 of this machine.
INSERT INTO Measurement(SignalID, HistorianID, PointTag, SignalTypeID, SignalReference, Enabled) VALUES
    ('e0000000-0000-0000-0000-000000000004', 1, 'DEF:COMPUTATION', (SELECT ID FROM SignalType WHERE Acronym = 'ALRM'), 'DEF-AL1', 1),
    ('e0000000-0000-0000-0000-000000000005', 1, 'DEF:IDENTIFICATION', (SELECT ID FROM SignalType WHERE Acronym = 'ALRM'), 'DEF-AL2', 1),
    ('e0000000-0000-0000-0000-000000000006', 1, 'SCADA:ALARM', (SELECT ID FROM SignalType WHERE Acronym = 'ALRM'), 'SCADA-AL1', 1);

INSERT INTO CustomActionAdapter(AdapterName, AssemblyName, TypeName, ConnectionString, Enabled) VALUES
    ('SCADA', 'OscillationSourceLocationAdapters.dll', 'OscillationSourceLocationAdapters.SCADAComputationAdapter',
     'InputMeasurementKeys=DEF:COMPUTATION; OutputMeasurements=SCADA:ALARM; SCADAMappingFile=example/scada-mapping.csv; ClassificationFile=example/classification.csv; ReportFolder=example/reports/scada', 1),
    ('EMS', 'OscillationSourceLocationAdapters.dll', 'OscillationSourceLocationAdapters.EMSAlarmMsgAdapter',
     'InputMeasurementKeys=DEF:IDENTIFICATION; OutputDirectory=example/reports/ems', 1),
    ('DEFEMAIL', 'OscillationSourceLocationAdapters.dll', 'OscillationSourceLocationAdapters.DEFEmailAdapter',
     'InputMeasurementKeys=DEF:IDENTIFICATION; OutputDirectory=example/reports/def; SmtpServer=127.0.0.1:2525; From=osl@example.com; ToRecipients=operator@example.com', 1);
