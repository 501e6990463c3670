// Stand-in for the Gemstone data annotations (namespace Gemstone.ComponentModel.DataAnnotations). Not the library's own code.
namespace Gemstone.ComponentModel.DataAnnotations;

/// <summary>
/// Gives a member a label for display.
/// </summary>
[AttributeUsage(AttributeTargets.All)]
public class LabelAttribute(string label) : Attribute
{
    public string Label { get; } = label;
}
