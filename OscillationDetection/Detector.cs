/*
 * Checks each phasor's measured angle against the angle predicted by integrating system frequency,
 * and votes on sustained oscillation for one signal within a sub-band. DataQualityCheck runs one
 * DataQualityFlag per current and voltage phasor of every device on each frame, and periodically
 * logs the phasors marked invalid. Detector receives one sample per frame through Detect. Detect
 * buffers the sample, refreshes a smoothed envelope height, then advances a vote state (0, 1 or 2)
 * using the time, rates and thresholds of its parent OscillationSubBandDetector. DataForDetection
 * is the buffered sample type, and DeviceExtension carries per-device metadata, quality flags and
 * the latest phasor and P/Q values.
 */
using System;
using System.Linq;
using System.Text;
using Gemstone;
using Gemstone.Timeseries.Adapters;
using OscillationDetection;
using PowerCalculations;
using OscillationDetection.Functions;


namespace OscillationDetection
{
    /// <summary>
    /// Shared logging entry points: all writes go through the single static FodLogger, created with
    /// RootFolder plus "Log\\", and the static configs below choose the log stream.
    /// </summary>
    public class ComFunc
    {
        public static string RootFolder = "OscillationDetection\\";
        internal static ComLib.ULog FodLogger = new ComLib.ULog(RootFolder + "Log\\", null);
        public static void WriteLog(string logMsg, ComLib.ULogTypeCfg logCfg=null)
        {
            FodLogger.WriteLog(logMsg, logCfg);
        }
        public static void WriteException(Exception e, string logMsg, ComLib.ULogTypeCfg logCfg = null)
        {
            FodLogger.WriteException(e, logMsg, logCfg);
        }
        internal static ComLib.ULogTypeCfg LogCfgForcedOscillationNew = new (
            "ForcedOscillation_New", "", true, true, ComLib.ExpireType.NeverExpire);
        internal static ComLib.ULogTypeCfg LogCfgForcedOscillationNewDetails = new (
            "ForcedOscillation_Detail", "", true, false, ComLib.ExpireType.Yearly);
        internal static ComLib.ULogTypeCfg LogCfgInvalidPhasor = new (
            "InvalidPhasor", "InvalidPhasor\\", true, true, ComLib.ExpireType.Daily);
        internal static ComLib.ULogTypeCfg LogCfgNotification = new (
            "Notification", "", true, true, ComLib.ExpireType.Yearly);
    }

    /// <summary>
    /// Per-phasor state, one instance per current or voltage phasor. The static FramesPerSecond and
    /// NominalFrequency are shared by every instance and are copied from the adapter during
    /// Initialize.
    /// </summary>
    public class DataQualityFlag
    {
        public double AccumulatedAngError = 0;
        public double AccumulatedAngErrorViolationTimes = 0;
        public double AvgFreqError = 0;
        /// <summary>
        /// Wrapped angle error, in degrees, at or above which a frame counts as a violation.
        /// </summary>
        public double AccumulatedAngErrorTh = 40;
        /// <summary>
        /// The phasor reads as invalid until this wall-clock UTC time; MinValue makes it valid from
        /// the start.
        /// </summary>
        public DateTime InValidFlagExpireTime = DateTime.MinValue;
        
        public static int FramesPerSecond { get; set; } = 30;
        public static double NominalFrequency { get; set; } = 60;
        public static double AvgFreqErrorTh => 0.035;
        public static double AvgAbsFreqErrorTh => 0.07;
        public static double AvgAbsFreqError { get; } = 0;

