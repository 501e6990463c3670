namespace openHistorian.WebUI.Controllers;

/// <summary>
/// An export profile, stored as one JSON file named after it.
/// </summary>
public class ExportProfile
{
    /// <summary>
    /// Gets or sets the unique ID of the profile.
    /// </summary>
    public string ID { get; set; } = "";

    /// <summary>
    /// Gets or sets the name of the profile, which names its file.
    /// </summary>
    public string Name { get; set; } = "";
}
