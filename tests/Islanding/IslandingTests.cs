/*
 * Tests islanding detection end to end and on a single IslandingPMU. Replay builds the
 * islanding.csv file that gives chosen PMUs a 0.1 Hz offset, and the end-to-end tests read the
 * alarm lines that host.Run returns and the EventDetails row those alarms produce. CreatePMU and
 * Add drive one IslandingPMU directly: each frame is added, then ComputeIsland is called with a
 * reference frequency list that grows by one entry per frame.
 */
using System.Globalization;
using System.Text;
using Gemstone;
using Gemstone.Timeseries;
using IslandingAdapter;

namespace Tests.Islanding;

public class IslandingTests
{
    /// <summary>
    /// Five PMUs at 30 frames per second for 25 s; those in <paramref name="off"/> run 0.1 Hz off from 5 s to 12 s.
    /// </summary>
    private static string Replay(params int[] off)
    {
        StringBuilder lines = new();
        double[] angles = new double[5];
        DateTime start = new(2026, 1, 5, 12, 0, 0, DateTimeKind.Utc);

        for (int frame = 0; frame < 25 * 30; frame++)
        {
            double t = frame / 30.0D;
            string time = start.AddTicks(frame * Ticks.PerSecond / 30).ToString("O");

            for (int pmu = 0; pmu < 5; pmu++)
            {
                // off holds 1-based PMU numbers, so Replay(3) moves ISL3 (index 2) to 60.1 Hz
                // while 5 ≤ t < 12 s.
                double frequency = 60.0D + (t is >= 5 and < 12 && off.Contains(pmu + 1) ? 0.1D : 0.0D);
                // The angle advances by (f - 60) × 12 degrees per frame, which is 360° per cycle
                // at 30 frames per second; 0.1 Hz gives 1.2° per frame. Adding 540, taking the
                // modulo and subtracting 180 wraps the angle into [-180, 180): 179.5 + 1.2 + 540 =
                // 720.7, 720.7 % 360 = 0.7, and 0.7 - 180 = -179.3.
                angles[pmu] = (angles[pmu] + (frequency - 60.0D) * 12.0D + 540.0D) % 360.0D - 180.0D;
                lines.AppendLine(CultureInfo.InvariantCulture, $"{time},ISL{pmu + 1}:VPHM,230000\n{time},ISL{pmu + 1}:VPHA,{angles[pmu]}\n{time},ISL{pmu + 1}:FREQ,{frequency}");
            }
        }

        return lines.ToString();
    }

    [Fact]
    public void IslandOpensAnAlarmAndClosesItWhenItRejoins()
    {
        using TestHost host = new();
        host.LoadExample("ISLPMUS", "ISLANDING", "EVENTARCHIVE");
        host.WriteFile("islanding.csv", Replay(3));

        // Run returns text whose non-empty lines are the alarm records checked below.
        string[] alarms = host.Run().Split('\n', StringSplitOptions.RemoveEmptyEntries);

        Assert.Equal(2, alarms.Length);
        Assert.Matches(@"^PPA:\d+ 2026-01-05T12:00:08\.\d+Z 1 alarm \S+ islanding \{""Devices"":\[""ISL3""\]", alarms[0]);
        Assert.Matches(@"^PPA:\d+ 2026-01-05T12:00:1[2-5]\.\d+Z 0 alarm ", alarms[1]);
        // Field 4 is the event identifier: the opening and closing lines must share it, and the
        // archived EventDetails row must carry the same value.
        Assert.Equal(alarms[0].Split(' ')[4], alarms[1].Split(' ')[4]);

        object?[] row = Assert.Single(host.Query("SELECT EventGuid, Type, EndTime FROM EventDetails"));
        Assert.Equal((alarms[0].Split(' ')[4], "islanding"), ((string)row[0]!, (string)row[1]!));
        Assert.NotNull(row[2]);
    }

    [Fact]
    public void IslandOfTwoAggregatesIntoOneAlarm()
    {
        using TestHost host = new();
        host.LoadExample("ISLPMUS", "ISLANDING");
        host.Execute("UPDATE CustomActionAdapter SET ConnectionString = ConnectionString || '; AggregateEvents=true' WHERE AdapterName = 'ISLANDING'");
        host.Execute("UPDATE Device SET Latitude = NULL, Longitude = NULL WHERE Acronym = 'ISL5'");
        host.WriteFile("islanding.csv", Replay(2, 4));

        string[] alarms = host.Run().Split('\n', StringSplitOptions.RemoveEmptyEntries);

        Assert.Equal(2, alarms.Length);
        Assert.Contains("""{"Devices":["ISL2","ISL4"]""", alarms[0]);
    }

