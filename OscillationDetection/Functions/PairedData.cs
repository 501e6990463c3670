namespace OscillationDetection.Functions;

/// <summary>
/// Two values of one quantity, such as the angle (Value1) and magnitude (Value2) of a phasor, or P and Q.
/// </summary>
public class PairedData
{
    public double Value1 { get; set; }

    public double Value2 { get; set; }
}
