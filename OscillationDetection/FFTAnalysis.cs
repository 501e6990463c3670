/*
 * Watches a set of per-unit detectors for a sustained oscillation and confirms it by spectral
 * analysis of their buffered samples. Analyze is meant to be called repeatedly. It opens an event
 * once enough detectors have voted, waits for a scheduled analysis time, and then runs
 * FurtherAnalysis. FurtherAnalysis takes an FFT of each voted unit's recent window, measures how
 * concentrated the spectrum is, and groups units by peak frequency to pick a dominant mode. The
 * pass that picks the mode reports the start to the trigger object and may write an HTML chart
 * report; later passes only check that the spectrum stays concentrated near that mode. The event
 * ends through ForcedOsciEnds and Reset when the detectors go quiet, the spectrum spreads out, or
 * the re-trigger interval passes.
 */
using OscillationDetection.ComLib;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;


namespace OscillationDetection
{
    /// <summary>
    /// All event state lives in the fields below and is cleared together by Reset;
    /// DateTime.MaxValue in the time fields means not set or not scheduled.
    /// </summary>
    public class FFTAnalysis
    {
        readonly OscillationSubBandDetector triggerObj;
        readonly Dictionary<string, Detector> pmuDetectorList;
        readonly int fftAvgWindowToRemoveDc;
        /// <summary>
        /// Number of consecutive quiet Analyze calls allowed before an open event is treated as
        /// stopped; the 101st quiet call ends it.
        /// </summary>
        readonly int m_forcedOsciIsStoppingCntTh = 100;

        /// <summary>
        /// Dominant mode, chosen once per event by the first pass with enough concentrated units;
        /// while m_dominantModeFrequencyIsDetermined is set, later passes only look for peaks
        /// within 0.02 Hz of this frequency.
        /// </summary>
        double m_dominantModeFrequency;
        bool m_dominantModeFrequencyIsDetermined;
        ModeInformation m_dominantModeInfo;
        double m_dominantModeMaxMag;

        DateTime m_forcedOsciEndTime = DateTime.MaxValue;
        /// <summary>
        /// m_forcedOsciDetected means enough votes opened an event; m_forcedOsciConfirmed means at
        /// least one FFT pass since then returned true.
        /// </summary>
        bool m_forcedOsciConfirmed;
        bool m_forcedOsciDetected;
        /// <summary>
        /// Counts consecutive Analyze calls in which no detector exceeds its forced threshold; any
        /// call with one above it sets the count back to zero.
        /// </summary>
        int m_forcedOsciIsStopping;
        DateTime m_forcedOsciStartTime = DateTime.MaxValue;
        /// <summary>
        /// When Analyze next runs FurtherAnalysis; it is also the end of the analysed sample
        /// window.
        /// </summary>
        DateTime m_furtherAnalysisTime = DateTime.MaxValue;
        /// <summary>
        /// Set by the pass that picks the dominant mode; from then on the concentration and
        /// magnitude thresholds are relaxed to 80%.
        /// </summary>
        bool m_furtherAnalyzed;
        bool m_hasConcentratedSpectrum;
        string m_reportFolder = string.Empty;

        /// <summary>
        /// The detector dictionary is kept by reference, so analysis and Reset act on the same
        /// Detector objects the caller feeds; the report folder is read once here.
        /// </summary>
        public FFTAnalysis(OscillationSubBandDetector trigger, Dictionary<string, Detector> detectors, int fftWindow)
        {
            triggerObj = trigger;
            pmuDetectorList = detectors;
            fftAvgWindowToRemoveDc = fftWindow;
            m_reportFolder = trigger.ReportFolder;
        }

