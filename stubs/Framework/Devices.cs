// Stand-ins for outside devices, configured in the database as custom adapters like any other:
// a replay input adapter in place of the PMUs and of the event sources that are not part of this
// program, and an events archive output adapter in place of the events historian.
using System.Globalization;
using Gemstone.Data;
using Gemstone.Timeseries;
using Gemstone.Timeseries.Adapters;
using Microsoft.Data.Sqlite;

namespace Devices;

/// <summary>
/// Replays a CSV file (FileName=) as fast as it can, one publication per time stamp, in file order.
/// Each line is "Timestamp,Measurement,Value" (ISO 8601 UTC time; a point tag, "SOURCE:ID" key or
/// signal ID), and an alarm line adds ",AlarmID,EventType,Details JSON" (the JSON runs to the line's end).
/// </summary>
public class ReplayInputAdapter : InputAdapterBase
{
    private readonly TaskCompletionSource m_completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private CancellationTokenSource? m_cancel;

    /// <summary>
    /// Gets or sets the CSV file to replay.
    /// </summary>
    [ConnectionStringParameter]
    public string FileName { get; set; } = "";

    /// <summary>
    /// Completes when the whole file has been replayed or the replay stopped.
    /// </summary>
    public Task Completion => m_completion.Task;

    protected override void AttemptConnection()
    {
        m_cancel = new CancellationTokenSource();
        CancellationToken token = m_cancel.Token;

        Task.Run(() =>
        {
            try
            {
                List<IMeasurement> group = [];

                foreach (IMeasurement measurement in ReadFile().TakeWhile(_ => !token.IsCancellationRequested))
                {
                    if (group.Count > 0 && group[0].Timestamp != measurement.Timestamp)
                    {
                        OnNewMeasurements(group);
                        group = [];
                    }

                    group.Add(measurement);
                }

                if (group.Count > 0)
                    OnNewMeasurements(group);
            }
            catch (Exception ex)
            {
                OnProcessException(Gemstone.Diagnostics.MessageLevel.Error, ex, $"Replay of \"{FileName}\" failed");
            }
            finally
            {
                m_completion.TrySetResult();
            }
        }, token);
    }

    protected override void AttemptDisconnection() => m_cancel?.Cancel();

    private IEnumerable<IMeasurement> ReadFile()
    {
        Dictionary<string, MeasurementKey> keys = new(StringComparer.OrdinalIgnoreCase);

        foreach (string line in File.ReadLines(FileName))
        {
            string[] fields = line.Split(',', 6);

            if (fields.Length < 3 || !DateTime.TryParse(fields[0], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime timestamp))
                continue;

            if (!keys.TryGetValue(fields[1], out MeasurementKey? key))
                keys[fields[1]] = key = ParseInputMeasurementKeys(DataSource, false, fields[1]).Single();

            double value = double.Parse(fields[2], CultureInfo.InvariantCulture);

            yield return fields.Length < 6 ? new Measurement { Metadata = key.Metadata, Timestamp = timestamp, Value = value } : new AlarmMeasurement
            {
                Metadata = key.Metadata,
                Timestamp = timestamp,
                Value = value,
                AlarmID = Guid.Parse(fields[3]),
                AlarmTimestamp = timestamp,
                EventType = fields[4],
                Details = fields[5]
            };
        }
    }
}

/// <summary>
/// Archives alarms as EventDetails rows: Value 1 inserts the event (EventGuid = AlarmID, Type = the
/// event type name, Details = JSON, StartTime = AlarmTimestamp), Value 0 sets its EndTime.
/// </summary>
public class EventsArchiveAdapter : OutputAdapterBase
{
    public override bool OutputIsForArchive => true;

    protected override void ProcessMeasurements(IMeasurement[] measurements)
    {
        AlarmMeasurement[] alarms = measurements.OfType<AlarmMeasurement>().ToArray();

        if (alarms.Length == 0)
            return;

        using AdoDataConnection database = new(Gemstone.Configuration.Settings.Instance);

        foreach (AlarmMeasurement alarm in alarms)
        {
            using SqliteCommand command = database.Connection.CreateCommand();

            command.CommandText = alarm.Value == 0.0D ?
                "UPDATE EventDetails SET EndTime = @time WHERE EventGuid = @id" :
                "INSERT INTO EventDetails(EventGuid, Type, StartTime, Details) VALUES (@id, @type, @time, @details)";

            command.Parameters.AddWithValue("@id", alarm.AlarmID.ToString());
            command.Parameters.AddWithValue("@type", alarm.EventType ?? "");
            command.Parameters.AddWithValue("@time", (alarm.AlarmTimestamp == 0 ? alarm.Timestamp : alarm.AlarmTimestamp).ToString());
            command.Parameters.AddWithValue("@details", alarm.Details ?? "");
            command.ExecuteNonQuery();
        }
    }
}
