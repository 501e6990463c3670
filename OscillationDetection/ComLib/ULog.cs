using System;
using System.IO;
using System.Threading;

namespace OscillationDetection.ComLib;

/// <summary>
/// Type of a log: its file name, sub-folder, and how long one file runs before a new one starts.
/// </summary>
public class ULogTypeCfg(string name, string subFolder, bool enabled, bool timestamped, ExpireType expireType)
{
    public string Name { get; } = name;

    public string SubFolder { get; } = subFolder;

    /// <summary>
    /// Gets whether messages of this type are written.
    /// </summary>
    public bool Enabled { get; } = enabled;

    /// <summary>
    /// Gets whether each message starts with the time it was written.
    /// </summary>
    public bool Timestamped { get; } = timestamped;

    public ExpireType ExpireType { get; } = expireType;

    /// <summary>
    /// Gets the file name for a message written at <paramref name="now"/>.
    /// </summary>
    public string FileName(DateTime now) => ExpireType switch
    {
        ExpireType.Yearly => $"{Name}_{now:yyyy}.log",
        ExpireType.Monthly => $"{Name}_{now:yyyy-MM}.log",
        ExpireType.Daily => $"{Name}_{now:yyyy-MM-dd}.log",
        ExpireType.Hourly => $"{Name}_{now:yyyy-MM-dd_HH}.log",
        ExpireType.Minutely => $"{Name}_{now:yyyy-MM-dd_HH-mm}.log",
        _ => $"{Name}.log"
    };
}

/// <summary>
/// Writes log files into a folder, one file per log type and period; thread-safe.
/// </summary>
public class ULog(string folder, ULogTypeCfg? defaultCfg)
{
    private readonly Lock m_lock = new();
    private readonly string m_folder = folder.Replace('\\', Path.DirectorySeparatorChar);
    private readonly ULogTypeCfg m_defaultCfg = defaultCfg ?? new ULogTypeCfg("Log", "", true, true, ExpireType.Daily);

    public void WriteLog(string logMsg, ULogTypeCfg? logCfg = null)
    {
        ULogTypeCfg cfg = logCfg ?? m_defaultCfg;

        if (!cfg.Enabled)
            return;

        DateTime now = DateTime.Now;
        string folder = Path.Combine(m_folder, cfg.SubFolder.Replace('\\', Path.DirectorySeparatorChar));

        using (m_lock.EnterScope())
        {
            Directory.CreateDirectory(folder);
            File.AppendAllText(Path.Combine(folder, cfg.FileName(now)), (cfg.Timestamped ? $"{now:yyyy-MM-dd HH:mm:ss.fff}\t" : "") + logMsg + Environment.NewLine);
        }
    }

    public void WriteException(Exception e, string logMsg, ULogTypeCfg? logCfg = null) =>
        WriteLog($"{logMsg} Exception: {e.Message}{Environment.NewLine}{e.StackTrace}", logCfg);
}