        /// <summary>
        /// Wall-clock deadline for clearing the predicted angle and the violation count. It is
        /// renewed every 30 s, so violations are counted per 30-second window.
        /// </summary>
        private DateTime m_accumulatedAngErrorRestTime = DateTime.UtcNow.AddSeconds(30);
        /// <summary>
        /// Timestamp of the previous checked frame. MinValue makes the first call look like a gap,
        /// so the prediction is seeded from the measured angle.
        /// </summary>
        private DateTime m_previousTime = DateTime.MinValue;
        /// <summary>
        /// Angle predicted by integrating the frequency deviation, in degrees.
        /// </summary>
        private double m_calculatedAngle = 0;
        /// <summary>
        /// Compares against wall-clock time rather than frame timestamps, so an invalid mark lasts
        /// 5 real minutes whatever the data time.
        /// </summary>
        public bool IsValid => DateTime.UtcNow.CompareTo(InValidFlagExpireTime) >= 0;
        /// <summary>
        /// Called once per frame. Predicts the phasor angle by integrating (freq -
        /// NominalFrequency) and compares it with the measured angle in Value1; a persistent
        /// mismatch marks the phasor invalid for 5 minutes.
        /// </summary>
        public void CheckFreqAngConformity(DateTime timeStamp, PairedData phasorData, double freq)
        {
            if (phasorData == null) //phasor angle is not valid 
                return;
            try
            {
                //Dynamically reset integration of phasor angle and frequency
                    if (timeStamp.Subtract(m_previousTime).TotalSeconds * FramesPerSecond > 1.5) //some frames are missing
                    {
                        // A gap wider than 1.5 frame periods breaks the integration, so it
                        // restarts from the measured angle. At 30 fps that means more than 0.05 s
                        // since the previous frame.
                        m_calculatedAngle = phasorData.Value1;  
                    }
                    else
                    {
                        // Each frame advances the predicted angle by the deviation's share of a
                        // cycle. At 30 fps and 60.03 Hz it adds 0.03/30*360 = 0.36 degrees.
                        m_calculatedAngle += ((freq - NominalFrequency) / FramesPerSecond) * 360;
                        // Wraps the difference into about ±180 degrees. A raw difference of 370
                        // gives round(1.03) = 1, so the error is 370 - 360 = 10.
                        AccumulatedAngError = (m_calculatedAngle - phasorData.Value1) - (Math.Round((m_calculatedAngle - phasorData.Value1) / 360) * 360);
                        if (Math.Abs(AccumulatedAngError) >= AccumulatedAngErrorTh)
                        {
                            AccumulatedAngErrorViolationTimes++;
                            // More than 30 violations within one 30-second window mark the phasor
                            // invalid for the next 5 minutes. Each further violation in that
                            // window pushes the expiry out again.
                            if (AccumulatedAngErrorViolationTimes > 30)
                            {
                                InValidFlagExpireTime = DateTime.UtcNow.AddMinutes(5);
                            }
                        }
                        if (DateTime.UtcNow.CompareTo(m_accumulatedAngErrorRestTime) >= 0)
                        {
                            // Every 30 s of wall-clock time the prediction is re-seeded and the
                            // error and counter are cleared. This stops drift from building up and
                            // limits the count to the window.
                            m_accumulatedAngErrorRestTime = DateTime.UtcNow.AddSeconds(30);
                            m_calculatedAngle = phasorData.Value1;
                            AccumulatedAngError = 0;
                            AccumulatedAngErrorViolationTimes = 0;
                        }
                    }
                
                // Skipped when an exception is thrown above, so the next gap check measures from
                // the last frame that completed.
                m_previousTime = timeStamp;
            }
            catch (Exception e)
            {
                ComFunc.WriteException(e, "Exception during data quality check.");
            }
        }

    }
    /// <summary>
    /// Static, so a single output schedule and FREQBuf are shared by all devices passed in.
    /// </summary>
    public static class DataQualityCheck
    {
        /// <summary>
        /// The first report is due two minutes after the type is first used; after that, one report
        /// per hour.
        /// </summary>
        private static DateTime s_nextOutputTime = DateTime.UtcNow.AddMinutes(2);
        /// <summary>
        /// Filled only while RecordBadData is set, and read only for the report.
        /// </summary>
        private static ComLib.UTimeSeriesBuffer<ComLib.TimeStampedValue> FREQBuf = new(30, 70, 0);
        public static bool RecordBadData = false;
        
