// Stand-in for the Gemstone logging library (namespace Gemstone.Diagnostics). Not the library's own code.
namespace Gemstone.Diagnostics;

/// <summary>
/// Level of a status or error message.
/// </summary>
public enum MessageLevel
{
    Debug,
    Info,
    Warning,
    Error,
    Critical
}

/// <summary>
/// Process-wide log.
/// </summary>
public static class Logger
{
    /// <summary>
    /// Records an exception that the caller handled.
    /// </summary>
    public static void SwallowException(Exception ex) =>
        Console.Error.WriteLine($"[swallowed] {ex.Message}");
}
