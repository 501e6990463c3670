using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using Gemstone;
using Gemstone.ComponentModel.DataAnnotations;
using Gemstone.Diagnostics;
using Gemstone.IO;
using Gemstone.Numeric;
using Gemstone.Numeric.Analysis;
using Gemstone.StringExtensions;
using Gemstone.Threading.SynchronizedOperations;
using Gemstone.Timeseries;
using Gemstone.Timeseries.Adapters;
using OscillationSourceLocationAdapters.Model;
using PIAdapters;

namespace OscillationSourceLocationAdapters;

/// <summary>
/// DEF SCADA Computation: uses SCADA data to attempt to compare Oscillation Source Localization to PMU results.
/// </summary>
[Description("DEF SCADA Computation: uses SCADA data to attempt to compare Oscillation Source Localization to PMU results.")]
public class SCADAComputationAdapter : FacileActionAdapterBase
{
    /// <summary>
    /// SCADA Tag
    /// </summary>
    protected class SCADATag
    {
        /// <summary>
        /// Gets or sets the name of the MVAR tag.
        /// </summary>
        public string MVARTagName { get; set; }
        /// <summary>
        /// Gets or sets the Generator ID of the tag.
        /// </summary>
        public string GeneratorID { get; set; }
        /// <summary>
        /// Gets or sets the station where the unit is located.
        /// </summary>
        public string Station { get; set; }
        /// <summary>
        /// Gets or sets the name of the MW tag.
        /// </summary>
        public string MWTagName { get; set; }
    }

    #region Parameters
    /// <summary>
    /// Gets or sets the setting for threshold in MW. Generator outputs below this threshold are ignored.
    /// </summary>
    [ConnectionStringParameter]
    [Description("Threshold to ignore unit outputs. (in MW/MVar)")]
    [DefaultValue(50)]
    [LabelAttribute("MW/MVar Threshold")]
    public double MWThreshold { get; set; }

    /// <summary>
    /// Gets or sets the total number of DE components to be used for training and classifying unknown data.
    /// </summary>
    [ConnectionStringParameter]
    [DefaultValue(15)]
    [Description("Number of transmission elements to be used in classifier (5...15)")]
    [LabelAttribute("Number of DE Components")]
    public int NumDEComponents { get; set; }

    /// <summary>
    /// Gets or sets the classification file for the classification training. 
    /// </summary>
    [ConnectionStringParameter]
    [Description("Defines the classification file used for DE labels")]
    [DefaultValue("")]
    [LabelAttribute("Classification File")]
    public string ClassificationFile { get; set; }

    /// <summary>
    /// Gets or sets the file specifying the location of the Generators in a tag file.
    /// </summary>
    [ConnectionStringParameter]
    [Description("Defines the file containing the SCADA Tags")]
    [DefaultValue("")]
    [LabelAttribute("SCADA Tag File")]
    public string SCADAMappingFile { get; set; }

    /// <summary>
    /// Gets or sets the settings specifying how much additional time should be considered when reading SCADA data.
    /// </summary>
    [ConnectionStringParameter]
    [Description("Defines the additional timneframe used for SCADA over the PMU study Intervall in seconds.")]
    [DefaultValue(60.0)]
    [LabelAttribute("SCADA Additional TimeFrame")]
    public double AdditionalTime { get; set; }

    /// <summary>
    /// Gets or sets the settings specifying  the SCADA sampling intervall used.
    /// </summary>
    [ConnectionStringParameter]
    [Description("Defines the interpolated sampling intervall for SCADA data in seconds. A 0 means no interpolation is used.")]
    [DefaultValue(1)]
    [LabelAttribute("SCADA Sampling Intervall (s)")]
    public int SCADASamplingRate { get; set; }

    /// <summary>
    /// Gets or sets the location to save the report.
    /// </summary>
    [ConnectionStringParameter]
    [Description("Specifies the Folder where the Report files are being saved.")]
    [DefaultValue("Logs\\scadaAnalysis\\")]
    public string ReportFolder { get; set; }
    #endregion

