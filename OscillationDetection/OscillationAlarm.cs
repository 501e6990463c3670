/*
 * Describes a detected oscillation as an event type with two attached UI scripts, and turns it
 * into a four-line text summary of time, location, phasor tag and frequency.
 */
using Gemstone.Data.DataExtensions;
using Gemstone.Data.Model;
using Gemstone.Timeseries.Adapters;
using System.Text;

namespace OscillationDetection;

[EventType("oscillation")]
[UIResource("AdaptersUI",".EventDetails.OscillationEvent.main.js")]
[UIResource("AdaptersUI",".EventDetails.OscillationEvent.chunk.js")]
public class OscillationAlarm : IEventType
{
    public Guid SignalTag { get; set; }
    public string Name { get; set; }
    public Guid VoltageSignalID { get; set; }
    public double Frequency { get; set; }
    public DateTime AlarmTime { get; set; }
    public string DeviceLabel { get; set; }
    public string PhasorLabel { get; set; }
    public string CurrentTag { get; set; }
    public string[] Tags { get; set; }
    public double[][] LatLong { get; set; }
}

public static class OscillationAlarmExtension
{
    /// <summary>
    /// Only builds and returns the text, with each line ending in the environment's newline; values
    /// are formatted with the current culture.
    /// </summary>
    public static string WriteToFile(this OscillationAlarm details)
    {
        StringBuilder stringBuilder = new StringBuilder();
        stringBuilder.AppendFormat("Alarm time: {0}", details.AlarmTime);
        stringBuilder.AppendLine();
        // Joins the two labels with a double underscore, so "A" and "B" give "A__B".
        stringBuilder.AppendFormat("Alarm location: {0}", $"{details.DeviceLabel}__{details.PhasorLabel}");
        stringBuilder.AppendLine();
        stringBuilder.AppendFormat("Alarm phasor: {0}", details.CurrentTag);
        stringBuilder.AppendLine();
        // G3 keeps three significant digits, so 59.8765 prints as "59.9 Hz".
        stringBuilder.AppendFormat("Alarm frequency: {0:G3} Hz", details.Frequency);
        stringBuilder.AppendLine();
        return stringBuilder.ToString();
    }
}
