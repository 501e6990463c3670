using Gemstone.Data.Model;

namespace IslandingAdapter;

/// <summary>
/// Details of an islanding alarm: the devices that form the island.
/// </summary>
[EventType("islanding")]
public class IslandingAlarm : IEventType
{
    /// <summary>
    /// Gets or sets the labels of the devices in the island.
    /// </summary>
    public string[] Devices { get; set; } = [];

    /// <summary>
    /// Gets or sets the signal IDs of the frequencies of the devices in the island.
    /// </summary>
    public Guid[] Frequencies { get; set; } = [];

    /// <summary>
    /// Gets or sets the latitude and longitude of each device in the island.
    /// </summary>
    public double[][] LatLong { get; set; } = [];
}
