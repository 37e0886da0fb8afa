using System.Text.Json.Nodes;

namespace CalteFen;

/// <summary>
/// Print preview defaults of the viewer's browser profile: no margins, no header and footer, and
/// backgrounds printed, so that the prepared PDF pages fill the paper as they are.
/// </summary>
internal static class PrintPreviewPreferences
{
    public static void ApplyDefaults(string userDataFolder)
    {
        var preferencesPath = Path.Combine(userDataFolder, "Default", "Preferences");
        Directory.CreateDirectory(Path.GetDirectoryName(preferencesPath)!);
        JsonObject preferences;
        try
        {
            // Other settings of an existing profile are kept; an unreadable file starts afresh.
            preferences = File.Exists(preferencesPath) &&
                JsonNode.Parse(File.ReadAllText(preferencesPath)) is JsonObject existing
                    ? existing
                    : new JsonObject();
        }
        catch (System.Text.Json.JsonException)
        {
            preferences = new JsonObject();
        }

        if (preferences["printing"] is not JsonObject printing)
            preferences["printing"] = printing = new JsonObject();
        if (printing["print_preview_sticky_settings"] is not JsonObject sticky)
            printing["print_preview_sticky_settings"] = sticky = new JsonObject();
        // The browser keeps the print preview state as a JSON text inside the profile; margins
        // type 1 means no margins.
        sticky["appState"] = new JsonObject
        {
            ["version"] = 2,
            ["marginsType"] = 1,
            ["isHeaderFooterEnabled"] = false,
            ["isCssBackgroundEnabled"] = true
        }.ToJsonString();
        File.WriteAllText(preferencesPath, preferences.ToJsonString());
    }
}
