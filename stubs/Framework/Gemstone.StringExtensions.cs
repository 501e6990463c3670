// Stand-in for the Gemstone string extensions (namespace Gemstone.StringExtensions). Not the library's own code.
using System.Globalization;
using System.Text.RegularExpressions;

namespace Gemstone.StringExtensions;

/// <summary>
/// Extensions of strings.
/// </summary>
public static class StringExtensions
{
    /// <summary>
    /// Cuts the string down to <paramref name="length"/> characters from its start.
    /// </summary>
    public static string TruncateRight(this string value, int length) =>
        value.Length > length ? value[..length] : value;

    /// <summary>
    /// Replaces each {Name} or {Name:format} with the value of property Name of <paramref name="parameters"/>.
    /// </summary>
    public static string Interpolate(this string format, object parameters) =>
        Regex.Replace(format, @"\{(\w+)(?::([^}]*))?\}", match =>
            parameters.GetType().GetProperty(match.Groups[1].Value)?.GetValue(parameters) is { } value ?
                string.Format(CultureInfo.InvariantCulture, match.Groups[2].Success ? $"{{0:{match.Groups[2].Value}}}" : "{0}", value) :
                match.Value);
}