    #region Members

    private MeasurementKey m_eventMeasurement;

    private readonly LongSynchronizedOperation m_compute;
    private ConcurrentQueue<(ComputationDetails Calculation, Guid ComputationID)> m_identificationQueue;

    private List<DELabel> m_deLabels;
    private Matrix<double> m_deNum;

    private List<SCADATag> m_scadaTags;

    #endregion

    /// <summary>
    /// Initializes a <see cref="SCADAComputationAdapter"/>.
    /// </summary>
    public SCADAComputationAdapter()
    {
        // Runs Analyze on a single worker, so queued events are processed one at a time in arrival
        // order.
        m_compute = new LongSynchronizedOperation(Analyze, ex => OnProcessException(MessageLevel.Error, ex));
    }

    /// <inheritdoc />
    public override bool SupportsTemporalProcessing => false;

    /// <summary>
    /// Loads and validates parameter <see cref="AdapterBase.ConnectionString" />.
    /// </summary>
    public override void Initialize()
    {
        base.Initialize();

        // Exactly one input key is required because that key carries the event alarm that triggers
        // the study.
        if (InputMeasurementKeys is null || InputMeasurementKeys.Length != 1)
            throw new InvalidOperationException("Exactly 1 valid event measurement is required.");

        if (string.IsNullOrEmpty(ClassificationFile))
            throw new InvalidOperationException("Classification file is required.");

        if (string.IsNullOrEmpty(SCADAMappingFile))
            throw new InvalidOperationException("SCADA mapping file is required.");

        if (OutputMeasurements is null || OutputMeasurements.Length != 1)
            throw new InvalidOperationException("Exactly 1 valid outputmeasurement measurement is required.");

        // Relative paths are resolved before the existence checks, so the checks and the later
        // reads use the same absolute path.
        ClassificationFile = FilePath.GetAbsolutePath(ClassificationFile);
        SCADAMappingFile = FilePath.GetAbsolutePath(SCADAMappingFile);

        if (!File.Exists(ClassificationFile))
            throw new InvalidOperationException("Classification file '" + ClassificationFile + "' does not exist.");

        if (!File.Exists(SCADAMappingFile))
            throw new InvalidOperationException("SCADA mapping file '" + SCADAMappingFile + "' does not exist.");

        // The earlier check already requires exactly one output, so this condition cannot be met
        // here.
        if (OutputMeasurements != null && OutputMeasurements.Length > 1)
            throw new InvalidOperationException("Only up to 1 output measurement is allowed.");

        // The queue is created here rather than in the constructor, so GetShortStatus and
        // QueueMeasurementsForProcessing depend on Initialize having run.
        m_identificationQueue = new();

        (m_deLabels, m_deNum) = DELabel.LoadFromClassificationFile(ClassificationFile);

        // The tag list order fixes the column order of the power matrices, and rank entries index
        // back into it.
        LoadSCADAMappingFile();
    }

    private void LoadSCADAMappingFile()
    {
        m_scadaTags = new List<SCADATag>();

        using (StreamReader stream = new StreamReader(SCADAMappingFile))
        {
            // The first line is treated as a header and skipped.
            if (!stream.EndOfStream)
                stream.ReadLine();

            while (!stream.EndOfStream)
            {
                string line = stream.ReadLine();

                if (string.IsNullOrWhiteSpace(line))
                    continue;

                // Columns are station, generator ID, MW tag and MVAR tag; extra columns are
                // ignored, and lines with fewer than four are dropped.
                string[] columns = line.Split(",");

                if (columns.Length < 4)
                    continue;

                m_scadaTags.Add(new SCADATag() { MWTagName = columns[2], MVARTagName = columns[3], Station = columns[0], GeneratorID = columns[1] });
            }
        }
    }