        /// <summary>
        /// Expects each device's Current and Voltages to already hold this frame's values, since
        /// every flag reads them.
        /// </summary>
        public static void CheckDataQuality(DateTime timestamp, double medianFreq, DeviceExtension[] currents)
        {

            // With no devices or no usable frequency, both the checks and the report are skipped
            // for this frame.
            if (currents.Count() == 0||double.IsNaN(medianFreq))
                return;

            if(RecordBadData)
                FREQBuf.Push(new ComLib.TimeStampedValue(timestamp,medianFreq));

            foreach (var v in currents)
            {
                v.CurrentDataQualityFlag.CheckFreqAngConformity(timestamp,v.Current, medianFreq);
                // Relies on VoltageDataQualityFlag and Voltages having the same length; both are
                // built from VoltageMagnitude.
                for (int i=0;i<v.VoltageDataQualityFlag.Length;i++)
                    v.VoltageDataQualityFlag[i].CheckFreqAngConformity(timestamp, v.Voltages[i], medianFreq);

            }
            
            // The checks run on every frame, but reporting is throttled by wall-clock time.
            if (DateTime.UtcNow.CompareTo(s_nextOutputTime) < 0)
                return;

            s_nextOutputTime = DateTime.UtcNow.AddHours(1);
            StringBuilder msgBuilder = new StringBuilder();
            if (RecordBadData)
            {
                msgBuilder.Append($"FreqBuf,");
                // A null entry prints as an empty field.
                foreach (var v in FREQBuf)
                    msgBuilder.Append($"{v?.Value:F6},");
                msgBuilder.Append($"\r\n");
            }
            foreach (var aDevice in currents)
            {
                for (var i = 0; i < aDevice.VoltageDataQualityFlag.Length; i++)
                    if (!aDevice.VoltageDataQualityFlag[i].IsValid)
                    {
                        var flag = aDevice.VoltageDataQualityFlag[i];
                        msgBuilder.AppendLine($"**V**{aDevice.DeviceLabel}_{aDevice.VoltagePhasorLabel[i]}|FreqErr:{flag.AvgFreqError:F6}(TH:{DataQualityFlag.AvgFreqErrorTh:F3})|AbsFreqErr:{DataQualityFlag.AvgAbsFreqError:F6}(TH:{DataQualityFlag.AvgAbsFreqErrorTh:F3})|Expire:{flag.InValidFlagExpireTime:HH:mm:ss}|,");
                        if(RecordBadData)
                        {
                            msgBuilder.Append($"\tPhasorMag,");
                            msgBuilder.Append($"\r\n");                        
                        }
                    }
                        
            }
            foreach (var aDevice in currents)
            {
                if (!aDevice.CurrentDataQualityFlag.IsValid)
                {
                    var flag = aDevice.CurrentDataQualityFlag;
                    msgBuilder.AppendLine($"**I**{aDevice.DeviceLabel}_{aDevice.CurrentLabel}|FreqErr:{flag.AvgFreqError:F6}(TH:{DataQualityFlag.AvgFreqErrorTh:F3})|AbsFreqErr:{DataQualityFlag.AvgAbsFreqError:F6}(TH:{DataQualityFlag.AvgAbsFreqErrorTh:F3})|Expire:{flag.InValidFlagExpireTime:HH:mm:ss}|,");
                    if (RecordBadData)
                    {
                        msgBuilder.Append($"\tPhasorMag,");
                        msgBuilder.Append($"\r\n");
                    }
                }
            }

            // Nothing is logged when every phasor is valid and RecordBadData is off.
            if(msgBuilder.Length>0)
                ComFunc.WriteLog($"\r\n{msgBuilder}", ComFunc.LogCfgInvalidPhasor);

        }

    }

    /// <summary>
    /// One instance per monitored signal in a sub-band. Envelope height and vote timing read
    /// ParentDetection.CurrentDetectTime rather than the sample timestamp.
    /// </summary>
    public class Detector
    {
        private const double EnvelopeInterval = 0.5; //sec
        /// <summary>
        /// Vote threshold applied to the smoothed envelope height; it is twice the magnitude
        /// threshold.
        /// </summary>
        private readonly double m_envelopHeightThreshold;
        /// <summary>
        /// Number of samples between envelope-height refreshes.
        /// </summary>
        private readonly int m_envelopeInterval;
        /// <summary>
        /// Smoothing divisor of the running average: each new height gets weight 1/ratio.
        /// </summary>
        private readonly int m_avgEnvelopeRatio;
        private readonly ComLib.UEnvelopeBuffer<DataForDetection> m_bufferEnvelope;
        private double m_currentEnvelopHeight;
        private int m_currentEnvelopHeightUpdateCounter;
        public double CurrentAvgEnvelopeHeight = 0;
        /// <summary>
        /// 0 idle, 1 at or above threshold but not yet for long enough, 2 voted.
        /// </summary>
        private int m_forcedOsciVoteStatus;
        /// <summary>
        /// Sum and count of the smoothed height while in state 1; their mean is reported in
        /// ForcedOsciProbabilityStr.
        /// </summary>
        private double m_duringVotingTotal = 0;
        private int m_duringVotingValueCount = 0;

