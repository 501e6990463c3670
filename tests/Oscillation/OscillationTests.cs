/*
 * Tests oscillation detection by replaying synthetic 30 frame per second data for device OSC1
 * through TestHost. They check the alarms printed, the EventDetails rows and the HTML report.
 * Direct unit tests cover the sliding-maximum window, sub-band setting parsing and the FFT
 * amplitude.
 */
using System.Data;
using System.Globalization;
using System.Numerics;
using System.Reflection;
using System.Text;
using Gemstone;
using Gemstone.Timeseries;
using OscillationDetection;
using OscillationDetection.ComLib;

namespace Tests.Oscillation;

public class OscillationTests
{
    /// <summary>
    /// 100 s of device OSC1 at 30 frames per second; from 10 s to 70 s the current swings by
    /// <paramref name="percent"/> % at <paramref name="frequency"/> Hz.
    /// </summary>
    private static string Replay(double percent, double frequency)
    {
        StringBuilder lines = new();
        DateTime start = new(2026, 1, 5, 12, 0, 0, DateTimeKind.Utc);

        // 100 seconds at 30 frames per second gives 3000 frames.
        for (int frame = 0; frame < 100 * 30; frame++)
        {
            double t = frame / 30.0D;
            // For example, at 2.5 % the current swings between 487.5 and 512.5 around 500; before
            // 10 s and from 70 s on it stays at exactly 500.
            double current = 500.0D * (1.0D + (t is >= 10 and < 70 ? percent / 100.0D * Math.Sin(2.0D * Math.PI * frequency * (t - 10)) : 0.0D));
            // Multiplying before dividing avoids cumulative truncation: frame 30 lands exactly on
            // one second.
            string time = start.AddTicks(frame * Ticks.PerSecond / 30).ToString("O");
            // Each frame writes five time,tag,value lines; only the current magnitude changes over
            // time.
            lines.AppendLine(CultureInfo.InvariantCulture, $"{time},OSC1:IPHM,{current}\n{time},OSC1:IPHA,-30\n{time},OSC1:VPHM,76210\n{time},OSC1:VPHA,0\n{time},OSC1:FREQ,60");
        }

        return lines.ToString();
    }

    private static string[] Run(TestHost host, double percent, double frequency)
    {
        host.WriteFile("oscillation.csv", Replay(percent, frequency));
        // RemoveEmptyEntries drops the empty piece after the final newline, so the array holds
        // only printed lines.
        return host.Run().Split('\n', StringSplitOptions.RemoveEmptyEntries);
    }

    [Fact]
    public void ForcedOscillationRaisesAnAlarmAndEndsIt()
    {
        using TestHost host = new();
        host.LoadExample("OSCPMUS", "OSCILLATION", "EVENTARCHIVE");

        // A 2.5 % swing at 0.5 Hz is the case expected to alarm.
        string[] alarms = Run(host, 2.5, 0.5);

        // Two lines are expected: the alarm being raised (value 1) and later cleared (value 0).
        Assert.Equal(2, alarms.Length);
        Assert.Matches(@" 1 alarm \S+ oscillation \{.*""Frequency"":0\.5,.*""DeviceLabel"":""Oscillation Station"",""PhasorLabel"":""Line 1 I"",""CurrentTag"":""OSC1:IPHM""", alarms[0]);
        // The same space-separated field in both lines must match, tying the clearing line to the
        // raised alarm.
        Assert.Equal(alarms[0].Split(' ')[4], alarms[1].Split(' ')[4]);
        Assert.Contains(" 0 alarm ", alarms[1]);

        object?[] row = Assert.Single(host.Query("SELECT Type, StartTime, EndTime FROM EventDetails"));
        Assert.Equal("oscillation", row[0]);
        // The swing starts 10 s into the replay, so the start time is expected within 12:00:1x.
        Assert.StartsWith("2026-01-05 12:00:1", (string)row[1]!);
        Assert.NotNull(row[2]);
        Assert.Single(Directory.GetFiles(Path.Combine(host.Folder, "reports"), "*.html"));
    }