    private void Analyze()
    {
        // Drains every queued event in one run, so events enqueued while a run is active are still
        // processed.
        while (m_identificationQueue.TryDequeue(out (ComputationDetails Calculation, Guid ComputationID) t))
            Analyze(t.Calculation, t.ComputationID);
    }

    private void Analyze(ComputationDetails computation, Guid computationID)
    {
        SCADAIdentificationDetails scadaResults = new SCADAIdentificationDetails()
        {
            LatLong = Array.Empty<double[]>(),
            AlarmTime = computation.AlarmTime,
            Frequency = computation.Frequency,
            ComputationID = computationID
        };

        // The window starts AdditionalTime seconds before the study start to give the SCADA read
        // more history. For example, with a start of -30 s and 60 s extra, the read begins 90 s
        // before the alarm.
        DateTime start = computation.AlarmTime.AddSeconds(computation.StudyIntervalStart - AdditionalTime);
        DateTime end = computation.AlarmTime.AddSeconds(computation.StudyIntervalEnd);

        if (PIBufferAdapter.Default == null)
        {
            OnStatusMessage(MessageLevel.Error, "PI Buffer Adapter is not available.");
            return;
        }

        // Units with one empty tag contribute only the other tag; units with both empty contribute
        // none.
        string[] tags = m_scadaTags.SelectMany(tag =>
        {
            if (string.IsNullOrEmpty(tag.MWTagName) || string.IsNullOrEmpty(tag.MVARTagName))
                return string.IsNullOrEmpty(tag.MWTagName) ? (string.IsNullOrEmpty(tag.MVARTagName) ? Array.Empty<string>() : new[] { tag.MVARTagName }) : new[] { tag.MWTagName };
            return new[] { tag.MWTagName, tag.MVARTagName };
        }).ToArray();

        Dictionary<string, List<Tuple<long, double>>>? data = PIBufferAdapter.Default.ReadBuffer(start, end, tags, SCADASamplingRate);

        if (data.Count == 0)
        {
            OnStatusMessage(MessageLevel.Warning, "SCADA Tags not found");
            return;
        }

        // Invalid data check
        if (!data.Any(item => item.Value.Count > 0))
        {
            OnStatusMessage(MessageLevel.Warning, $"No SCADA data found for the specified interval. ({start.ToString()} to {end.ToString()})");
            return;
        }

        // Columns are sized to the longest series. Shorter series leave trailing zeros, which can
        // affect the threshold and mileage steps.
        int max = data.Select(item => item.Value.Count).Max();

        Matrix<double> mwMatrix = new Matrix<double>(max, m_scadaTags.Count, 0);
        Matrix<double> mvarMatrix = new Matrix<double>(max, m_scadaTags.Count, 0);

        // Create matrix
        int j = 0;
        foreach (SCADATag row in m_scadaTags)
        {
            // A column stays all zeros when its tag returned no data, so the threshold step drops
            // it.
            if (data.ContainsKey(row.MWTagName))
                mwMatrix.ReplaceSubmatrix(new Matrix<double>(data[row.MWTagName].Select(pt => pt.Item2).ToArray(), 1), 0, j);

            if (data.ContainsKey(row.MVARTagName))
                mvarMatrix.ReplaceSubmatrix(new Matrix<double>(data[row.MVARTagName].Select(pt => pt.Item2).ToArray(), 1), 0, j);
            j++;
        }

        (mwMatrix, int[] idMW) = RemoveColumnByThreshold(mwMatrix, 1);

        (mvarMatrix, int[] idMVAR) = RemoveColumnByThreshold(mvarMatrix, 1);

        if (idMW.Length == 0 && idMVAR.Length == 0)
        {
            OnStatusMessage(MessageLevel.Error, $"All SCADA data found for the specified interval is below the threshold.");
            return;
        }

        (mwMatrix, int[] id_mw) = RemoveColumnByThreshold(mwMatrix, .2);

        (mvarMatrix, int[] id_mvar) = RemoveColumnByThreshold(mvarMatrix, .2);

        // Maps second-pass positions back through the first-pass IDs, giving indexes into
        // m_scadaTags.
        idMW = id_mw.Select(i => idMW[i]).ToArray();
        idMVAR = id_mvar.Select(i => idMVAR[i]).ToArray();

        if (idMW.Length == 0 && idMVAR.Length == 0)
        {
            OnStatusMessage(MessageLevel.Error, $"All SCADA data found for the specified interval is from generators that have been switched off.");
            return;
        }

        // Mileage is the sum of absolute sample-to-sample changes after the steady state is
        // removed, so larger values mean more oscillation energy.
        double[] mileageMW = GetMileage(mwMatrix, 1000);
        double[] mileageMvar = GetMileage(mvarMatrix, 1000);

        // Normalize with recpect to each other
        double mw_max = mileageMW.DefaultIfEmpty().Max();
        double mvar_max = mileageMvar.DefaultIfEmpty().Max();
        // Both series are divided by the shared maximum, so MW and MVAR indexes stay comparable
        // and the top unit scores 1. A side with no units counts as 0.
        double maxMileage = Math.Max(mw_max, mvar_max);

        mileageMW = mileageMW.Select(d => d / maxMileage).ToArray();
        mileageMvar = mileageMvar.Select(d => d / maxMileage).ToArray();

        List<SCADARankDetails> mileages = new List<SCADARankDetails>();

        List<(int, double)> mwrank = mileageMW.Zip(idMW, (mileage, id) => (id, mileage)).OrderByDescending(item => item.Item2).ToList();
        List<(int, double)> mvarank = mileageMvar.Zip(idMVAR, (mileage, id) => (id, mileage)).OrderByDescending(item => item.Item2).ToList();

        // Whichever quantity holds the overall maximum sets the primary ordering; units found only
        // in the other list are appended after it in that list's order.
        if (mw_max > mvar_max)
        {
            mileages = mwrank.Select(index => new SCADARankDetails()
            {
                Lattitude = 0,
                Longitude = 0,
                Line = m_scadaTags[index.Item1].GeneratorID,
                Substation = m_scadaTags[index.Item1].Station,
                MVARIndex = 0,
                MWIndex = index.Item2
            }).ToList();

            foreach ((int, double) index in mvarank)
            {
                // Rank positions line up with mileages because the list was built from mwrank in
                // the same order and additions only go on the end.
                int val = mwrank.FindIndex(item => item.Item1 == index.Item1);

                if (val >= 0)
                    mileages[val].MVARIndex = index.Item2;
                else
                    mileages.Add(new SCADARankDetails()
                    {
                        Lattitude = 0,
                        Longitude = 0,
                        Line = m_scadaTags[index.Item1].GeneratorID,
                        Substation = m_scadaTags[index.Item1].Station,
                        MVARIndex = index.Item2,
                        MWIndex = 0,
                    });
            }
        }
        else
        {
            mileages = mvarank.Select(index => new SCADARankDetails()
            {
                Lattitude = 0,
                Longitude = 0,
                Line = m_scadaTags[index.Item1].GeneratorID,
                Substation = m_scadaTags[index.Item1].Station,
                MVARIndex = index.Item2,
                MWIndex = 0,
            }).ToList();
            foreach ((int, double) index in mwrank)
            {
                int val = mvarank.FindIndex(item => item.Item1 == index.Item1);

                if (val >= 0)
                    mileages[val].MWIndex = index.Item2;
                else
                    mileages.Add(new SCADARankDetails()
                    {
                        Lattitude = 0,
                        Longitude = 0,
                        Line = m_scadaTags[index.Item1].GeneratorID,
                        Substation = m_scadaTags[index.Item1].Station,
                        MWIndex = index.Item2,
                        MVARIndex = 0,
                    });
            }
        }

        scadaResults.Rank = mileages.ToArray();

        outputToFile(start, scadaResults);

        AlarmMeasurement alarm = new AlarmMeasurement();
        // The first alarm is stamped at the window start and the second at the window end, and
        // both share one AlarmID so consumers can pair them.
        alarm.Timestamp = Ticks.RoundToSubsecondDistribution(start, FramesPerSecond);
        alarm.AlarmTimestamp = scadaResults.AlarmTime;
        alarm.Value = 1; // Signals that the event is ready to be processed
        alarm.AlarmID = Guid.NewGuid();

        AlarmMeasurement alarm2 = new AlarmMeasurement();
        alarm2.Timestamp = Ticks.RoundToSubsecondDistribution(end, FramesPerSecond);
        alarm2.AlarmTimestamp = Ticks.RoundToSubsecondDistribution(end, FramesPerSecond);
        alarm2.Value = 1; // Signals that the event is ready to be processed
        alarm2.AlarmID = alarm.AlarmID;

        alarm.Metadata = MeasurementKey.LookUpBySignalID(OutputMeasurements[0].ID).Metadata;
        alarm.SetAlarmDetails(scadaResults);

        alarm2.Metadata = MeasurementKey.LookUpBySignalID(OutputMeasurements[0].ID).Metadata;
        // The second alarm reuses the details attached to the first, falling back to the local
        // object if they cannot be read back.
        alarm2.SetAlarmDetails(alarm.GetAlarmDetails<SCADAIdentificationDetails>() ?? scadaResults);

        OnNewMeasurements(new List<IMeasurement>(2) { alarm, alarm2 });

    }

