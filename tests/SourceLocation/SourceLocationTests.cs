/*
 * Runs the source-location adapters end to end through TestHost. Each test writes event lines and
 * archive CSVs into the host folder, runs the host, and checks alarms, EventDetails rows, report
 * files and a captured SMTP mail. The payload builders chain by ID: a computation names its
 * oscillation, and an identification names its computation. Two more tests call the data-cleaning
 * routines directly.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using GemstoneProxyAdapters;
using Newtonsoft.Json;
using OscillationDetection;
using OscillationSourceLocationAdapters.Functions;
using OscillationSourceLocationAdapters.Model;
using Tests.Bridge;

namespace Tests.SourceLocation;

public class SourceLocationTests
{
    /// <summary>
    /// Every event time and expected file name below is an offset from this instant.
    /// </summary>
    private static readonly DateTime s_start = new(2026, 1, 5, 12, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// One CSV line: time, key, value, ID, type, then the details as JSON; the invariant culture
    /// keeps a dot as the decimal separator.
    /// </summary>
    private static string Event(int seconds, string key, double value, Guid id, string type, object details) =>
        string.Create(CultureInfo.InvariantCulture, $"{s_start.AddSeconds(seconds):O},{key},{value},{id},{type},{JsonConvert.SerializeObject(details)}");

    /// <summary>
    /// All alarms share this 0.1 Hz payload starting at s_start.
    /// </summary>
    private static OscillationAlarm Oscillation() => new() { Frequency = 0.1, AlarmTime = s_start, DeviceLabel = "Station A", PhasorLabel = "Line 1" };

    /// <summary>
    /// PMagDesc's 40 on STA_A LINE_1 is the figure the EMS message shows as 40MW.
    /// </summary>
    private static ComputationDetails Computation(Guid oscillation) => new()
    {
        OscillationID = oscillation,
        AlarmTime = s_start,
        StudyIntervalEnd = 120,
        Frequency = 0.1,
        TrippingStatus = DataStatus.BadData,
        LineNames = [new EMSName { Substation = "STA_A", Line = "LINE_1" }],
        PMagDesc = [new MagnitudeInfo { Substation = "STA_A", Line = "LINE_1", Magnitude = 40 }],
        QMagDesc = [new MagnitudeInfo { Substation = "STA_B", Line = "LINE_2", Magnitude = 25 }],
        SpectraPeaks = new SpectraPeaks { Frequency_Hz = [0.1], Energy_pu = [1.0] },
        CDEF_DECurve = [0.8], CDEF_DECurvePF = [0.5], CDEF_DECurveQV = [0.1], CDEF_DECurveQF = [0.1], CDEF_DECurvePV = [0.1]
    };

    /// <summary>
    /// The minute offset sets AlarmTime; the EMS tests rely on it to give each identification its
    /// own file name, e.g. minute 1 gives OscillationAlarm_20260105_120100.
    /// </summary>
    private static IdentificationDetails Identification(Guid computation, int minute) => new()
    {
        ComputationID = computation,
        AlarmTime = s_start.AddMinutes(minute),
        Frequency = 0.1,
        Rank_CDEF = new RankDetails { Probability = 0.87, Area = "AREA1", Station = "STA_A", Unit = "UNIT_A", NumberOfSubstations = 1 }
    };

    [Fact]
    public void SCADAComputationRanksTheSwingingUnits()
    {
        using TestHost host = new();
        BridgeTests.LoadBridge(host, "EVENTS", "SCADA", "EVENTARCHIVE");
        // The SCADA adapter is expected to read the mapping and classification files from the host
        // folder.
        File.Copy(TestHost.ExampleFile("scada-mapping.csv"), Path.Combine(host.Folder, "scada-mapping.csv"));
        File.Copy(TestHost.ExampleFile("classification.csv"), Path.Combine(host.Folder, "classification.csv"));

        StringBuilder archive = new();

        // One sample per second, from 90 s before the alarm to 150 s after it: 241 rows per tag.
        for (int t = -90; t <= 150; t++)
        {
            // 0.1 Hz matches the computation's frequency and gives a 10 s period.
            double swing = Math.Sin(2.0D * Math.PI * 0.1D * t);
            string time = s_start.AddSeconds(t).ToString("O");

            // Only UNIT_A's MW and UNIT_B's MVAR swing; UNIT_C stays flat.
            foreach ((string tag, double value) in new[] { ("UNIT_A.MW", 200 + 20 * swing), ("UNIT_A.MVAR", 40.0), ("UNIT_B.MW", 150.0), ("UNIT_B.MVAR", 80 + 15 * swing), ("UNIT_C.MW", 30.0), ("UNIT_C.MVAR", 10.0) })
                archive.AppendLine(CultureInfo.InvariantCulture, $"{tag},{time},{value}");
        }

        host.WriteFile("pi-archive.csv", archive.ToString());
        // A single computation event at 300 s, pointing at an oscillation ID that no other event
        // carries.
        host.WriteFile("events.csv", Event(300, "DEF:COMPUTATION", 1, Guid.NewGuid(), "DEFComputation", Computation(Guid.NewGuid())));

        string[] alarms = host.Run().Split('\n', StringSplitOptions.RemoveEmptyEntries);

        Assert.Equal(2, alarms.Length);
        Assert.All(alarms, alarm => Assert.Contains(" 1 alarm ", alarm));
        // Each of the two alarms is expected to leave one DEFSCADAIdentification row.
        Assert.Equal(2, host.Query("SELECT * FROM EventDetails WHERE Type = 'DEFSCADAIdentification'").Count);

        string[] report = File.ReadAllLines(Assert.Single(Directory.GetFiles(Path.Combine(host.Folder, "reports", "scada"))));
        // UNIT_A tops the ranking with a score of 1 on the MW side and 0 on the MVAR side.
        Assert.Equal("1,STA_A,UNIT_A,1.000,0.000", report[2]);
        Assert.StartsWith("2,STA_B,UNIT_B,0.000,0.", report[3]);
        // The flat UNIT_C is expected not to appear at all.
        Assert.DoesNotContain(report, line => line.Contains("STA_C"));

        // Above a threshold of 100 only MW columns stay, and the MVAR side ranks no unit.
        host.Execute("UPDATE CustomActionAdapter SET ConnectionString = ConnectionString || '; MWThreshold=100' WHERE AdapterName = 'SCADA'");
        // s_proxy is static, so it would otherwise carry over from the first run in this process;
        // setting it to null makes the second run start without it.
        typeof(ProxyAdapterRemoteCalls).GetField("s_proxy", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);
        Assert.Equal(2, host.Run().Split('\n', StringSplitOptions.RemoveEmptyEntries).Length);
        report = File.ReadAllLines(Assert.Single(Directory.GetFiles(Path.Combine(host.Folder, "reports", "scada"))));
        Assert.Equal("1,STA_A,UNIT_A,1.000,0.000", report[2]);
    }

    [Fact]
    public void EMSAlarmMessageTellsOngoingFromCeased()
    {
        using TestHost host = new();
        host.LoadExample("EVENTS", "EMS", "EVENTARCHIVE");
        Guid ended = Guid.NewGuid(), ongoing = Guid.NewGuid(), computation1 = Guid.NewGuid(), computation2 = Guid.NewGuid();

        // The ended alarm is raised at 0 s and cleared at 60 s. The ongoing alarm is raised at 90
        // s and never cleared. Each computation points at one alarm, and each identification at
        // one computation.
        host.WriteFile("events.csv", string.Join('\n',
            Event(0, "EVENTS:ALARM", 1, ended, "oscillation", Oscillation()),
            Event(60, "EVENTS:ALARM", 0, ended, "oscillation", Oscillation()),
            Event(90, "EVENTS:ALARM", 1, ongoing, "oscillation", Oscillation()),
            Event(300, "DEF:COMPUTATION", 1, computation1, "DEFComputation", Computation(ended)),
            Event(310, "DEF:COMPUTATION", 1, computation2, "DEFComputation", Computation(ongoing)),
            Event(360, "DEF:IDENTIFICATION", 1, Guid.NewGuid(), "DEFIdentification", Identification(computation1, 1)),
            Event(370, "DEF:IDENTIFICATION", 1, Guid.NewGuid(), "DEFIdentification", Identification(computation2, 2))));

        host.Run();

        string folder = Path.Combine(host.Folder, "reports", "ems");
        // The message time is s_start in the current culture, taken from AlarmTime, not from the
        // identification minute.
        string time = s_start.ToString(CultureInfo.CurrentCulture);
        // 40MW and STA_A@LINE_1 come from the computation, 0.100Hz from its frequency, and Source
        // from Rank_CDEF.
        Assert.Equal($"OSL {time} 40MW 0.100Hz STA_A@LINE_1; Source:AREA1,STA_A,UNIT_A; Ceased", File.ReadAllText(Path.Combine(folder, "OscillationAlarm_20260105_120100")));
        Assert.Equal($"OSL {time} 40MW 0.100Hz STA_A@LINE_1; Source:AREA1,STA_A,UNIT_A; Ongoing", File.ReadAllText(Path.Combine(folder, "OscillationAlarm_20260105_120200")));
    }

    /// <summary>
    /// Accepts one SMTP session on <paramref name="listener"/> and returns the message it carried.
    /// </summary>
    private static async Task<string> ReceiveMail(TcpListener listener)
    {
        using TcpClient client = await listener.AcceptTcpClientAsync();
        using NetworkStream stream = client.GetStream();
        using StreamReader reader = new(stream);
        using StreamWriter writer = new(stream) { AutoFlush = true, NewLine = "\r\n" };
        StringBuilder message = new();
        bool data = false;

        // SMTP clients wait for the 220 greeting before sending any command.
        await writer.WriteLineAsync("220 test");

        // Reading ends when the client closes the stream or sends QUIT.
        while (await reader.ReadLineAsync() is { } line)
        {
            if (data)
            {
                // A lone "." ends the message body; it is appended together with the body lines.
                data = line != ".";
                message.AppendLine(line);

                // 250 acknowledges the finished message.
                if (!data)
                    await writer.WriteLineAsync("250 OK");
            }
            else if (line.StartsWith("DATA"))
            {
                data = true;
                // 354 invites the message body.
                await writer.WriteLineAsync("354 Send");
            }
            else if (line.StartsWith("QUIT"))
            {
                await writer.WriteLineAsync("221 Bye");
                break;
            }
            else
            {
                // Every other command, such as the sender or recipient lines, is answered with
                // 250.
                await writer.WriteLineAsync("250 OK");
            }
        }

        return message.ToString();
    }

    private static string RunWithMail(TestHost host)
    {
        // Port 0 lets the system pick a free port.
        TcpListener listener = new(IPAddress.Loopback, 0);
        listener.Start();
        // The DEFEMAIL connection string holds port 2525, which is replaced with the listener's
        // real port.
        host.Execute($"UPDATE CustomActionAdapter SET ConnectionString = replace(ConnectionString, '2525', '{((IPEndPoint)listener.LocalEndpoint).Port}') WHERE AdapterName = 'DEFEMAIL'");
        // The accept loop is started before Run, because Run blocks until the replay is done.
        Task<string> mail = ReceiveMail(listener);

        host.Run();

        // Fails if no complete session arrives within 30 seconds.
        Assert.True(mail.Wait(TimeSpan.FromSeconds(30)));
        listener.Stop();
        return mail.Result;
    }

    [Fact]
    public void DEFEmailSendsTheReport()
    {
        using TestHost host = new();
        host.LoadExample("EVENTS", "DEFEMAIL", "EVENTARCHIVE");
        Guid oscillation = Guid.NewGuid(), computation = Guid.NewGuid();

        host.WriteFile("events.csv", string.Join('\n',
            Event(0, "EVENTS:ALARM", 1, oscillation, "oscillation", Oscillation()),
            Event(300, "DEF:COMPUTATION", 1, computation, "DEFComputation", Computation(oscillation)),
            Event(360, "DEF:IDENTIFICATION", 1, Guid.NewGuid(), "DEFIdentification", Identification(computation, 0))));

        string mail = RunWithMail(host);

        Assert.Contains("Subject: DEF Identification Notification", mail);
        Assert.Contains("To: operator@example.com", mail);
        // The attachment name is derived from the alarm time 12:00:00.
        Assert.Contains("name=Report_DE20260105_120000.csv", mail);
        string report = File.ReadAllText(Path.Combine(host.Folder, "reports", "def", "Report_DE20260105_120000.csv"));
        Assert.Contains("~~~ Peak-to-peak MW magnitude", report);
        // The report is expected to include the ring-down warning line.
        Assert.Contains("*** Ring down event. Alarm could be false", report);
    }

    [Fact]
    public void DEFEmailIsReachedThroughAVisualization()
    {
        using TestHost host = new();
        host.LoadExample("EVENTS", "DEFEMAIL", "EVENTARCHIVE");
        Guid oscillation = Guid.NewGuid(), computation = Guid.NewGuid(), identification = Guid.NewGuid();
        string picture = host.WriteFile("cdef.png", "picture");

        // The identification is raised as an alarm itself, with an empty ComputationID. The first
        // visualization names an unknown identification. The second names the real one and carries
        // the picture.
        host.WriteFile("events.csv", string.Join('\n',
            Event(0, "EVENTS:ALARM", 1, oscillation, "oscillation", Oscillation()),
            Event(300, "DEF:COMPUTATION", 1, computation, "DEFComputation", Computation(oscillation)),
            Event(360, "EVENTS:ALARM", 1, identification, "DEFIdentification", Identification(Guid.Empty, 0)),
            Event(380, "DEF:IDENTIFICATION", 1, Guid.NewGuid(), "DEFVisualization", new VisualInformation { IdentificationID = Guid.NewGuid(), ComputationID = computation }),
            Event(400, "DEF:IDENTIFICATION", 1, Guid.NewGuid(), "DEFVisualization", new VisualInformation { IdentificationID = identification, ComputationID = computation, CDEFFileName = picture })));

        string mail = RunWithMail(host);

        Assert.Contains("name=cdef.png", mail);
        // The visualization for an unknown identification must not show up as an adapter error.
        Assert.DoesNotContain("[DEFEMAIL] Error", host.Log);
        Assert.Contains("name=Report_DE20260105_120000.csv", mail);
    }

    [Fact]
    public void DataCleaningRemovesOutliersAndInterpolatesGaps()
    {
        double[] data = Enumerable.Range(0, 100).Select(i => 10.0 + Math.Sin(i)).ToArray();
        // The data lie between 9 and 11, so 1000 at index 40 is the only outlier.
        data[40] = 1000.0;

        double[] cleaned = DataCleaning.RemoveOutliers(data).ToArray();

        // The outlier becomes NaN; every other sample must come back unchanged.
        Assert.True(double.IsNaN(cleaned[40]));
        Assert.Equal(data.Where((_, i) => i != 40), cleaned.Where((_, i) => i != 40));
        // A single NaN between 1 and 3 is filled linearly with 2.
        Assert.Equal([0.0, 1.0, 2.0, 3.0, 4.0], DataCleaning.InterpolateNaN([0.0, 1.0, double.NaN, 3.0, 4.0]).Select(value => Math.Round(value, 9)));
        // At 30 samples per second, 1.0 s to 1.05 s covers samples 30 through 32, since 1.05 s
        // falls 31.5 samples in.
        Assert.Equal([30.0, 31.0, 32.0], DataCleaning.CutPeriod(1.0, 1.05, Enumerable.Range(0, 100).Select(i => (double)i), 30));
    }

    [Fact]
    public void PMUCleaningFillsADropout()
    {
        // Ten seconds of samples, with indexes 100 to 109 zeroed to mimic a dropout.
        double[] Series(Func<double, double> value) => Enumerable.Range(0, 300).Select(i => i is >= 100 and < 110 ? 0.0 : value(i / 30.0)).ToArray();
        double[] vm = Series(t => 230000 + 100 * Math.Sin(t)), va = Series(t => 10 * Math.Sin(t)), im = Series(t => 500 + 20 * Math.Sin(t));
        double[] ia = Series(t => -30 + 5 * Math.Sin(t)), f = Series(t => 60 + 0.01 * Math.Sin(t));

        // The arrays are passed by ref because the cleaned series come back through them.
        DataStatus status = new PMUCleaning().PMUDataCleaning(ref vm, ref va, ref im, ref ia, ref f, 30, false);

        Assert.Equal(DataStatus.Success, status);
        Assert.All(new[] { vm, va, im, ia, f }, series => Assert.DoesNotContain(series, double.IsNaN));
        // Sample 105 lies inside the dropout and must be restored to within 0.5 of the true
        // voltage magnitude.
        Assert.Equal(230000 + 100 * Math.Sin(105 / 30.0), vm[105], 0.5);
        Assert.Equal(500 + 20 * Math.Sin(105 / 30.0), im[105], 0.1);
    }
}
