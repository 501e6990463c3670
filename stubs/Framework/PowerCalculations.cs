// Stand-ins for the power calculation library (namespace PowerCalculations) and for the global
// settings of the algorithm library (namespace AlgorithmCommonLibrary). Not the libraries' own code.
using System.Data;
using Gemstone.Timeseries;
using Gemstone.Timeseries.Adapters;

namespace PowerCalculations
{
    /// <summary>
    /// A calculation over sets of a current phasor, the voltage phasors and frequencies of its device.
    /// </summary>
    public abstract class VIFCalculatedMeasurementBase : CalculatedMeasurementBase
    {
        /// <summary>
        /// A current phasor with the voltage phasors and frequencies of its device.
        /// </summary>
        public class VIFSet
        {
            public MeasurementKey CurrentAngle { get; set; } = MeasurementKey.Undefined;

            public MeasurementKey CurrentMagnitude { get; set; } = MeasurementKey.Undefined;

            public MeasurementKey[] VoltageAngle { get; set; } = [];

            public MeasurementKey[] VoltageMagnitude { get; set; } = [];

            public MeasurementKey[] Frequencies { get; set; } = [];

            public string CurrentLabel { get; set; } = "";

            public string DeviceLabel { get; set; } = "";
        }

        /// <summary>
        /// Gets one set for each current phasor among the input measurements.
        /// </summary>
        public VIFSet[] VIFSets { get; private set; } = [];

        /// <summary>
        /// Groups the input measurements by device, and the phasors of each device by signal type.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();

            DataTable? metadata = DataSource?.Tables["ActiveMeasurements"];
            var inputs = (InputMeasurementKeys ?? []).Select(key => (key, row: metadata?.Select($"SignalID = '{key.SignalID}'").FirstOrDefault()))
                .Where(input => input.row is not null)
                .Select(input => (input.key, device: input.row!["Device"].ToString()!, type: input.row["SignalType"].ToString(), phasor: input.row["PhasorID"].ToString(), label: input.row["PhasorLabel"].ToString()!))
                .ToArray();

            VIFSets = inputs.GroupBy(input => input.device).SelectMany(device =>
            {
                MeasurementKey[] Keys(string type) => device.Where(input => input.type == type).OrderBy(input => input.phasor).Select(input => input.key).ToArray();
                MeasurementKey Pair(string type, string? phasor) => device.FirstOrDefault(input => input.type == type && input.phasor == phasor).key ?? MeasurementKey.Undefined;

                return device.Where(input => input.type == "IPHM").Select(current => new VIFSet
                {
                    CurrentMagnitude = current.key,
                    CurrentAngle = Pair("IPHA", current.phasor),
                    VoltageMagnitude = Keys("VPHM"),
                    VoltageAngle = Keys("VPHM").Select(magnitude => Pair("VPHA", device.First(input => input.key == magnitude).phasor)).ToArray(),
                    Frequencies = Keys("FREQ"),
                    CurrentLabel = current.label,
                    DeviceLabel = device.Key
                });
            }).ToArray();
        }
    }
}

namespace AlgorithmCommonLibrary
{
    /// <summary>
    /// Settings shared by the algorithms.
    /// </summary>
    public class GlobalSettings
    {
        public static GlobalSettings Default { get; } = new();

        /// <summary>
        /// Gets or sets the nominal frequency of the system, in Hz.
        /// </summary>
        public double NominalFrequency { get; set; } = 60.0D;
    }
}