        public string DetectorKey;
        public string ForcedOsciProbabilityStr;
        public DateTime ForcedOsciVoteTime;

        public DeviceExtension MeasurementMetadata;
        public double OsciMagThreshold;
        public OscillationDataType OscillationDataType = OscillationDataType.NONE;
        public double OsciMagnitude = -1;
        public OscillationSubBandDetector ParentDetection;

        public Detector(string detectorKey, OscillationSubBandDetector parentDetection, double osciMagThreshold)
        {
            DetectorKey = detectorKey;
            ParentDetection = parentDetection;
            OsciMagThreshold = osciMagThreshold;
            m_envelopHeightThreshold = osciMagThreshold * 2;

            // At 30 fps this is floor(30*0.5) = 15. The counter test is strictly greater, so the
            // height is refreshed every 16th sample.
            m_envelopeInterval = (int)Math.Floor(parentDetection.FramesPerSecond * EnvelopeInterval);
            // Example: an EnvelopeResolution of 10 gives floor(10/4/0.5) = 5. Any result below 3
            // is raised to 3.
            m_avgEnvelopeRatio = (int)Math.Floor(ParentDetection.EnvelopeResolution/4/EnvelopeInterval);
            if(m_avgEnvelopeRatio<3)
                m_avgEnvelopeRatio = 3;
            // Sets the vote time to MaxValue. The status is already 0, so the setter returns
            // without logging.
            Reset();

            Buffer = new ComLib.UTimeSeriesBuffer<DataForDetection>(ParentDetection.FramesPerSecond,
                ParentDetection.BufferLen, 0);
            m_bufferEnvelope = new ComLib.UEnvelopeBuffer<DataForDetection>(
                ParentDetection.FramesPerSecond,ParentDetection.BufferLen, parentDetection.EnvelopeResolution, DataForDetection.GetValue);
            ComFunc.WriteLog($"***Detector {DetectorKey}\tInitial Threshold\t{m_envelopHeightThreshold}");
        }


        public ComLib.UTimeSeriesBuffer<DataForDetection> Buffer { get; }
        public ComLib.UEnvelopeLineBuffer<DataForDetection> EnvelopUp => m_bufferEnvelope.UpperEnvelopeLine;
        public ComLib.UEnvelopeLineBuffer<DataForDetection> EnvelopLow => m_bufferEnvelope.LowerEnvelopeLine;

        /// <summary>
        /// The setter logs each change before storing it. When leaving a non-zero state, the log
        /// includes the time elapsed since ForcedOsciVoteTime. Assigning the current value does
        /// nothing.
        /// </summary>
        private int ForcedOsciVoted
        {
            get => m_forcedOsciVoteStatus;
            set
            {
                if (m_forcedOsciVoteStatus == value)
                    return;


                string durationStr = m_forcedOsciVoteStatus > 0 ? $" Duration {ParentDetection.CurrentDetectTime.Subtract(ForcedOsciVoteTime).TotalSeconds:F0} s, TH {ParentDetection.DurationThresholdInSecond:F0}({ForcedOsciVoteTime:HH:mm:ss.fff}->{ParentDetection.CurrentDetectTime:HH:mm:ss.fff})" : "";
                ComFunc.WriteLog($"[{DetectorKey}]\t[{ParentDetection.CurrentDetectTime:HH:mm:ss.fff}]\tForcedOsci {m_forcedOsciVoteStatus} -> {value}, AvgEnvelopeHeight: {CurrentAvgEnvelopeHeight:F2}(Threshold={m_envelopHeightThreshold:F2}){durationStr}");
                m_forcedOsciVoteStatus = value;
            }
        }


        public bool IsForcedOsciVoted => ForcedOsciVoted == 2;

