/*
 * Holds command-line choices; ModeLabel turns UpdateMode into the text passed to Install.
 */
namespace EvvaRel;

public sealed class InstallerLaunchOptions
{
    public string ManifestUrl { get; set; } = string.Empty;

    public bool UpdateMode { get; set; }

    public string ModeLabel => UpdateMode ? "update" : "install";
}