    private void outputToFile(Ticks start, SCADAIdentificationDetails detail)
    {

        if (string.IsNullOrEmpty(ReportFolder))
            return;

        // Check if Report Directory Exists
        if (!Directory.Exists(ReportFolder))
            Directory.CreateDirectory(ReportFolder);

        // Define report name
        string logFileName = Path.Combine(ReportFolder, start.ToString("yyyy-MM-ddTHH.mm.ss") + ".txt");

        try
        {
            // If Write throws, the writer is not closed.
            StreamWriter file = new StreamWriter(logFileName);
            StringBuilder stringBuilder = new StringBuilder();

            stringBuilder.Append(detail.WriteToFile());

            file.Write(stringBuilder.ToString());
            file.Close();
        }
        catch (Exception ex)
        {
            OnStatusMessage(MessageLevel.Warning, "Could not write report file " + logFileName + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Computes the mileage of each signal by using a variation mode decomposition method.
    /// </summary>
    /// <param name="x">Input matrix, every row represents a sample, every column represents signal.</param>
    /// <param name="penalityFactor">Alpha, the bandwidth constraint. Penalty factor for decomposition of modes.</param>
    /// <returns>Array where every entry is the mileage for a different signal.</returns>
    public double[] GetMileage(Matrix<double> x, double penalityFactor)
    {
        Matrix<double> yn = SteadyStateRemoval(x, penalityFactor);

        // Row-wise differences of the decomposed signal; the result has one row fewer than the
        // input.
        Matrix<double> mileage = yn.GetSubmatrix(0, 0, yn.NRows - 1, yn.NColumns) - yn.GetSubmatrix(1, 0, yn.NRows - 1, yn.NColumns);

        mileage = mileage.TransformByValue(Math.Abs);

        return mileage.ColumnSums;
    }

    /// <summary>
    /// Computes the steady state removal using a variation of mode decomposition.
    /// </summary>
    /// <param name="x">Input Matrix, every row represents a sample, every column represents a signal.</param>
    /// <param name="penalityFactor">Alpha, the bandwidth constraint. Penalty factor for decomposition of modes.</param>
    /// <returns>Matrix of signals with removed steady state.</returns>
    public Matrix<double> SteadyStateRemoval(Matrix<double> x, double penalityFactor)
    {
        // A matrix with no columns, as when every unit of one quantity was dropped, gives none.
        Matrix<double> yn = new Matrix<double>(x.NRows, 0, 0);


        for (int i = 0; i < x.NColumns; i++)
        {
            // Modes are summed, excluding the last column, to rebuild each signal without the
            // steady-state component.
            Matrix<double> u = VariableModeDecomposition.vmd(x.GetColumn(i), 500, 5, penalityFactor);
            double[] sumPMUModes = u.GetSubmatrix(0, 0, u.NRows, u.NColumns - 1).RowSums;

            // Output is sized from the first column's decomposition, so every column must yield
            // the same number of samples.
            if (i == 0)
                yn = new Matrix<double>(sumPMUModes.Length, x.NColumns, 0);

            for (int j = 0; j < yn.NRows; j++)
                yn[j][i] = sumPMUModes[j];
        }
        return yn;
    }

    private (Matrix<double> matrix, int[] IDs) RemoveColumnByThreshold(Matrix<double> inputMatrix, double percentage)
    {

        // An empty matrix passes through with no IDs, which the caller treats as no units kept.
        if (inputMatrix.NRows == 0 || inputMatrix.NColumns == 0)
            return (inputMatrix, Array.Empty<int>());

        // The threshold test uses only the trailing fraction of rows. For example, 100 rows with
        // 0.2 skips 80 and tests the last 20.
        int start = (int)Math.Floor(inputMatrix.NRows * (1d - percentage));
        List<int> idsToKeep = new List<int>();

        for (int column = 0; column < inputMatrix.NColumns; column++)
        {

            double[] subset = inputMatrix.GetColumnEnumerable(column).Skip(start).ToArray();

            // MWThreshold is applied to MVAR columns as well.
            if (subset.Max() > MWThreshold || subset.Min() < -MWThreshold)
                idsToKeep.Add(column);
        }

        Matrix<double> retMatrix = new Matrix<double>(inputMatrix.NRows, idsToKeep.Count, 0);

        int newColumn = 0;
        foreach (int currentOldColumn in idsToKeep)
        {
            for (int i = 0; i < retMatrix.NRows; i++)
                retMatrix[i][newColumn] = inputMatrix[i][currentOldColumn];
            newColumn++;
        }

        return (retMatrix, idsToKeep.ToArray());
    }


    /// <summary>
    /// Returns a brief status of this <see cref="SCADAComputationAdapter"/> that can be
    /// displayed in the UI.
    /// </summary>
    /// <param name="maxLength">Maximum number of available characters for display.</param>
    /// <returns>A short one-line status of this <see cref="SCADAComputationAdapter"/>.</returns>
    public override string GetShortStatus(int maxLength)
    {
        StringBuilder status = new StringBuilder();

        status.AppendFormat("Currently waiting to process: {0} events", m_identificationQueue.Count);
        return status.ToString().TruncateRight(maxLength);
    }

    /// <inheritdoc />
    public override void QueueMeasurementsForProcessing(IEnumerable<IMeasurement> measurements)
    {
        if (!Enabled)
            return;

        foreach (IMeasurement measurement in measurements)
        {
            OnStatusMessage(MessageLevel.Info, "received input measurements.");

            // Only alarms with Value 1 start a study; other measurements are ignored.
            if (measurement is AlarmMeasurement { Value: 1 } alarm)
            {
                ComputationDetails? details = alarm.GetAlarmDetails<ComputationDetails>();

                if (details == null)
                {
                    OnStatusMessage(MessageLevel.Error, "Could not deserialize DEF computation details");
                    continue;
                }

                m_identificationQueue.Enqueue((details, alarm.AlarmID));

                // If a run is already active, this requests another pass, so the new entry is
                // still processed.
                m_compute.TryRunAsync();
                OnStatusMessage(MessageLevel.Info, $"DEF SCADA computation enqueued at {measurement.Timestamp}.");
            }
        }
    }
}
