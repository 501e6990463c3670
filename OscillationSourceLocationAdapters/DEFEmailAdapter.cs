/*
 * Turns raised alarm measurements into notification emails about an oscillation source.
 * QueueMeasurementsForProcessing follows each alarm to an identification record in the database
 * and queues it, with any visualization record, on m_identificationQueue. A synchronized operation
 * then drains that queue on a background run. For each item, SendEmail walks from the
 * identification to its computation record and then to its oscillation record. It builds the body
 * text, writes a report file, attaches the files and sends through one shared mail client.
 * Initialize must run first, because it creates the queue and loads the SMTP and report settings
 * into that client.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text;
using Gemstone.Configuration;
using Gemstone.Data;
using Gemstone.Data.Model;
using Gemstone.Diagnostics;
using Gemstone.StringExtensions;
using Gemstone.Threading.SynchronizedOperations;
using Gemstone.Timeseries;
using Gemstone.Timeseries.Adapters;
using Gemstone.Timeseries.Model;
using Newtonsoft.Json;
using OscillationDetection;
using OscillationSourceLocationAdapters.Model;

namespace OscillationSourceLocationAdapters;

/// <summary>
/// DEF Email adapter.
/// </summary>
[Description("DEF Email Notifier: sends an email message including attachments about an oscillation.")]
public class DEFEmailAdapter : FacileActionAdapterBase
{
    /// <summary>
    /// Runs SendAlarm with at most one run at a time. A TryRunAsync request made while a run is
    /// active makes the operation run again once the current run finishes, so nothing enqueued is
    /// left waiting.
    /// </summary>
    private readonly LongSynchronizedOperation m_createMessage;
    /// <summary>
    /// Pairs each identification with the visualization record that led to it, or null when the
    /// alarm pointed straight at the identification. QueueMeasurementsForProcessing fills it and
    /// SendAlarm empties it. Initialize creates it, so it is null until Initialize has run.
    /// </summary>
    private ConcurrentQueue<(IdentificationDetails, VisualInformation?)> m_identificationQueue = null!;

    /// <summary>
    /// Holds both the connection settings exposed by the properties below and the per-message Body
    /// and Attachments. SendEmail overwrites those last two on this single instance for every
    /// message, so sends depend on m_createMessage running them one after another.
    /// </summary>
    private readonly Gemstone.Net.Smtp.Mail m_mailClient;


    /// <summary>
    /// Creates an instance of <see cref="DEFEmailAdapter"/>.
    /// </summary>
    public DEFEmailAdapter()
    {
        // Any exception thrown during a drain, including a failed Send, is reported as an error
        // and ends that run. Items still queued stay there until the next TryRunAsync call.
        m_createMessage = new LongSynchronizedOperation(() => SendAlarm(), ex => OnProcessException(MessageLevel.Error, ex));
        m_mailClient = new Gemstone.Net.Smtp.Mail();
    }

    #region [ Constructors ]

    #endregion

    #region [ Properties ]

    /// <summary>
    /// Define the e-mail address of the message sender.
    /// </summary>
    [ConnectionStringParameter]
    [Description("Define the e-mail address of the message sender.")]
    public string From
    {
        get => m_mailClient.From;
        set => m_mailClient.From = value;
    }

    /// <summary>
    /// Define the comma-separated or semicolon-separated e-mail address list of the e-mail message recipients.
    /// </summary>
    [ConnectionStringParameter]
    [Description("Define the comma-separated or semicolon-separated e-mail address list of the e-mail message recipients.")]
    [DefaultValue("")]
    public string ToRecipients
    {
        get => m_mailClient.ToRecipients;
        set => m_mailClient.ToRecipients = value;
    }

    /// <summary>
    /// Define the comma-separated or semicolon-separated e-mail address list of the e-mail message carbon copy (CC) recipients.
    /// </summary>
    [ConnectionStringParameter]
    [Description("Define the comma-separated or semicolon-separated e-mail address list of the e-mail message carbon copy (CC) recipients.")]
    [DefaultValue("")]
    public string CcRecipients
    {
        // The getter maps a null value on the mail client to an empty string, so callers never see
        // null. The same pattern is used for the other optional fields.
        get => m_mailClient.CcRecipients ?? string.Empty;
        set => m_mailClient.CcRecipients = value;
    }

    /// <summary>
    /// Define the comma-separated or semicolon-separated e-mail address list of the e-mail message blank carbon copy (BCC) recipients.
    /// </summary>
    [ConnectionStringParameter]
    [Description("Define the comma-separated or semicolon-separated e-mail address list of the e-mail message blank carbon copy (BCC) recipients.")]
    [DefaultValue("")]
    public string BccRecipients
    {
        get => m_mailClient.BccRecipients ?? string.Empty;
        set => m_mailClient.BccRecipients = value;
    }

    /// <summary>
    /// Define the subject of the e-mail message.
    /// </summary>
    [ConnectionStringParameter]
    [Description("Define the subject of the e-mail message.")]
    [DefaultValue("DEF Identification Notification")]
    public string Subject
    {
        get => m_mailClient.Subject ?? string.Empty;
        set => m_mailClient.Subject = value;
    }

    /// <summary>
    /// Define the name or IP address of the SMTP server to be used for sending the e-mail message.
    /// </summary>
    [ConnectionStringParameter]
    [Description("Define the name or IP address of the SMTP server to be used for sending the e-mail message.")]
    public string SmtpServer
    {
        get => m_mailClient.SmtpServer;
        set => m_mailClient.SmtpServer = value;
    }

    /// <summary>
    /// Define the username used to authenticate to the SMTP server.
    /// </summary>
    [ConnectionStringParameter]
    [Description("Define the username used to authenticate to the SMTP server.")]
    [DefaultValue("")]
    public string UserName
    {
        get => m_mailClient.UserName ?? string.Empty;
        set => m_mailClient.UserName = value;
    }

    /// <summary>
    /// Define the password used to authenticate to the SMTP server.
    /// </summary>
    [ConnectionStringParameter]
    [Description("Define the password used to authenticate to the SMTP server.")]
    [DefaultValue("")]
    public string Password
    {
        get => m_mailClient.Password ?? string.Empty;
        set => m_mailClient.Password = value;
    }

    /// <summary>
    /// Define the flag that determines whether to use SSL when communicating with the SMTP server.
    /// </summary>
    [ConnectionStringParameter]
    [Description("Define the flag that determines whether to use SSL when communicating with the SMTP server.")]
    [DefaultValue(false)]
    public bool EnableSSL
    {
        get => m_mailClient.EnableSSL;
        set => m_mailClient.EnableSSL = value;
    }




    /// <summary>
    /// Directory in which the reports are written.
    /// </summary>
    [ConnectionStringParameter]
    [Description("Directory in which the reports are written.")]
    [DefaultValue(@"C:\DEF\Report")]
    public string OutputDirectory { get; set; }

    /// <summary>
    /// Name of the report file. For the oscillation start time use '{Timestamp:yyyyMMdd_HHmmss}'.
    /// </summary>
    [ConnectionStringParameter]
    [Description("Name of the report file. For the oscillation start time use '{Timestamp:yyyyMMdd_HHmmss}'.")]
    [DefaultValue("Report_DE{Timestamp:yyyyMMdd_HHmmss}.csv")]
    public string OutputFileName { get; set; }

    /// <summary>
    /// Output measurements are hidden in this adapter because data is not temporal.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public override IMeasurement[] OutputMeasurements
    {
        // The property only passes through to the base value; the attribute above hides it from
        // editors.
        get => base.OutputMeasurements;
        set => base.OutputMeasurements = value;
    }

    /// <summary>
    /// ActionAdapter doesn't support temporal processing.
    /// </summary>
    public override bool SupportsTemporalProcessing => false;

    #endregion

    #region [ Methods ]

    /// <summary>
    /// Initializes <see cref="DEFEmailAdapter"/>.
    /// </summary>
    public override void Initialize()
    {
        // Runs first, because the checks below read Settings and InputMeasurementKeys.
        base.Initialize();

        Dictionary<string, string> settings = Settings;

        // Zero input keys or two or more keys stop initialization with an exception.
        if (InputMeasurementKeys == null || InputMeasurementKeys.Length != 1)
            throw new InvalidOperationException("Exactly 1 valid event measurement is required.");

        // Output directory
        if (settings.TryGetValue(nameof(OutputDirectory), out string? setting))
            OutputDirectory = Path.GetFullPath(setting);
        else OutputDirectory = @"C:\DEF\Report";

        // Output file name
        if (settings.TryGetValue(nameof(OutputFileName), out setting))
            OutputFileName = setting;
        else OutputFileName = "Report_DE{Timestamp:yyyyMMdd_HHmmss}.csv";

        // A fresh queue is created on every Initialize, so any items still pending from an earlier
        // initialization are dropped.
        m_identificationQueue = [];

        // - Email adapter

        if (settings.TryGetValue(nameof(EnableSSL), out setting) && bool.TryParse(setting, out bool enableSSL))
            EnableSSL = enableSSL;
        else
            EnableSSL = false;

        // Password and UserName are reset to empty when absent from the settings. Subject,
        // SmtpServer, ToRecipients and From have no else branch, so they keep whatever value the
        // mail client already held.
        if (settings.TryGetValue(nameof(Password), out setting))
            Password = setting;
        else
            Password = string.Empty;

        if (settings.TryGetValue(nameof(UserName), out setting))
            UserName = setting;
        else
            UserName = string.Empty;

        if (settings.TryGetValue(nameof(Subject), out setting))
            Subject = setting;

        if (settings.TryGetValue(nameof(SmtpServer), out setting))
            SmtpServer = setting;

        if (settings.TryGetValue(nameof(BccRecipients), out setting))
            BccRecipients = setting;
        else
            BccRecipients = string.Empty;

        if (settings.TryGetValue(nameof(CcRecipients), out setting))
            CcRecipients = setting;
        else
            CcRecipients = string.Empty;

        if (settings.TryGetValue(nameof(ToRecipients), out setting))
            ToRecipients = setting;

        if (settings.TryGetValue(nameof(From), out setting))
            From = setting;
    }

    /// <summary>
    /// Dequeues until the queue is empty. Items added during the loop are picked up by the same
    /// run.
    /// </summary>
    private void SendAlarm()
    {
        while (m_identificationQueue.TryDequeue(out (IdentificationDetails, VisualInformation?) queuedItem))
        {
            SendEmail(queuedItem.Item1, queuedItem.Item2);
        }
    }

    /// <summary>
    /// Follows two database lookups on EventDetails, where each record's Details is JSON. The
    /// identification's computation record yields OscillationID, and that key finds the oscillation
    /// alarm record. A missing record or failed deserialization at any step logs an error and
    /// returns without sending.
    /// </summary>
    private void SendEmail(IdentificationDetails identification, VisualInformation? visualization)
    {
        using AdoDataConnection database = new(Gemstone.Configuration.Settings.Instance);
        TableOperations<EventDetails> table = new(database);
        // The computation record is keyed by the identification's ComputationID. When that is
        // empty, the linked visualization's ComputationID is used instead.
        EventDetails? details = table.QueryRecordWhere("EventGuid = {0}", identification.ComputationID != Guid.Empty ? identification.ComputationID : visualization?.ComputationID);

        if (details == null)
        {
            OnStatusMessage(MessageLevel.Error, $"Could not find computation details using eventID {identification.ComputationID}");
            return;
        }

        ComputationDetails? computation = JsonConvert.DeserializeObject<ComputationDetails>(details.Details);

        if (computation == null)
        {
            OnStatusMessage(MessageLevel.Error, "Could not deserialize computation details");
            return;
        }

        // Reuses details: from here on it holds the oscillation alarm record, not the computation
        // record.
        details = table.QueryRecordWhere("EventGuid = {0}", computation.OscillationID);

        if (details == null)
        {
            OnStatusMessage(MessageLevel.Error, $"Could not find oscillation alarm details using eventID {computation.OscillationID}");
            return;
        }

        // A null EndTime on the oscillation record is what GetBody reports as "Oscillation
        // ongoing".
        DateTime? oscEnd = details.EndTime;
        OscillationAlarm? oscillation = JsonConvert.DeserializeObject<OscillationAlarm>(details.Details);

        if (oscillation == null)
        {
            OnStatusMessage(MessageLevel.Error, "Could not deserialize oscillation alarm details");
            return;
        }

        OnStatusMessage(MessageLevel.Info, "Email adapter found the event details and deserialize it.");

        m_mailClient.Body = GetBody(identification, computation, oscEnd);
        OnStatusMessage(MessageLevel.Info, "Email body is generated:\r\n" + m_mailClient.Body);

        m_mailClient.Attachments = "";
        // Holds up to two paths: the CDEF picture from the visualization, when one is named, and
        // the generated report. They are joined with ';' into the mail client's Attachments
        // string.
        List<string> attachments = [];
        if (visualization != null && !string.IsNullOrWhiteSpace(visualization.CDEFFileName))
        {
            attachments.Add(visualization.CDEFFileName);
            OnStatusMessage(MessageLevel.Info, "Email will attach CDEF picture, file path:" + visualization.CDEFFileName);
        }

        // Returns an empty string when the report could not be written, so the email still goes
        // out with only the picture, or with nothing attached.
        string newAttachmentName = GenerateReport(identification, computation, oscillation);
        if (!string.IsNullOrWhiteSpace(newAttachmentName))
            attachments.Add(newAttachmentName);

        m_mailClient.Attachments = string.Join(";", attachments);

        OnStatusMessage(MessageLevel.Info, "Email adapter is trying to send email.");
        m_mailClient.Send();
    }

    /// <summary>
    /// Builds three lines: a source line, a status line and a control-loop line. For example, Area
    /// "A", Probability 0.87 and Station "S" give "Source: Area=A (confidence=87 %) Station=S ". A
    /// null oscEnd then adds "Oscillation ongoing", and SourceType VControl ends the text with
    /// "Voltage control loop".
    /// </summary>
    private string GetBody(IdentificationDetails identification, ComputationDetails computation, DateTime? oscEnd)
    {
        StringBuilder sb = new();

        // When no substations are counted, the first line is just the Rank_CDEF message, with no
        // area or confidence.
        if (identification.Rank_CDEF.NumberOfSubstations > 0)
        {
            // The probability is scaled by 100, so a Probability of 0.87 prints as "87 %".
            sb.AppendFormat("Source: Area={0} (confidence={1:#0} %)", identification.Rank_CDEF.Area, identification.Rank_CDEF.Probability * 100);
            if (!string.IsNullOrWhiteSpace(identification.Rank_CDEF.Station)) sb.AppendFormat(" Station={0} ", identification.Rank_CDEF.Station);
            if (!string.IsNullOrWhiteSpace(identification.Rank_CDEF.Unit)) sb.AppendFormat(" Unit={0} ", identification.Rank_CDEF.Unit);
            if (!string.IsNullOrWhiteSpace(identification.Rank_CDEF.Message)) sb.AppendFormat(" {0} ", identification.Rank_CDEF.Message);
        }
        else
            sb.Append(identification.Rank_CDEF.Message);

        sb.AppendLine();

        if (!oscEnd.HasValue)
            sb.Append("Oscillation ongoing");
        else
            sb.Append("Oscillation ceased");

        sb.AppendLine();

        sb.Append("The source of oscillation is likely located in: ");

        // For a SourceType other than the two cases below, nothing is appended after the prefix.
        switch (computation.SourceType)
        {
            case SourceType.MWControl:
                sb.Append("Active power control loop");
                break;
            case SourceType.VControl:
                sb.Append("Voltage control loop");
                break;
        }

        return sb.ToString();
    }

    /// <summary>
    /// Writes the computation text for the oscillation, then the identification text, each followed
    /// by a line break, into one file under OutputDirectory. It returns that file's path, or an
    /// empty string when writing fails.
    /// </summary>
    private string GenerateReport(IdentificationDetails identification, ComputationDetails computation, OscillationAlarm oscillation)
    {
        StringBuilder sb = new();

        sb.Append(computation.WriteToFile(oscillation));
        sb.AppendLine();
        sb.Append(identification.WriteToFile());
        sb.AppendLine();

        // The {Timestamp:...} placeholder is filled with the identification's AlarmTime. With the
        // default pattern, two identifications whose alarm times fall in the same second get the
        // same name, and the later write replaces the earlier file.
        string filename = Path.Combine(OutputDirectory, OutputFileName.Interpolate(new { Timestamp = identification.AlarmTime }));

        OnStatusMessage(MessageLevel.Info, "Email adapter is generating report file:" + filename);

        // Create the directory if it doesn't exist
        try
        {
            // Creating the directory is inside the try, so a failure there is reported the same
            // way as a write failure.
            if (!Directory.Exists(OutputDirectory))
                Directory.CreateDirectory(OutputDirectory);

            using StreamWriter sw = new StreamWriter(filename);
            sw.Write(sb.ToString());
            sw.Close();

            OnStatusMessage(MessageLevel.Info, "Report content:\r\n" + sb.ToString());
        }
        catch (Exception ex)
        {
            // A failed write is reported only as a warning, and the empty return tells SendEmail
            // to leave the report out.
            OnStatusMessage(MessageLevel.Warning, "Could not write report file " + filename + ": " + ex.Message);
            return string.Empty;
        }

        return filename;
    }

    /// <summary>
    /// Resolves an alarm ID to an identification record. A "DEFIdentification" record is returned
    /// as is. A "DEFVisualization" record is deserialized and its IdentificationID is looked up in
    /// turn. A missing record or any other Type gives false. On the visualization path,
    /// visualizationInfo stays set even when that second lookup finds nothing.
    /// </summary>
    private bool TryRetrieveEventDetails(AlarmMeasurement alarm, out EventDetails? details, out VisualInformation? visualizationInfo)
    {
        visualizationInfo = null;
        using AdoDataConnection database = new(Gemstone.Configuration.Settings.Instance);
        TableOperations<EventDetails> table = new(database);
        details = table.QueryRecordWhere("EventGuid = {0}", alarm.AlarmID);
        // The null-conditional comparison also covers a missing record, which falls through to the
        // checks below.
        if (details?.Type == "DEFIdentification")
            return true;
        if (details?.Type == "DEFVisualization")
        {
            visualizationInfo = JsonConvert.DeserializeObject<VisualInformation>(details.Details);
            details = table.QueryRecordWhere("EventGuid = {0}", visualizationInfo!.IdentificationID);
            return details is not null;
        }
        return false;
    }

    /// <summary>
    /// Gets short one-line status of this <see cref="DEFEmailAdapter"/>.
    /// </summary>
    /// <param name="maxLength">Maximum number of available characters for display.</param>
    /// <returns>A short one-line summary of the current status of this <see cref="DEFEmailAdapter"/>.</returns>
    public override string GetShortStatus(int maxLength)
    {
        StringBuilder status = new();

        // Show number of tasks in queue.
        status.AppendFormat("Currently waiting to process: {0} events", m_identificationQueue.Count);

        // The text is cut to maxLength characters from the right so it fits the status display.
        return status.ToString().TruncateRight(maxLength);
    }

    /// <summary>
    /// Queues a collection of measurements for processing.
    /// </summary>
    /// <param name="measurements">Measurements to queue for processing.</param>
    public override void QueueMeasurementsForProcessing(IEnumerable<IMeasurement> measurements)
    {
        // The "received" status message is logged for every measurement, including those the
        // filter below rejects.
        foreach (IMeasurement measurement in measurements)
        {
            // Filter to identification measurement
            OnStatusMessage(MessageLevel.Info, "Email adapter received input measurements.");
            // Only an AlarmMeasurement with Value exactly 1.0 whose ID resolves to an
            // identification record goes on. Other values, such as 0, are skipped without a
            // message. The database lookup runs on the caller's thread, before anything is queued.
            if (measurement is AlarmMeasurement alarm && alarm.Value == 1.0 && TryRetrieveEventDetails(alarm, out EventDetails? details, out VisualInformation? visualizationInfo))
            {
                OnStatusMessage(MessageLevel.Info, $"Measurement value is:\r\n{alarm}");
                // details is non-null here because TryRetrieveEventDetails returned true.
                IdentificationDetails? identification = JsonConvert.DeserializeObject<IdentificationDetails>(details!.Details);
                if (identification is null)
                    OnStatusMessage(MessageLevel.Error, "Could not deserialize DEF computation details");
                else
                {
                    // Queue the mail to send when a new email event arrives
                    m_identificationQueue.Enqueue((identification, visualizationInfo));
                    // Starts a drain, or marks one as pending if a drain is already running.
                    // Either way, the item just enqueued is sent by the current run or the next
                    // one.
                    m_createMessage.TryRunAsync();
                    OnStatusMessage(MessageLevel.Info, $"DEF identification enqueued for identification at {measurement.Timestamp}.");
                }
            }
        }
    }
    #endregion

}
