using Microsoft.Win32;
using System.IO;
using System.Linq;

namespace CalteFen;

/// <summary>
/// calteFen should behave like a real Windows PDF app: offered under
/// "Open with", selectable as default, with its icon and its name in the
/// file type dialog. Everything is registered under HKCU (no admin rights):
/// the app's own Applications entry, a ProgId with icon and shell command,
/// the file association via OpenWithProgids, Capabilities + the registered-
/// applications index for Settings > Default apps, and the prewarm autostart.
/// </summary>
static class WindowsIntegration {
    private const string ProgId = "calteFen.pdf";
    private const string RunValueName = "calteFen";
    private const string LegacyProgId = "bPDF.pdf";
    private const string LegacyRunValueName = "bPDF";

    public static void Apply(string executablePath) {
        try {
            RegisterFileType(executablePath);
            RegisterOpenWith(executablePath);
            RegisterCapabilities();
            RegisterPrewarm(executablePath);
            // Runs after the new entries exist, so there is no start where neither product is
            // registered for .pdf.
            RemoveLegacyRegistration();
        } catch {
            // Registration is a convenience, never a reason to block the start.
        }
    }

    /// <summary>ProgId with icon and open command (used when calteFen is picked as default).</summary>
    private static void RegisterFileType(string executablePath) {
        // The ProgId name must match the FileAssociations value in RegisterCapabilities and the
        // OpenWithProgids value name.
        using var progId = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + ProgId)!;
        progId.SetValue("", "PDF-Dokument");
        using (var icon = progId.CreateSubKey("DefaultIcon")!)
            icon.SetValue("", $"\"{executablePath}\",0");
        using var command = progId.CreateSubKey(@"shell\open\command")!;
        command.SetValue("", $"\"{executablePath}\" \"%1\"");
    }

    /// <summary>Offers calteFen in the "Open with" dialog, also for .pdf files without a default app.</summary>
    private static void RegisterOpenWith(string executablePath) {
        // The key name must match the executable's file name for Windows to link it to the running
        // app.
        using (var app = Registry.CurrentUser.CreateSubKey(@"Software\Classes\Applications\calteFen.exe")!) {
            app.SetValue("FriendlyAppName", RunValueName);
            using (var supported = app.CreateSubKey("SupportedTypes")!)
                supported.SetValue(".pdf", "");
            using var command = app.CreateSubKey(@"shell\open\command")!;
            command.SetValue("", $"\"{executablePath}\" \"%1\"");
        }

        // Registered last: from here on, calteFen already knows how to open .pdf.
        using var openWithProgIds = Registry.CurrentUser.CreateSubKey(@"Software\Classes\.pdf\OpenWithProgids")!;
        // An empty value of kind None is all OpenWithProgids needs; the value name alone links the
        // ProgId to .pdf.
        try {
            openWithProgIds.SetValue(ProgId, Array.Empty<byte>(), RegistryValueKind.None);
        } catch (ArgumentException) {
            // Mono's registry has no kind None; an empty string value links the ProgId the same way.
            openWithProgIds.SetValue(ProgId, "", RegistryValueKind.String);
        }
    }

    /// <summary>Entry in Settings > Default apps (PDF, "File" capability).</summary>
    private static void RegisterCapabilities() {
        using (var capabilities = Registry.CurrentUser.CreateSubKey(@"Software\calteFen\Capabilities")!) {
            capabilities.SetValue("ApplicationName", RunValueName);
            capabilities.SetValue("ApplicationDescription", "PDF-Dateien lokal anzeigen und Seiten bearbeiten");
            using (var fileAssociations = capabilities.CreateSubKey("FileAssociations")!)
                fileAssociations.SetValue(".pdf", ProgId);
            using var registered = Registry.CurrentUser.CreateSubKey(@"Software\RegisteredApplications")!;
            // Points at the Capabilities key under HKCU; the path must stay in step with the key
            // created above.
            registered.SetValue(RunValueName, @"Software\calteFen\Capabilities");
        }
    }

    private static void RegisterPrewarm(string executablePath) {
        using var run = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")!;
        // Starts the app at sign-in with --prewarm; the quoted path survives spaces in the install
        // folder.
        run.SetValue(RunValueName, $"\"{executablePath}\" --prewarm");
    }

    /// <summary>bPDF is gone: its entries and autostart must not survive the upgrade.</summary>
    private static void RemoveLegacyRegistration() {
        // Passing false makes each delete a no-op when the key is already gone, so this runs on
        // every start.
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\" + LegacyProgId, false);
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\Applications\bPDF.exe", false);
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\bPDF", false);
        // OpenSubKey returns null when the key is missing, hence the null-conditional deletes.
        using (var registered = Registry.CurrentUser.OpenSubKey(@"Software\RegisteredApplications", true))
            registered?.DeleteValue(LegacyRunValueName, false);
        using var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true);
        run?.DeleteValue(LegacyRunValueName, false);
    }

    /// <summary>The uninstaller's counterpart: leaves no trace in the Windows dialogs.</summary>
    public static void Remove() {
        try {
            // Removes the current product's keys and then any leftover legacy entries, in case
            // Apply never ran the cleanup.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\calteFen.pdf", false);
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\Applications\calteFen.exe", false);
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\calteFen", false);
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\" + LegacyProgId, false);
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\Applications\bPDF.exe", false);
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\bPDF", false);
            // The .pdf OpenWithProgids value is left in place here; only the ProgId key itself is
            // deleted.
            using var registered = Registry.CurrentUser.OpenSubKey(@"Software\RegisteredApplications", true);
            registered?.DeleteValue(RunValueName, false);
            registered?.DeleteValue(LegacyRunValueName, false);
            using var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true);
            run?.DeleteValue(RunValueName, false);
            run?.DeleteValue(LegacyRunValueName, false);
        } catch { }
    }
}