    [Fact]
    public void SwingOutsideTheBandOrBelowThresholdRaisesNothing()
    {
        using TestHost host = new();
        host.LoadExample("OSCPMUS", "OSCILLATION");

        // First case: the same amplitude at 3 Hz. Second case: 0.2 % at 0.5 Hz.
        Assert.Empty(Run(host, 2.5, 3.0));
        Assert.Empty(Run(host, 0.2, 0.5));

        // The detectors vote, but the dominant mode's spectrum stays below the raised threshold.
        host.Execute("UPDATE CustomActionAdapter SET ConnectionString = replace(ConnectionString, 'MagnitudeThreshold=1,', 'MagnitudeThreshold=3,') WHERE AdapterName = 'OSCILLATION'");
        Assert.Empty(Run(host, 2.5, 0.5));
    }

    [Fact]
    public void SlidingMaxRejectsAnItemEarlierThanItsNewest()
    {
        DateTime start = new(2026, 1, 5, 12, 0, 0, DateTimeKind.Utc);
        // The comparer a >= b with the Value selector makes the window track the largest value.
        USlideWindowForMax<TimeStampedValue> window = new(1, 60, (a, b) => a >= b, item => item.Value);
        window.Push(new TimeStampedValue(start.AddSeconds(2), 5));
        window.Push(new TimeStampedValue(start.AddSeconds(3), 3));

        // An item at 1 s is older than the newest item at 3 s, so Push returns false and the 6
        // never becomes the maximum.
        Assert.False(window.Push(new TimeStampedValue(start.AddSeconds(1), 6)));
        Assert.Equal(5, window.MaxValue);
    }

    [Fact]
    public void SubBandSettingsParseWithFallbacks()
    {
        // Minimal metadata: one alarm output row, with its key BAND:1 registered so
        // OutputMeasurements resolves, and an empty PhasorValues table.
        DataTable measurements = new("ActiveMeasurements");
        measurements.Columns.AddRange(new[] { "ID", "SignalID", "PointTag", "Device", "SignalType", "PhasorID", "PhasorLabel" }.Select(name => new DataColumn(name)).ToArray());
        Guid alarm = Guid.NewGuid();
        MeasurementKey.CreateOrUpdate(alarm, "BAND", 1);
        measurements.Rows.Add("BAND:1", alarm.ToString(), "BAND:ALARM", null, "ALRM", null, null);
        DataSet metadata = new();
        metadata.Tables.Add(measurements);
        metadata.Tables.Add(new DataTable("PhasorValues"));

        OscillationDetection.OscillationDetection adapter = new()
        {
            DataSource = metadata,
            ConnectionString = "OutputMeasurements=BAND:1; SubBandOscillationFrequency=0.1,0.8|x|1,3; SubBandOscillationMagnitudeThreshold=4,2|5; SubBandOscillationDurationThreshold=|30; OscillationMagnitudeThresholdP=3"
        };
        adapter.Initialize();

        // The parsed bands live only in a private field, so reflection reads them.
        List<OscillationSubBandDetector> bands = (List<OscillationSubBandDetector>)typeof(OscillationDetection.OscillationDetection)
            .GetField("m_subBandDetectors", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(adapter)!;

        // Expected: the entry x yields no band, leaving two. The lone 5 falls back to P 3 (from
        // OscillationMagnitudeThresholdP) and Q 0.5. The empty duration entry is not counted, so
        // 30 goes to the first band and the second gets 150.
        Assert.Equal(
            [(0.1, 0.8, 4.0, 2.0, 30.0), (1.0, 3.0, 3.0, 0.5, 150.0)],
            bands.Select(band => (band.FreqBandLow, band.FreqBandHigh, band.OscillationMagThresholdP, band.OscillationMagThresholdQ, band.DurationThresholdInSecond)));
    }

    [Fact]
    public void FFTGivesTheAmplitudeOfASine()
    {
        // 600 samples at 30 per second span 20 s, exactly ten cycles at 0.5 Hz, so the tone falls
        // on a 0.05 Hz bin with no leakage.
        double[] samples = Enumerable.Range(0, 600).Select(i => 5.0D + 2.0D * Math.Sin(2.0D * Math.PI * 0.5D * i / 30.0D)).ToArray();

        (double frequency, Complex amplitude) = FFT.FFTAnalyzeComplex(samples, 30, 0, 0.0, false)!.MaxBy(bin => bin.Item2.Magnitude);

        // The largest returned bin is expected to be the sine, not the constant offset of 5.
        Assert.Equal(0.5, frequency, 6);
        Assert.Equal(2.0, amplitude.Magnitude, 6);
    }
}