        public bool ExceedForcedTh => CurrentAvgEnvelopeHeight >= m_envelopHeightThreshold*0.7; // this flag is used to identify "suspicious" sub-band before 2nd FFT

        public int GetMemoryObjCount_buf()
        {
            return Buffer.GetMemoryObjCount();
        }
        public int GetMemoryObjCount_env()
        {
            return m_bufferEnvelope.GetMemoryObjCount();
        }

        /// <summary>
        /// The sample must be buffered and the average refreshed before the vote reads
        /// CurrentAvgEnvelopeHeight.
        /// </summary>
        public void Detect(DateTime ts, double dataValue)
        {
            var mea = new DataForDetection(ts, dataValue);
            RawDataProcessAndBuffer(mea);
            AvgEnvelopeBasedVote();
        }

        private void RawDataProcessAndBuffer(DataForDetection oneMea)
        {
            Buffer.Push(oneMea);

            //update upper and lower envelop
            m_bufferEnvelope.Push(oneMea);


            if (++m_currentEnvelopHeightUpdateCounter > m_envelopeInterval) //must be greater.
            {
                m_currentEnvelopHeight = m_bufferEnvelope.GetEnvelopeHeight(ParentDetection.CurrentDetectTime);
                // Caps a single height at four times the magnitude threshold (twice the vote
                // threshold), so one spike cannot lift the average far above it.
                if (m_currentEnvelopHeight > OsciMagThreshold*4)
                    m_currentEnvelopHeight = OsciMagThreshold*4;
                m_currentEnvelopHeightUpdateCounter = 0;
                
                //To compute CurrentAvgEnvelopeHeight=CurrentAvgEnvelopeHeight*(1- 1/m_avgEnvelopeRatio)+m_currentEnvelopHeight/m_avgEnvelopeRatio;
                if (CurrentAvgEnvelopeHeight <= 0)
                    CurrentAvgEnvelopeHeight = m_currentEnvelopHeight;
                // The first refresh seeds the average with the height itself, so the average does
                // not climb up from zero. Example with ratio 5: an average of 2 and a new height
                // of 4 give 2*4/5 + 4/5 = 2.4.
                CurrentAvgEnvelopeHeight = CurrentAvgEnvelopeHeight * (m_avgEnvelopeRatio - 1) / m_avgEnvelopeRatio +
                                           m_currentEnvelopHeight / m_avgEnvelopeRatio;
            }
            // Accumulates once per sample, not once per refresh, so the mean covers every frame of
            // the candidate period.
            if (ForcedOsciVoted == 1)
            {
                m_duringVotingTotal += CurrentAvgEnvelopeHeight;
                m_duringVotingValueCount++;

            }

        }


        /// <summary>
        /// Trims both buffers with the same cutoff so they cover the same span.
        /// </summary>
        public void RemoveOldData(DateTime oldTimeThreshold)
        {
            Buffer.RemoveOldData(oldTimeThreshold);
            m_bufferEnvelope.RemoveOldData(oldTimeThreshold);
        }

        /// <summary>
        /// Clears the vote without touching the envelope average or the buffers.
        /// </summary>
        public void Reset()
        {
            ForcedOsciVoteTime = DateTime.MaxValue;
            ForcedOsciVoted = 0;
        }