    private static (IslandingPMU pmu, IslandingDetection.VFSet set) CreatePMU(string name)
    {
        IslandingDetection.VFSet set = new()
        {
            DeviceLabel = name,
            VoltageMagnitude = [MeasurementKey.CreateOrUpdate(Guid.NewGuid(), name, 1)],
            VoltageAngle = [MeasurementKey.CreateOrUpdate(Guid.NewGuid(), name, 2)],
            Frequencies = [MeasurementKey.CreateOrUpdate(Guid.NewGuid(), name, 3)]
        };

        IslandingPMU pmu = new(30, 3.0D, 3.0D, 3.0D)
        {
            Measurements = set,
            DeltaFrequencyThreshold = 0.02D,
            DeltaPhaseThreshold = 30.0D,
            MinFrequency = 55.0D,
            MaxFrequency = 65.0D,
            MinVoltage = 100.0D,
            MaxVoltage = 1e6D
        };

        return (pmu, set);
    }

    private static void Add(IslandingPMU pmu, IslandingDetection.VFSet set, double magnitude, double angle, double frequency)
    {
        Dictionary<MeasurementKey, IMeasurement> frame = new()
        {
            [set.VoltageMagnitude[0]] = new Measurement { Metadata = set.VoltageMagnitude[0].Metadata, Value = magnitude },
            [set.VoltageAngle[0]] = new Measurement { Metadata = set.VoltageAngle[0].Metadata, Value = angle },
            [set.Frequencies[0]] = new Measurement { Metadata = set.Frequencies[0].Metadata, Value = frequency }
        };

        pmu.AddMeasurements(frame, 0);
    }

    [Fact]
    public void FrequencyExcursionShorterThanTheThresholdTimeHolds()
    {
        (IslandingPMU pmu, IslandingDetection.VFSet set) = CreatePMU("SHORT");
        List<double> reference = [];
        bool compliance = true;

        // Frames 60 to 119 are 2 s at 60.1 Hz, 0.1 Hz away from the 60 Hz reference and beyond the
        // 0.02 threshold. Compliance is ANDed over every frame, so a single false result fails the
        // assert.
        for (int frame = 0; frame < 6 * 30; frame++)
        {
            Add(pmu, set, 230000, 0, frame >= 60 && frame < 60 + 2 * 30 ? 60.1 : 60.0);
            reference.Add(60.0);
            Assert.True(pmu.ComputeIsland(reference.ToArray(), [pmu], null, out _, out bool frequencyCompliance, out _));
            compliance &= frequencyCompliance;
        }

        Assert.True(compliance);

        // 4 s of steady 60.1 Hz follow. compliance is overwritten on each frame, so only the last
        // frame's result is checked, and it must be false.
        for (int frame = 0; frame < 4 * 30; frame++)
        {
            Add(pmu, set, 230000, 0, 60.1);
            reference.Add(60.0);
            pmu.ComputeIsland(reference.ToArray(), [pmu], null, out _, out compliance, out _);
        }

        Assert.False(compliance);
    }

    [Fact]
    public void DataOutOfRangeIsNotAValidResult()
    {
        (IslandingPMU pmu, IslandingDetection.VFSet set) = CreatePMU("RANGE");

        // Each reference list has one entry per frame added so far. 50 is below MinVoltage 100 and
        // 70 Hz is above MaxFrequency 65, so the first two calls return false. The in-range third
        // frame returns true with a delta of 0.
        Add(pmu, set, 50, 0, 60.0);
        Assert.False(pmu.ComputeIsland([60.0], [pmu], null, out _, out _, out _));

        Add(pmu, set, 230000, 0, 70.0);
        Assert.False(pmu.ComputeIsland([60.0, 60.0], [pmu], null, out _, out _, out _));

        Add(pmu, set, 230000, 0, 60.0);
        Assert.True(pmu.ComputeIsland([60.0, 60.0, 60.0], [pmu], null, out double delta, out _, out _));
        Assert.Equal(0.0, delta);
    }
}
