namespace Ixnonex.Revit.UI;

/// <summary>
/// The WebView2 user data (cookies, that is the web session) lives under
/// LocalApplicationData\Ixnonex\Revit\WebView2; the installer's full uninstall removes it.
/// </summary>
internal static class RevitWebViewProfile
{
    internal static string ResolveCurrentProcessUserDataFolder()
    {
        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Ixnonex",
            "Revit",
            "WebView2");
        Directory.CreateDirectory(folder);
        return folder;
    }
}
