using System;
using System.Collections.Generic;

namespace OscillationDetection;

/// <summary>
/// Detects oscillations in one frequency sub-band: a detector follows the P and Q of each device,
/// and an FFT analysis confirms a dominant mode once enough detectors vote.
/// </summary>
public class OscillationSubBandDetector
{
    #region [ Members ]

    private readonly OscillationDetection m_parent;
    private readonly FFTAnalysis m_analysis;

    #endregion

    #region [ Constructors ]

    /// <summary>
    /// Creates a detector for oscillations between <paramref name="freqLow"/> and <paramref name="freqHigh"/> Hz.
    /// </summary>
    public OscillationSubBandDetector(OscillationDetection parent, double freqLow, double freqHigh, double magThresholdP, double magThresholdQ, double durationThresholdSeconds, int framesPerSecond)
    {
        m_parent = parent;
        FreqBandLow = freqLow;
        FreqBandHigh = freqHigh;
        OscillationMagThresholdP = magThresholdP;
        OscillationMagThresholdQ = magThresholdQ;
        DurationThresholdInSecond = durationThresholdSeconds;
        FramesPerSecond = framesPerSecond;

        // DC and drift are removed over one period of the lowest frequency of the band.
        m_analysis = new FFTAnalysis(this, AllDetectors, (int)Math.Round(framesPerSecond / freqLow));
    }

    #endregion

    #region [ Properties ]

    public double FreqBandLow { get; }

    public double FreqBandHigh { get; }

    public int FramesPerSecond { get; }

    /// <summary>
    /// Gets the time span, in seconds, over which the envelope is taken.
    /// </summary>
    public double EnvelopeResolution => 20.0D;

    /// <summary>
    /// Gets the time span, in seconds, that a detector's buffer holds.
    /// </summary>
    public double BufferLen => 60.0D;

    /// <summary>
    /// Gets the time span, in seconds, before the oscillation start that a report shows.
    /// </summary>
    public double PreEventInSecond => 10.0D;

    /// <summary>
    /// Gets the time span, in seconds, after the oscillation start that the FFT analysis takes.
    /// </summary>
    public double PostEventInSecond => 20.0D;

    public double DurationThresholdInSecond { get; }

    /// <summary>
    /// Gets the number of detectors that must vote before the FFT analysis runs.
    /// </summary>
    public int VoteCountThreshold => 1;

    public double OscillationMagThresholdP { get; }

    public double OscillationMagThresholdQ { get; }

    public double MaxPSDRatioThreshold { get; set; }

    public double ReTriggerSameEventInterval { get; set; }

    /// <summary>
    /// Gets or sets the time stamp of the frame being processed.
    /// </summary>
    public DateTime CurrentTime { get; set; }

    /// <summary>
    /// Gets the time stamp of the data last detected.
    /// </summary>
    public DateTime CurrentDetectTime { get; private set; }

    /// <summary>
    /// Gets whether an oscillation has been announced and not yet ended.
    /// </summary>
    public bool EventConfirmed { get; private set; }

    /// <summary>
    /// Gets the detectors by key: one for the P and one for the Q of each device.
    /// </summary>
    public Dictionary<string, Detector> AllDetectors { get; } = [];

    public string Name => $"{FreqBandLow}-{FreqBandHigh}Hz";

    /// <summary>
    /// Gets the ID of the current oscillation event.
    /// </summary>
    public Guid OscillationGuid { get; private set; } = Guid.NewGuid();

    public string ReportFolder => m_parent.ReportFolder ?? "";

    #endregion

    #region [ Methods ]

    /// <summary>
    /// Pushes the P and Q of each device to its detectors and runs the analysis.
    /// </summary>
    public void Detect(DateTime timestamp, DeviceExtension[] devices)
    {
        CurrentDetectTime = timestamp;

        foreach (DeviceExtension device in devices)
        {
            Detect(device, "P", OscillationDataType.P, OscillationMagThresholdP, device.PQ.Value1);
            Detect(device, "Q", OscillationDataType.Q, OscillationMagThresholdQ, device.PQ.Value2);
        }

        m_analysis.Analyze();
    }

    private void Detect(DeviceExtension device, string quantity, OscillationDataType type, double threshold, double value)
    {
        string key = $"{device.DeviceLabel}_{device.CurrentLabel}_{quantity}";

        if (!AllDetectors.TryGetValue(key, out Detector? detector))
            AllDetectors[key] = detector = new Detector(key, this, threshold) { MeasurementMetadata = device, OscillationDataType = type };

        if (!double.IsNaN(value))
            detector.Detect(CurrentDetectTime, value);
    }

    public void Notify_OscillationStart(DateTime start, double frequency, List<Detector> detectors)
    {
        OscillationGuid = Guid.NewGuid();
        EventConfirmed = true;
        m_parent.Notify_OscillationStart(CurrentTime, OscillationGuid, start, frequency, detectors);
    }

    public void Notify_UpdateOscillationEndTime(DateTime end)
    {
        EventConfirmed = false;
        m_parent.Notify_UpdateOscillationEnd(CurrentTime, OscillationGuid, end);
    }

    #endregion
}