        /// <summary>
        /// Example with a 120 s duration threshold. When the average reaches the threshold, the
        /// vote time is stamped. Staying at or above it for 120 s of data time reaches state 2;
        /// dropping below first returns to 0. A state-2 vote is cleared only when the parent's
        /// event is not confirmed, more than 180 s have passed since the vote time, and the average
        /// is below threshold.
        /// </summary>
        public void AvgEnvelopeBasedVote()
        {
            var currentAvgHeight = CurrentAvgEnvelopeHeight;
            var currentT = ParentDetection.CurrentDetectTime;
            if (ForcedOsciVoted == 0 && currentAvgHeight >= m_envelopHeightThreshold)
            {
                ForcedOsciVoted = 1;
                ForcedOsciVoteTime = currentT;
                // Starts a fresh tally for this candidate period.
                m_duringVotingTotal = 0;
                m_duringVotingValueCount = 0;
                

            }

            if (ForcedOsciVoted == 1)
            {
                if (currentAvgHeight < m_envelopHeightThreshold)
                    ForcedOsciVoted = 0;
                else if (currentT.Subtract(ForcedOsciVoteTime).TotalSeconds >= ParentDetection.DurationThresholdInSecond)
                {
                    ForcedOsciVoted = 2;
                    // Records the mean smoothed height of the candidate period, or an empty string
                    // when no sample was counted.
                    ForcedOsciProbabilityStr = m_duringVotingValueCount>0? $"[AvgEnv {m_duringVotingTotal/m_duringVotingValueCount:F3},ThF{m_envelopHeightThreshold:F2}]":"";
                }

            }

            // if voted, reset when out of voting flag or 1.5 times duration has passed
            if (    ParentDetection.EventConfirmed
                    || ForcedOsciVoted != 2
                    || !(currentT.Subtract(ForcedOsciVoteTime).TotalSeconds >
                         1.5 * ParentDetection.DurationThresholdInSecond)
                    || !(currentAvgHeight < m_envelopHeightThreshold)) return;

            // Sec: set votes to 0
            ForcedOsciVoted = 0;
            // Cleared after the setter runs, so its log line can still report the duration from
            // the old vote time.
            ForcedOsciVoteTime = DateTime.MaxValue;
            ForcedOsciProbabilityStr = "";
        }

        /// <summary>
        /// Sets each buffered sample's DetrendedValue to its value minus the value at Buffer.Tail,
        /// so the Tail sample itself becomes zero.
        /// </summary>
        public void ReDetrendValue()
        {
            if (Buffer.Count==0||Buffer.Tail==null)
                return;
            double meanValue = Buffer.Tail.Value;
            foreach (var d in Buffer)
            {
                if (d == null)
                    continue;
                d.DetrendedValue = d.Value - meanValue;
            }
        }
    }

    /// <summary>
    /// A timestamped sample with fields for derived values; DetrendedValue is set by
    /// ReDetrendValue.
    /// </summary>
    public class DataForDetection :ComLib.TimeStampedValue
    {
        public DataForDetection( DateTime timeStamp,double value) :base( timeStamp, value)
        {
        }

        public double DetrendedValue;
        public double FilteredV;
        public double DFTMag;

        /// <summary>
        /// Accessor handed to the envelope buffer to read the raw value.
        /// </summary>
        public static ComLib.GetValue<DataForDetection> GetValue
        {
            get { return a => a.Value; }
        }
        /// <summary>
        /// These accessors cast the base TimeStamped to DataForDetection, so they throw
        /// InvalidCastException if given any other subtype.
        /// </summary>
        public static ComLib.GetValue<ComLib.TimeStamped> GetValueGen => A => ((DataForDetection)A).Value;
        public static ComLib.GetValue<ComLib.TimeStamped> GetDetrendGen => A => ((DataForDetection)A).DetrendedValue;
        public static ComLib.GetValue<ComLib.TimeStamped> GetDFTMagGen = A => ((DataForDetection)A).DFTMag;
        public static ComLib.GetValue<ComLib.TimeStamped> GetFilteredValue = A => ((DataForDetection)A).FilteredV;

    }
    /// <summary>
    /// Per-device record built by the adapter from its VIFSet. Phasor pairs hold the angle in
    /// Value1 and the magnitude in Value2; PQ holds MW in Value1 and MVar in Value2.
    /// </summary>
    public class DeviceExtension : VIFCalculatedMeasurementBase.VIFSet
    {
        public double BaseKV;
        public string Phase;
        public double Longitude;
        public double Latitude;
        public DataQualityFlag CurrentDataQualityFlag;
        public DataQualityFlag[] VoltageDataQualityFlag;
        public string[] VoltagePhasorLabel;
        public PairedData Current;
        public PairedData[] Voltages;
        public PairedData PQ;
        /// <summary>
        /// Called every frame before values are loaded, so any measurement missing from the frame
        /// stays NaN. New objects are allocated each time.
        /// </summary>
        public void ClearValues()
        {
            Current = new PairedData(){Value1=double.NaN, Value2 = double.NaN};
            Voltages = VoltageMagnitude.Select(x => new PairedData(){Value1=double.NaN,Value2=double.NaN}).ToArray();
            PQ = new PairedData(){Value1=double.NaN, Value2 = double.NaN};
        }

    }
}
