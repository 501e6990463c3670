// Stand-in for the Gemstone file helpers (namespace Gemstone.IO). Not the library's own code.
namespace Gemstone.IO;

/// <summary>
/// File path helpers.
/// </summary>
public static class FilePath
{
    /// <summary>
    /// Returns <paramref name="filePath"/> as an absolute path, relative paths taken from the working directory.
    /// </summary>
    public static string GetAbsolutePath(string filePath) => Path.GetFullPath(filePath);
}