        public void Analyze()
        {
            // With an event open, first track whether the disturbance has died out, then run the
            // scheduled FFT pass once its time arrives.
            if (m_forcedOsciDetected)
            {
                int cntExceedForcedTh = pmuDetectorList.Count(x => x.Value.ExceedForcedTh);
                m_forcedOsciIsStopping = cntExceedForcedTh == 0 ? m_forcedOsciIsStopping + 1 : 0;
                if (m_forcedOsciIsStopping > m_forcedOsciIsStoppingCntTh)
                {
                    m_forcedOsciIsStopping = 0;
                    if(m_forcedOsciConfirmed)
                    {
                        // End time is moved back by the quiet stretch, with each quiet call
                        // counted as one frame: at 30 frames per second, 100 / 30 = 3.33 s before
                        // the current detect time.
                        m_forcedOsciEndTime = triggerObj.CurrentDetectTime.AddSeconds(-1.0 * m_forcedOsciIsStoppingCntTh / triggerObj.FramesPerSecond);
                        m_furtherAnalysisTime = triggerObj.CurrentTime;
                        ComFunc.WriteLog($"\tExecuting FINAL FFT analysis, time is {m_furtherAnalysisTime:yyyy-MM-dd HH:mm:ss}", ComFunc.LogCfgForcedOscillationNewDetails);

                        // One last pass over the data before the event is closed; its result is
                        // not used.
                        FurtherAnalysis(); //Final further analysis.

                        ForcedOsciEnds("No Perturbed PMU.");
                    }
                    else
                    {
                        ComFunc.WriteLog($"\tDisturbance stops before executing FFT analysis. ", ComFunc.LogCfgForcedOscillationNewDetails);
                        Reset(); //false alarm, reset the detector
                    }
                }

                // After either stop branch above, Reset has set m_furtherAnalysisTime to
                // DateTime.MaxValue, so this returns as well.
                if (triggerObj.CurrentTime.CompareTo(m_furtherAnalysisTime) < 0)
                {
                    return;
                }
                ComFunc.WriteLog($"\tFurther analysis and FFT, time is {m_furtherAnalysisTime:yyyy-MM-dd HH:mm:ss}", ComFunc.LogCfgForcedOscillationNewDetails);
                bool forcedOsciConfirmed = FurtherAnalysis();// Further analysis by FFT
                ComFunc.WriteLog($"\tFFT analysis result is {forcedOsciConfirmed}", ComFunc.LogCfgForcedOscillationNewDetails);
                // Re-trigger applies only when an interval is configured and the event is already
                // confirmed. With a 600 s interval and a start at 10:00:00, a pass at 10:10:05
                // gives 605 ≥ 600, so the event is closed even if its spectrum is still
                // concentrated, and the next votes can open a new one.
                bool rTrigger = (triggerObj.ReTriggerSameEventInterval > 0.0 && m_forcedOsciConfirmed) ?  triggerObj.CurrentTime.Subtract(m_forcedOsciStartTime).TotalSeconds >= triggerObj.ReTriggerSameEventInterval : false;

                if (forcedOsciConfirmed && !rTrigger)
                {
                    m_forcedOsciConfirmed = true; // Get a confident decision
                    // While the event stays confirmed, passes repeat every PostEventInSecond / 2
                    // seconds, for example every 30 s for 60, until a pass fails or a stop
                    // condition is hit.
                    m_furtherAnalysisTime = triggerObj.CurrentTime.AddSeconds(triggerObj.PostEventInSecond / 2);
                    ComFunc.WriteLog($"\tNext FFT analysis time is {m_furtherAnalysisTime:yyyy-MM-dd HH:mm:ss}", ComFunc.LogCfgForcedOscillationNewDetails);
                    return; //Continue to wait for the second FFT analysis.
                }

                // Reached when the pass failed or re-trigger is due; no further pass is scheduled.
                m_furtherAnalysisTime = DateTime.MaxValue;
                if (!m_forcedOsciConfirmed) //FFT analysis failed 1st time.
                {
                    ComFunc.WriteLog($"\tNot a forced oscillation, no concentrated spectrum.", ComFunc.LogCfgForcedOscillationNewDetails);
                }
                else
                {
                    m_forcedOsciEndTime = triggerObj.CurrentDetectTime;
                    if (rTrigger)
                    {
                        ForcedOsciEnds("Forced oscillation is marked stopped for re-triggering.");
                    }
                    else
                    {
                        ForcedOsciEnds("Forced oscillation stopped, No Concentrated Spectrum.");
                    }
                }
                // Also covers the unconfirmed path, which does not go through ForcedOsciEnds.
                Reset();
                return;

            }
            else // No disturbance, check if there's enough voted pmus
            {
                // With no event open, the start time is recomputed from the votes on every call.
                m_forcedOsciStartTime = DateTime.MaxValue; // Reset m_forcedOsciStartTime
                List<Detector> votedPmus = pmuDetectorList
                    .Where(x => x.Value.IsForcedOsciVoted)
                    .Select(y => y.Value).ToList();

                if (votedPmus.Count < triggerObj.VoteCountThreshold)
                {
                    return;
                }

                m_forcedOsciDetected = true;
                // The Where is evaluated lazily against the start time that the loop body keeps
                // raising, so only later votes pass it and the start time ends as the latest vote
                // time: votes at 10:00:01, 10:00:03 and 10:00:02 give 10:00:03.
                foreach (Detector dt in votedPmus.Where(f => m_forcedOsciStartTime == DateTime.MaxValue || f.ForcedOsciVoteTime.CompareTo(m_forcedOsciStartTime) > 0))
                {
                    m_forcedOsciStartTime = dt.ForcedOsciVoteTime; // Forced oscillation start time.
                }
                m_forcedOsciIsStopping = 0;

                // The first pass waits PostEventInSecond after the start so that the window holds
                // post-event data, but never less than one second from now. With a 60 s post-event
                // span, a start 55 s ago waits 5 s, while a start 70 s ago waits 1 s.
                m_furtherAnalysisTime = m_forcedOsciStartTime.AddSeconds(triggerObj.PostEventInSecond);
                TimeSpan analysisGap = m_furtherAnalysisTime.Subtract(triggerObj.CurrentTime);
                if (analysisGap.TotalSeconds < 1)
                {
                    m_furtherAnalysisTime = triggerObj.CurrentTime.AddSeconds(1);
                }

                ComFunc.WriteLog($"ForcedOsci detected = true, FO start time:{m_forcedOsciStartTime:HH:mm:ss.fff}, Further Analysis time:{m_furtherAnalysisTime:HH:mm:ss.fff}");

                // The new event starts unconfirmed and with full thresholds; the dominant-mode
                // fields are cleared only by Reset.
                m_furtherAnalyzed = false;
                m_forcedOsciConfirmed = false;

                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                sb.Append($"============== [{triggerObj.Name}] Sustained disturbance detected================\r\n");
                sb.Append($"\t{votedPmus.Count.ToString()} PMU voted:");
                foreach (Detector f in votedPmus)
                {
                    sb.Append($"{f.DetectorKey},");
                }
                sb.Append($"\r\n\tVoted Time:{m_forcedOsciStartTime:yyyy-MM-dd HH:mm:ss}\r\n");
                sb.Append($"\tFFT Analysis Time will be:{m_furtherAnalysisTime:yyyy-MM-dd HH:mm:ss}");

                ComFunc.WriteLog(sb.ToString(), ComFunc.LogCfgForcedOscillationNewDetails);
            }
        }

