// Stand-in for the Gemstone time-series model records (namespace Gemstone.Timeseries.Model): rows of the
// configuration database's views and tables, with the columns that the adapters read. Not the library's own code.
namespace Gemstone.Timeseries.Model;

/// <summary>
/// A row of the ActiveMeasurement view.
/// </summary>
public class ActiveMeasurement
{
    public string ID { get; set; } = "";

    public Guid? SignalID { get; set; }

    public string? PointTag { get; set; }

    public string? Device { get; set; }

    public string? SignalType { get; set; }

    public char? Phase { get; set; }

    public int BaseKV { get; set; }

    public double Longitude { get; set; }

    public double Latitude { get; set; }
}

/// <summary>
/// A row of the PhasorValues view.
/// </summary>
public class PhasorValues
{
    public string ID { get; set; } = "";

    public Guid? SignalID { get; set; }

    public string? Device { get; set; }

    public string? Label { get; set; }

    public Guid? AngleSignalID { get; set; }

    public Guid? MagnitudeSignalID { get; set; }

    public double? Longitude { get; set; }

    public double? Latitude { get; set; }
}

/// <summary>
/// A row of the EventDetails table: one event, raised at StartTime and cleared at EndTime.
/// </summary>
public class EventDetails
{
    public int ID { get; set; }

    public Guid EventGuid { get; set; }

    public string Type { get; set; } = "";

    public DateTime StartTime { get; set; }

    public DateTime? EndTime { get; set; }

    public string Details { get; set; } = "";
}
