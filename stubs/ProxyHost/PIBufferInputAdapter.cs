// Stand-in for the remote PI buffer adapter and for the PI server behind it (not part of this program):
// its archive is a CSV file of "tag,timestamp,value" lines (ISO 8601 UTC times) that ServerName names.
using System.Globalization;
using Gemstone.Timeseries.Adapters;

namespace PIAdapters;

/// <summary>
/// Reads buffers of PI tags from a CSV archive.
/// </summary>
public class PIBufferInputAdapter : InputAdapterBase
{
    /// <summary>
    /// Gets or sets the archive file.
    /// </summary>
    [ConnectionStringParameter]
    public string ServerName { get; set; } = "";

    /// <summary>
    /// Returns one line per tag, "TAG:value,ticks;value,ticks;…" in invariant culture, with the samples
    /// between <paramref name="start"/> and <paramref name="end"/>, at least
    /// <paramref name="samplingInterval"/> seconds apart (all when 0).
    /// </summary>
    public string ReadBuffer(DateTime start, DateTime end, string tags, int samplingInterval)
    {
        var samples = File.ReadLines(ServerName)
            .Select(line => line.Split(','))
            .Where(fields => fields.Length == 3)
            .Select(fields => (tag: fields[0].Trim(), time: DateTime.Parse(fields[1], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal), value: double.Parse(fields[2], CultureInfo.InvariantCulture)))
            .Where(sample => sample.time >= start && sample.time <= end)
            .ToLookup(sample => sample.tag, StringComparer.OrdinalIgnoreCase);

        return string.Join(Environment.NewLine, tags.Split(';', StringSplitOptions.RemoveEmptyEntries).Select(tag =>
        {
            DateTime due = DateTime.MinValue;
            var sampled = samples[tag].OrderBy(sample => sample.time).Where(sample =>
            {
                if (sample.time < due)
                    return false;

                due = sample.time.AddSeconds(samplingInterval);
                return true;
            });

            return $"{tag}:{string.Join(";", sampled.Select(sample => string.Create(CultureInfo.InvariantCulture, $"{sample.value},{sample.time.Ticks}")))}";
        }));
    }
}