        /// <summary>
        /// Logs the end to both log configurations, passes the end time to the trigger, then clears
        /// all event state.
        /// </summary>
        void ForcedOsciEnds(string reason)
        {
            ComFunc.WriteLog($"\tEnd time:{m_forcedOsciEndTime:yyyy-MM-dd HH:mm:ss.fff}, reason:{reason}, GUID:{triggerObj.OscillationGuid}", ComFunc.LogCfgForcedOscillationNew);
            ComFunc.WriteLog($"\tEnd time:{m_forcedOsciEndTime:yyyy-MM-dd HH:mm:ss.fff}, reason:{reason}, GUID:{triggerObj.OscillationGuid}", ComFunc.LogCfgForcedOscillationNewDetails);

            triggerObj.Notify_UpdateOscillationEndTime(m_forcedOsciEndTime);

            Reset();
        }
        /// <summary>
        /// Clears each detector's own state as well as this object's event flags, stop counter,
        /// schedule, concentration flag and dominant-mode frequency; m_dominantModeInfo and
        /// m_dominantModeMaxMag are not cleared here.
        /// </summary>
        void Reset()
        {
            foreach (KeyValuePair<string, Detector> x in pmuDetectorList)
            {
                x.Value.Reset();
            }
            m_forcedOsciDetected = false;
            m_forcedOsciStartTime = DateTime.MaxValue;
            m_forcedOsciIsStopping = 0;

            m_furtherAnalysisTime = DateTime.MaxValue;
            m_furtherAnalyzed = false;

            m_hasConcentratedSpectrum = false;
            m_forcedOsciConfirmed = false;

            m_dominantModeFrequencyIsDetermined = false;
            m_dominantModeFrequency = 0.0;
            ComFunc.WriteLog($"----Reset.", ComFunc.LogCfgForcedOscillationNewDetails);
        }
        /// <summary>
        /// Returns true when enough voted units have a concentrated spectrum. On the pass that
        /// picks the dominant mode, it also requires that enough units share that mode and that it
        /// is strong enough; on success it notifies the trigger and writes the report. Along the
        /// way it trims each detector's buffer, re-detrends it and writes FilteredV and DFTMag into
        /// the samples.
        /// </summary>
        bool FurtherAnalysis()
        {
            ComFunc.WriteLog("======FFT further analysis=======", ComFunc.LogCfgForcedOscillationNewDetails);

            m_hasConcentratedSpectrum = false;
            // The three time-series lists become the report's chart panels for raw data, detrended
            // data with envelopes, and sliding DFT magnitude; spectraData becomes its spectrum
            // panel.
            List<Tuple<IEnumerable<TimeStamped>, GetValue<TimeStamped>, string>> timeSeriesData = new List<Tuple<IEnumerable<TimeStamped>, GetValue<TimeStamped>, string>>();
            List<Tuple<IEnumerable<TimeStamped>, GetValue<TimeStamped>, string>> timeSeriesDataEx = new List<Tuple<IEnumerable<TimeStamped>, GetValue<TimeStamped>, string>>();
            List<Tuple<IEnumerable<TimeStamped>, GetValue<TimeStamped>, string>> timeSeriesDataExDFT = new List<Tuple<IEnumerable<TimeStamped>, GetValue<TimeStamped>, string>>();
            List<Tuple<IEnumerable<(double Key, double Value)>, string>> spectraData = new List<Tuple<IEnumerable<(double Key, double Value)>, string>>();
            List<SpectrumAndMaxMag> concentratedSpectraAndMaxes = new List<SpectrumAndMaxMag>();
            int votedPMUsWithConcentratedS = 0;
            string votedPMUs = "";
            double maxMag = 0.0;
            HashSet<Detector> spectrumVoterDetectors = new HashSet<Detector>();

            ComFunc.WriteLog($"\t\t\tThe units count is {pmuDetectorList.Count}", ComFunc.LogCfgForcedOscillationNewDetails);
            foreach ((string spectrumMetricName, Detector detector) in pmuDetectorList)
            {
                if (!detector.IsForcedOsciVoted)
                {
                    continue;
                }
                try
                {
                    // Drops samples older than the pre-event plus post-event span before the
                    // analysis time.
                    detector.RemoveOldData(m_furtherAnalysisTime.AddSeconds(-1 * triggerObj.PreEventInSecond - triggerObj.PostEventInSecond));
                    // Needs 70% of the expected span, capped at the buffer length. With Pre 30 s,
                    // Post 60 s, BufferLen 120 s and 30 frames/s, that is min(90, 120) × 30 × 0.7
                    // = 1890 samples.
                    if (detector.Buffer.Count < Math.Min(triggerObj.PreEventInSecond + triggerObj.PostEventInSecond, triggerObj.BufferLen) * triggerObj.FramesPerSecond * 0.7)
                    {
                        ComFunc.WriteLog($"\t\t\tUnit {detector.DetectorKey} was skipped due to lack of data. Buffer count: " + detector.Buffer.Count.ToString() + ", expected count=0.7 x " + (Math.Min(triggerObj.PreEventInSecond + triggerObj.PostEventInSecond, triggerObj.BufferLen) * triggerObj.FramesPerSecond).ToString(), ComFunc.LogCfgForcedOscillationNewDetails);
                        continue;
                    }
                    detector.ReDetrendValue();

                    List<double> sampleValues = new List<double>();
                    List<DataForDetection> sampleValuesEx = new List<DataForDetection>();
                    // Only the post-event part, strictly between this time and the analysis time,
                    // is transformed; the pre-event part stays in the buffer for plotting.
                    DateTime dataStartTime = m_furtherAnalysisTime.AddSeconds(-triggerObj.PostEventInSecond);

                    sampleValues.AddRange(detector.Buffer
                        .Where(detection => detection != null && detection.TimeStamp.CompareTo(dataStartTime) > 0 && detection.TimeStamp.CompareTo(m_furtherAnalysisTime) < 0)
                        .Select(detection => detection.Value));
                    // The same samples as objects, so DFTGetDuration can write FilteredV and
                    // DFTMag back into them.
                    sampleValuesEx.AddRange(detector.Buffer.Where(detection => detection != null && detection.TimeStamp.CompareTo(dataStartTime) > 0 && detection.TimeStamp.CompareTo(m_furtherAnalysisTime) < 0));

                    if (sampleValues.Count < 100)
                    {
                        ComFunc.WriteLog("\t\t\tUnit " + detector.DetectorKey + " was skipped due to lack of data.", ComFunc.LogCfgForcedOscillationNewDetails);
                        continue;
                    }

                    IEnumerable<(double, Complex)> spectrumComplex = ComLib.FFT.FFTAnalyzeComplex(sampleValues, triggerObj.FramesPerSecond, fftAvgWindowToRemoveDc, 0.0, false);
                    if (spectrumComplex == null)
                    {
                        ComFunc.WriteLog("\t\t\tUnit " + detector.DetectorKey + " was skipped due to NULL spectrum returned.", ComFunc.LogCfgForcedOscillationNewDetails);
                        continue;
                    }

                    double maxFreq = 0.0;
                    double maxMagSquare = 0.0;
                    double maxFreqPhase = 0.0;
                    double binCount = 0.0;
                    double concentrationIndex = 0.0;
                    double totalMagSquare = 0.0;
                    // maxMag is reused for each unit, so it must restart at zero before the peak
                    // search.
                    maxMag = 0;

                    // Bins below 0.02 Hz are left out of both the peak and the total, so near-DC
                    // content does not dilute the index.
                    foreach ((double freq, Complex phasor) in spectrumComplex.Where(t => t.Item1 >= 0.02))
                    {
                        // The peak must lie inside the band, but the total below counts every bin
                        // at 0.02 Hz or above, including out-of-band bins.
                        if (phasor.Magnitude > maxMag && freq >= triggerObj.FreqBandLow && freq <= triggerObj.FreqBandHigh)
                        {
                            // Once the dominant mode is fixed, only bins within 0.02 Hz of it can
                            // become the peak, so a unit peaking elsewhere keeps a low maxMag and
                            // index.
                            if (!m_dominantModeFrequencyIsDetermined || Math.Abs(freq - m_dominantModeFrequency) < 0.02)
                            {
                                maxFreq = freq;
                                maxMag = phasor.Magnitude;
                                maxFreqPhase = phasor.Phase;
                                maxMagSquare = phasor.Magnitude * phasor.Magnitude;
                            }
                        }
                        totalMagSquare += phasor.Magnitude * phasor.Magnitude;
                        binCount += 1;
                    }
                    if (binCount > 0)
                    {
                        // Index is peak power over mean bin power. With 200 bins, total power 40
                        // and peak power 10, it is 10 × 200 / 40 = 50; a flat spectrum gives about
                        // 1. It stays 0 if no in-band bin qualifies.
                        concentrationIndex = maxMagSquare * binCount / totalMagSquare;
                    }

                    IEnumerable<(double, double)> spectrumSeriesForPlot = spectrumComplex.Select(x => (x.Item1, x.Item2.Magnitude));
                    // The label carries key, peak frequency, magnitude and index; it serves both
                    // as the log line and as the spectrum series name.
                    SpectrumAndMaxMag spectrumPoints = new SpectrumAndMaxMag((spectrumSeriesForPlot, $"{detector.DetectorKey}A[F{maxFreq:0.00},M{maxMag:0.00},E{concentrationIndex:0}]"), maxMag, maxFreq, maxFreqPhase)
                    {
                        EnergyConcentrateIndex = concentrationIndex,
                        SpectrumKey = spectrumMetricName
                    };

                    // After m_furtherAnalyzed, both limits drop to 80%, so a slight dip does not
                    // end a confirmed event: with limits of 20 and 0.5, later passes accept an
                    // index of 16 and a magnitude of 0.4.
                    if ((concentrationIndex >= triggerObj.MaxPSDRatioThreshold && maxMag >= detector.OsciMagThreshold) ||
                        (m_furtherAnalyzed && concentrationIndex >= triggerObj.MaxPSDRatioThreshold*0.8 && maxMag >= detector.OsciMagThreshold*0.8))
                    {
                        // Fraction of sliding DFT magnitudes at the peak frequency that reach the
                        // same magnitude limit used above; it appears as a percentage in the DFT
                        // series name.
                        double dftDuration = DFTGetDuration(sampleValuesEx, triggerObj.FramesPerSecond, maxFreq, m_furtherAnalyzed?detector.OsciMagThreshold * 0.8 :detector.OsciMagThreshold, fftAvgWindowToRemoveDc);
                        concentratedSpectraAndMaxes.Add(spectrumPoints);
                        ComFunc.WriteLog($"\t**\t{spectrumPoints.Series.Item2}", ComFunc.LogCfgForcedOscillationNewDetails);

                        if (detector.IsForcedOsciVoted)
                        {
                            votedPMUsWithConcentratedS++;
                            votedPMUs += detector.DetectorKey + ",";
                            spectrumVoterDetectors.Add(detector);
                            detector.OsciMagnitude = maxMag;
                        }

                        // The series refer to the detector buffers and envelopes themselves, so
                        // the report plots whatever they hold at that moment, including the DFTMag
                        // values just written.
                        timeSeriesData.Add(new Tuple<IEnumerable<TimeStamped>, GetValue<TimeStamped>, string>(detector.Buffer, DataForDetection.GetValueGen, detector.DetectorKey + "_Data*"));
                        timeSeriesDataEx.Add(new Tuple<IEnumerable<TimeStamped>, GetValue<TimeStamped>, string>(detector.Buffer, DataForDetection.GetDetrendGen, detector.DetectorKey + "_DataD*"));
                        timeSeriesDataEx.Add(new Tuple<IEnumerable<TimeStamped>, GetValue<TimeStamped>, string>(detector.EnvelopUp, DataForDetection.GetDetrendGen, detector.DetectorKey + "_Up"));
                        timeSeriesDataEx.Add(new Tuple<IEnumerable<TimeStamped>, GetValue<TimeStamped>, string>(detector.EnvelopLow, DataForDetection.GetDetrendGen, detector.DetectorKey + "_Low"));

                        timeSeriesDataExDFT.Add(new Tuple<IEnumerable<TimeStamped>, GetValue<TimeStamped>, string>(detector.Buffer, DataForDetection.GetDFTMagGen, maxFreq.ToString("F2") + "Hz_" + (dftDuration * 100).ToString("F0") + "%_" + detector.DetectorKey));
                    }
                    else
                    {
                        ComFunc.WriteLog("\t\t" + spectrumPoints.Series.Item2, ComFunc.LogCfgForcedOscillationNewDetails);
                    }

                }
                catch (Exception ex)
                {
                    // A failing unit is logged and skipped; the remaining units are still analysed
                    // and counted.
                    ComFunc.WriteLog("\t\t\tException was caught. Unit ID is " + detector.DetectorKey + ", Exception:" + ex.Message, ComFunc.LogCfgForcedOscillationNewDetails);
                    continue;
                }
            }

            ComFunc.WriteLog($"\t{concentratedSpectraAndMaxes.Count} units with concentrated spectrum.", ComFunc.LogCfgForcedOscillationNewDetails);
            // Counts units concentrated at any frequency; the dominant-mode check below is
            // stricter.
            m_hasConcentratedSpectrum = concentratedSpectraAndMaxes.Count >= triggerObj.VoteCountThreshold;

            // Descending peak magnitude, so the first match found below is the strongest.
            concentratedSpectraAndMaxes.Sort((x, y) => y.MaxMag.CompareTo(x.MaxMag));

            #region forced oscillation FFT section
            // Detect forced oscillation
            if (!m_hasConcentratedSpectrum || m_dominantModeFrequencyIsDetermined)
            {
                // Returns here when too few units qualify or the mode is already chosen, so
                // grouping, notification and the report happen only on the pass that first picks
                // the mode.
                return m_hasConcentratedSpectrum;
            }
            // Units are grouped by peak frequency rounded to 0.01 Hz: peaks at 0.781 and 0.779
            // share key 0.78, while 0.786 falls under 0.79.
            Dictionary<double, ModeInformation> modeSpectrums = new Dictionary<double, ModeInformation>();

            foreach (SpectrumAndMaxMag spec in concentratedSpectraAndMaxes)
            {
                if (spec.SpectrumKey == null)
                {
                    continue;
                }
                double keyDouble = Math.Round(spec.MaxFreq, 2);
                string commentString = $"{spec.SpectrumKey}(M{spec.MaxMag:F5} E{spec.EnergyConcentrateIndex:F0}";
                if (modeSpectrums.TryGetValue(keyDouble, out ModeInformation mi))
                {
                    mi.AddMagnitude(spec.MaxMag, spec.SpectrumKey);
                    mi.Comment += "\r\n" + commentString;
                }
                else
                {
                    modeSpectrums.Add(keyDouble, new ModeInformation(keyDouble, spec.MaxMag, commentString, spec.SpectrumKey));
                }
            }

            maxMag = 0;
            // The Where is evaluated lazily against the running maxMag, so each accepted entry has
            // a larger total than the last and the final one is the largest; an entry with an
            // equal total does not replace it.
            foreach (KeyValuePair<double, ModeInformation> d in modeSpectrums.Where(kvp => kvp.Value.TotalMagnitude > maxMag))
            {
                maxMag = d.Value.TotalMagnitude;
                m_dominantModeFrequency = d.Key;
                m_dominantModeInfo = d.Value;
                m_dominantModeFrequencyIsDetermined = true;
            }

            // Because of the sort, the first unit within 0.02 Hz of the dominant frequency has the
            // largest peak near it; this value is only logged.
            foreach (SpectrumAndMaxMag spec in concentratedSpectraAndMaxes.Where(spec => Math.Abs(spec.MaxFreq - m_dominantModeFrequency) < 0.02))
            {
                m_dominantModeMaxMag = spec.MaxMag;
                break;
            }
            if (!m_furtherAnalyzed && m_dominantModeInfo != null)
            {
                // Set before the check, so a failed check still marks the pass as done.
                m_furtherAnalyzed = true;
                // Enough units must share the same dominant mode, not merely show concentration at
                // any frequency, and its largest magnitude must reach the threshold.
                if (m_dominantModeInfo.Count >= triggerObj.VoteCountThreshold && m_dominantModeInfo.MaxMagnitude >= triggerObj.OscillationMagThresholdP)
                {
                    // Detectors go to the trigger in descending order of the peak magnitude stored
                    // on each in this pass.
                    List<Detector> descendingDs = spectrumVoterDetectors.ToList();
                    descendingDs.Sort((a, b) => b.OsciMagnitude.CompareTo(a.OsciMagnitude));
                    triggerObj.Notify_OscillationStart(m_forcedOsciStartTime, m_dominantModeFrequency, descendingDs); //use first oscillation time as reported oscillation time
                    ComFunc.WriteLog($"-------------------------\r\nForced oscillation is detected. " +
                                        $"\r\n\tStart time:{m_forcedOsciStartTime:yyyy-MM-dd HH:mm:ss.fff}" +
                                    $"\r\n\tDominant mode: {m_dominantModeFrequency:F2}Hz" +
                                    $"\r\n\tMaximum Freq Amplitude:{m_dominantModeMaxMag:F4}Hz" +
                                    $"\r\nGUID: {triggerObj.OscillationGuid}", ComFunc.LogCfgForcedOscillationNew);
                    ComFunc.WriteLog($"\tVoted PMUs ({votedPMUsWithConcentratedS}): {votedPMUs}", ComFunc.LogCfgForcedOscillationNew);
                }
                else
                {
                    if (m_dominantModeInfo.Count < triggerObj.VoteCountThreshold)
                    {
                        ComFunc.WriteLog($"\t\tInsufficient units ({m_dominantModeInfo.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)}) " +
                                         $"with the dominant mode {m_dominantModeInfo.Frequency:F2} Hz.", ComFunc.LogCfgForcedOscillationNewDetails);
                    }
                    if (m_dominantModeInfo.MaxMagnitude < triggerObj.OscillationMagThresholdP)
                    {
                        ComFunc.WriteLog($"\t\tMax oscillation magnitude {m_dominantModeInfo.MaxMagnitude:F6} < threshold {triggerObj.OscillationMagThresholdP:F5}.", ComFunc.LogCfgForcedOscillationNewDetails);
                    }

                    // Returning false here, although enough units were concentrated, makes Analyze
                    // treat the candidate event as not confirmed; its Reset then clears the
                    // dominant mode.
                    m_hasConcentratedSpectrum = false;
                    return false;
                }
            }
            #endregion

            if (m_hasConcentratedSpectrum)
            {
                foreach (SpectrumAndMaxMag q in concentratedSpectraAndMaxes)
                {
                    spectraData.Add(new Tuple<IEnumerable<(double, double)>, string>(q.Series.Item1, q.Series.Item2));
                }
                // A report is written only when a folder is configured, and the folder is created
                // if missing.
                if (!string.IsNullOrEmpty(m_reportFolder))
                {
                    // Any plotting failure is swallowed, so report problems never change the
                    // returned result.
                    try
                    {
                        ComFunc.WriteLog($"\t\tPlotting...", ComFunc.LogCfgForcedOscillationNewDetails);

                        List<Tuple<string, List<Tuple<IEnumerable<TimeStamped>, GetValue<TimeStamped>, string>>>> allData =
                            new List<Tuple<string, List<Tuple<IEnumerable<TimeStamped>, GetValue<TimeStamped>, string>>>>()
                            {
                            new Tuple<string, List<Tuple<IEnumerable<TimeStamped>, GetValue<TimeStamped>, string>>> (("Power(MW/MVAR)"), timeSeriesData),
                            new Tuple<string, List<Tuple<IEnumerable<TimeStamped>, GetValue<TimeStamped>, string>>> (("Detrend Power(MW/MVAR)"), timeSeriesDataEx),
                            new Tuple<string, List<Tuple<IEnumerable<TimeStamped>, GetValue<TimeStamped>, string>>> (("Osci magnitude"), timeSeriesDataExDFT),
                            };

                        List<Tuple<string, List<Tuple<IEnumerable<(double, double)>, string>>>> spectrums = new List<Tuple<string, List<Tuple<IEnumerable<(double, double)>, string>>>> {
                            new Tuple<string, List<Tuple<IEnumerable<(double, double)>, string>>>(("FFT Spectrum"), spectraData),
                            };
                        string reportTitle = $"Sustained Oscillation @ {m_forcedOsciStartTime:yyyy-MM-dd HH.mm.ss}";

                        if (!System.IO.Directory.Exists(m_reportFolder))
                        {
                            System.IO.Directory.CreateDirectory(m_reportFolder);
                        }

                        // The file name uses dots in the time because colons are not allowed in
                        // Windows file names.
                        ComLib.ChartPlotter.CreateReport(System.IO.Path.Combine(m_reportFolder, $"[{triggerObj.Name}]{m_forcedOsciStartTime.ToString("yyyy-MM-dd HH.mm.ss")}.html"), reportTitle, allData, 1600, 500, m_forcedOsciStartTime, m_forcedOsciStartTime.AddSeconds(-1 * triggerObj.PreEventInSecond), spectrums);
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            return m_hasConcentratedSpectrum;
        }
        /// <summary>
        /// Measures for how much of the data an oscillation at OsciFreq stays at or above
        /// threshold. It does this by sliding a single-frequency DFT over the DC-removed samples,
        /// and it stores the filtered value and the magnitude on each sample.
        /// </summary>
        public static double DFTGetDuration(List<DataForDetection> data, double ValuePerSecond, double OsciFreq, double threshold, int AveWindowToRemoveDC)
        {
            // The window spans whole cycles, about three seconds' worth and at least one. At 1.2
            // Hz that is round(3.6) = 4 cycles, and at 30 frames/s 4 × 30 / 1.2 = 100 samples; at
            // 0.5 Hz Math.Round(1.5) rounds to even, giving 2 cycles. Whole cycles keep the
            // reference tables periodic over the window.
            int Cycle = (int)Math.Max(Math.Round(OsciFreq * 3), 1);
            int FramCount = (int)Math.Round(Cycle * ValuePerSecond / OsciFreq);
            // Data shorter than one window gives no magnitudes, so the duration is 0.
            if (data == null || data.Count < FramCount)
            {
                return 0;
            }

            List<double> cosfunc = new List<double>();
            List<double> sinfunc = new List<double>();
            double angle_rad = 0;
            for (int ii = 0; ii < FramCount; ii++)
            {
                angle_rad = 2 * Math.PI * Cycle / FramCount * ii;
                cosfunc.Add(Math.Cos(angle_rad));
                sinfunc.Add(Math.Sin(angle_rad));
            }

            List<double> magNA = new List<double>();
            double sumcos = 0, sumsin = 0;
            int periodIndex = 0;
            double durationCnt = 0;

            List<double> values = data.Select(X => X.Value).ToList();
            // DC is removed with the same averaging window as the FFT; the filtered values are
            // then written back into the samples.
            values = ComLib.FFT.RemoveAvg(values, AveWindowToRemoveDC);
            for (int ii = 0; ii < data.Count; ii++)
            {
                data[ii].FilteredV = values[ii];
                // The sample leaving the window, ii - FramCount, has the same index modulo
                // FramCount. So the same table entry removes its contribution, and the sums always
                // cover the last FramCount samples without being recomputed.
                periodIndex = ii % FramCount;
                sumcos += values[ii] * cosfunc[periodIndex];
                sumsin += values[ii] * sinfunc[periodIndex];

                // The first magnitude comes at ii == FramCount; the first FramCount samples get no
                // DFTMag here.
                if (ii >= FramCount)
                {
                    sumcos -= values[ii - FramCount] * cosfunc[periodIndex];
                    sumsin -= values[ii - FramCount] * sinfunc[periodIndex];
                    // Scaled by 2/N, this gives the amplitude of a sinusoid at OsciFreq: a pure
                    // A·cos at that frequency over whole cycles sums to A·N/2, which yields A.
                    double dftmag = 2 * Math.Sqrt((sumcos / FramCount) * (sumcos / FramCount) + (sumsin / FramCount) * (sumsin / FramCount));
                    data[ii].DFTMag = dftmag;
                    magNA.Add(dftmag);
                    if (dftmag >= threshold)
                    {
                        durationCnt += 1;
                    }
                }
            }

            double durtime = 0;
            if (magNA.Count > 0)
            {
                // With 400 samples and N = 100 there are 300 magnitudes; if 150 reach the
                // threshold, the result is 0.5.
                durtime = durationCnt / magNA.Count;
            }
            return durtime;
        }
    }
}
