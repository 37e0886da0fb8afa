namespace CalteFen;

/// <summary>
/// The per-user folders and files of calteFen, all below the local application data folder.
/// </summary>
internal static class AppPaths
{
    public static string DataRoot { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "calteFen");

    /// <summary>Holds the date of the last automatic update check.</summary>
    public static string UpdateStamp => Path.Combine(DataRoot, "update-check.txt");

    /// <summary>One folder per app version below it; the virtual host serves that version's folder.</summary>
    public static string ViewerCache => Path.Combine(DataRoot, "ViewerCache");

    /// <summary>The browser profile of the viewer.</summary>
    public static string WebViewUserData => Path.Combine(DataRoot, "WebView2");
}
