// Stand-in for the Gemstone time-series library (namespace Gemstone.Timeseries): time stamps, measurement
// keys, measurements, frames and alarm measurements. Not the library's own code.
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using Gemstone.Data.Model;
using Newtonsoft.Json;

namespace Gemstone
{
    /// <summary>
    /// A time stamp in 100-nanosecond ticks.
    /// </summary>
    public readonly struct Ticks : IComparable<Ticks>, IEquatable<Ticks>
    {
        public const long PerSecond = TimeSpan.TicksPerSecond;

        public static readonly Ticks MinValue = new(0);

        public static readonly Ticks MaxValue = new(DateTime.MaxValue.Ticks);

        public readonly long Value;

        public Ticks(long value) => Value = value;

        public static implicit operator Ticks(long value) => new(value);

        public static implicit operator long(Ticks ticks) => ticks.Value;

        public static implicit operator Ticks(DateTime value) => new(value.Ticks);

        public static implicit operator DateTime(Ticks ticks) => new(ticks.Value, DateTimeKind.Utc);

        /// <summary>
        /// Rounds <paramref name="timestamp"/> to the nearest frame of <paramref name="framesPerSecond"/> frames per second.
        /// </summary>
        public static Ticks RoundToSubsecondDistribution(Ticks timestamp, int framesPerSecond)
        {
            long second = timestamp.Value - timestamp.Value % PerSecond;
            return second + (long)Math.Round((timestamp.Value - second) * (double)framesPerSecond / PerSecond) * PerSecond / framesPerSecond;
        }

        public int CompareTo(Ticks other) => Value.CompareTo(other.Value);

        public bool Equals(Ticks other) => Value == other.Value;

        public override bool Equals(object? obj) => obj is Ticks other && Equals(other);

        public override int GetHashCode() => Value.GetHashCode();

        public override string ToString() => ToString("yyyy-MM-dd HH:mm:ss.fffffff");

        public string ToString(string format) => ((DateTime)this).ToString(format, CultureInfo.InvariantCulture);
    }
}

namespace Gemstone.Timeseries
{
    /// <summary>
    /// Identifies a measurement by signal ID and by source and point ID ("SOURCE:ID").
    /// </summary>
    public sealed class MeasurementKey : IEquatable<MeasurementKey>
    {
        private static readonly ConcurrentDictionary<Guid, MeasurementKey> s_bySignalID = new();
        private static readonly ConcurrentDictionary<string, MeasurementKey> s_byName = new(StringComparer.OrdinalIgnoreCase);

        public static readonly MeasurementKey Undefined = new(Guid.Empty, "__", 0);

        private MeasurementKey(Guid signalID, string source, ulong id)
        {
            SignalID = signalID;
            Source = source;
            ID = id;
            Metadata = new MeasurementMetadata(this, $"{source}:{id}");
        }

        public Guid SignalID { get; }

        public string Source { get; }

        public ulong ID { get; }

        public MeasurementMetadata Metadata { get; internal set; }

        /// <summary>
        /// Registers the key of <paramref name="signalID"/> as <paramref name="source"/>:<paramref name="id"/>.
        /// </summary>
        public static MeasurementKey CreateOrUpdate(Guid signalID, string source, ulong id, string? tagName = null)
        {
            MeasurementKey key = new(signalID, source, id);

            if (tagName is not null)
                key.Metadata = new MeasurementMetadata(key, tagName);

            s_bySignalID[signalID] = key;
            s_byName[key.ToString()] = key;
            return key;
        }

        /// <summary>
        /// Returns the key registered for <paramref name="signalID"/>, or <see cref="Undefined"/>.
        /// </summary>
        public static MeasurementKey LookUpBySignalID(Guid signalID) =>
            s_bySignalID.GetValueOrDefault(signalID, Undefined);

        /// <summary>
        /// Returns the key registered as "SOURCE:ID", or null.
        /// </summary>
        public static MeasurementKey? LookUpBySource(string name) => s_byName.GetValueOrDefault(name.Trim());

        public bool Equals(MeasurementKey? other) => other is not null && SignalID == other.SignalID && Source == other.Source && ID == other.ID;

        public override bool Equals(object? obj) => Equals(obj as MeasurementKey);

        public override int GetHashCode() => HashCode.Combine(SignalID, ID);

        public static bool operator ==(MeasurementKey? left, MeasurementKey? right) => Equals(left, right);

        public static bool operator !=(MeasurementKey? left, MeasurementKey? right) => !Equals(left, right);

        public override string ToString() => $"{Source}:{ID}";
    }

    /// <summary>
    /// Descriptive data of a measurement.
    /// </summary>
    public record MeasurementMetadata(MeasurementKey Key, string TagName);

    /// <summary>
    /// A value of a signal at a time.
    /// </summary>
    public interface IMeasurement
    {
        MeasurementMetadata Metadata { get; set; }

        MeasurementKey Key { get; }

        Guid ID { get; }

        Ticks Timestamp { get; set; }

        double Value { get; set; }

        double AdjustedValue { get; }
    }

    /// <summary>
    /// A value of a signal at a time.
    /// </summary>
    public class Measurement : IMeasurement
    {
        public MeasurementMetadata Metadata { get; set; } = MeasurementKey.Undefined.Metadata;

        public MeasurementKey Key => Metadata.Key;

        public Guid ID => Key.SignalID;

        public Ticks Timestamp { get; set; }

        public double Value { get; set; }

        public double AdjustedValue => Value;
    }

    /// <summary>
    /// State of an alarm, as the value of its measurement.
    /// </summary>
    public enum State
    {
        Cleared = 0,
        Raised = 1
    }

    /// <summary>
    /// A measurement that raises (Value 1) or clears (Value 0) an alarm, with its details as JSON.
    /// </summary>
    public class AlarmMeasurement : Measurement
    {
        public Guid AlarmID { get; set; }

        public Ticks AlarmTimestamp { get; set; }

        /// <summary>
        /// Gets or sets the event type name of the details, from their <see cref="EventTypeAttribute"/>.
        /// </summary>
        public string? EventType { get; set; }

        /// <summary>
        /// Gets or sets the details as JSON.
        /// </summary>
        public string? Details { get; set; }

        public void SetAlarmDetails<T>(T details)
        {
            EventType = typeof(T).GetCustomAttribute<EventTypeAttribute>()?.Name ?? typeof(T).Name;
            Details = details is null ? null : JsonConvert.SerializeObject(details);
        }

        public T? GetAlarmDetails<T>() => Details is null ? default : JsonConvert.DeserializeObject<T>(Details);
    }

    /// <summary>
    /// The measurements of one time stamp.
    /// </summary>
    public interface IFrame
    {
        Ticks Timestamp { get; }

        IDictionary<MeasurementKey, IMeasurement> Measurements { get; }
    }

    /// <summary>
    /// The measurements of one time stamp.
    /// </summary>
    public class Frame(Ticks timestamp) : IFrame
    {
        public Ticks Timestamp { get; } = timestamp;

        public IDictionary<MeasurementKey, IMeasurement> Measurements { get; } = new Dictionary<MeasurementKey, IMeasurement>();
    }
}
