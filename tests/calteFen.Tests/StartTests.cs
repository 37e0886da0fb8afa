/*
 * Runs the built calteFen.exe the way its users do: through the registry and as separate processes
 * under mono. The registry test applies the file association, the autostart entry and the
 * registered-application entry in the current user's hive, then removes them again. The process
 * tests give each instance its own XDG_DATA_HOME. They then wait for a window title that xdotool
 * can find, or for a file the instance writes, polling every 250 ms for up to 60 seconds. Each
 * started instance is killed in a finally block, so a failing assertion does not leave it running.
 */
using System.Diagnostics;
using CalteFen;
using Microsoft.Win32;
using Xunit;

namespace CalteFen.Tests;

/// <summary>The program's start as its users run it: separate calteFen processes and the registry.</summary>
[Collection("Programm")]
public class StartTests
{
    // The output folder, not Assembly.Location: the test host runs shadow copies of the assemblies.
    private static readonly string Executable = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "calteFen.exe");

    [Fact]
    public void WindowsIntegration_RegistersForPdfRemovesLegacyEntriesAndRemoveUndoesIt()
    {
        // A key under the legacy bPDF.pdf name is created first, so the test can show that Apply
        // removes it.
        Registry.CurrentUser.CreateSubKey(@"Software\Classes\bPDF.pdf")!.Dispose();

        WindowsIntegration.Apply(Executable);

        // The open command quotes both the executable path and the %1 placeholder.
        using (var command = Registry.CurrentUser.OpenSubKey(@"Software\Classes\calteFen.pdf\shell\open\command"))
            Assert.Equal($"\"{Executable}\" \"%1\"", command?.GetValue(""));
        using (var openWith = Registry.CurrentUser.OpenSubKey(@"Software\Classes\.pdf\OpenWithProgids"))
            Assert.Contains("calteFen.pdf", openWith?.GetValueNames() ?? []);
        // The autostart entry starts the program with --prewarm.
        using (var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
            Assert.Equal($"\"{Executable}\" --prewarm", run?.GetValue("calteFen"));
        using (var registered = Registry.CurrentUser.OpenSubKey(@"Software\RegisteredApplications"))
            Assert.Equal(@"Software\calteFen\Capabilities", registered?.GetValue("calteFen"));
        Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\Classes\bPDF.pdf"));

        // Remove must delete the class key, the program's own key and the Run value.
        WindowsIntegration.Remove();
        Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\Classes\calteFen.pdf"));
        Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\calteFen"));
        using (var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
            Assert.Null(run?.GetValue("calteFen"));
    }

    [Fact]
    public void SecondStart_HandsItsPathToTheRunningInstanceAndEnds()
    {
        using var files = new TempDir();
        var first = files.Write("erste.pdf", TextPdfs.Make("Eins"));
        var second = files.Write("zweite.pdf", TextPdfs.Make("Zwei"));
        // The instance's own data folder; its browser may still write there after it is ended.
        var dataHome = Path.Combine(Path.GetTempPath(), "calteFen.Tests.data");
        // Both starts use the same data folder.
        using var running = Start($"\"{first}\"", dataHome);
        try
        {
            WaitForWindow("erste.pdf");
            using var handOver = Start($"\"{second}\"", dataHome);
            // The second process must end within 20 seconds. Its file must then show in a window
            // while the first instance keeps running.
            Assert.True(handOver.WaitForExit(20000), "Der zweite Start hat sich nicht beendet.");
            WaitForWindow("zweite.pdf");
            Assert.False(running.HasExited);
        }
        finally
        {
            running.Kill();
            running.WaitForExit();
        }
    }

    [Fact]
    public void StartWithoutFile_RunsTheDailyUpdateCheck()
    {
        var dataHome = Path.Combine(Path.GetTempPath(), "calteFen.Tests.update");
        var stamp = Path.Combine(dataHome, "calteFen", "update-check.txt");
        // The stamp is deleted first, so if it appears, the check ran during this start.
        if (File.Exists(stamp))
            File.Delete(stamp);
        using var running = Start("", dataHome);
        try
        {
            WaitFor(() => File.Exists(stamp), "Keine Update-Prüfung nach dem Start.");
            // The stamp must hold a parseable date that is today.
            Assert.Equal(DateTime.Today, DateTime.Parse(File.ReadAllText(stamp)).Date);
        }
        finally
        {
            running.Kill();
            running.WaitForExit();
        }
    }

    /// <summary>Starts calteFen.exe with its own data folder, so its browser profile is its own.</summary>
    private static Process Start(string arguments, string dataHome)
    {
        // UseShellExecute must be false for the EnvironmentVariables set below to reach the child
        // process.
        var start = new ProcessStartInfo("mono", $"\"{Executable}\" {arguments}") { UseShellExecute = false };
        start.EnvironmentVariables["XDG_DATA_HOME"] = dataHome;
        return Process.Start(start)!;
    }

    private static void WaitForWindow(string title) =>
        WaitFor(() => Tools.Run("xdotool", $"search --name \"{title}\"").Trim().Length > 0, "Kein Fenster „" + title + "“.");

    private static void WaitFor(Func<bool> condition, string failure)
    {
        var stopwatch = Stopwatch.StartNew();
        while (!condition())
        {
            // The condition is checked before each sleep, so a condition that is already true
            // returns without waiting.
            Assert.True(stopwatch.Elapsed < TimeSpan.FromSeconds(60), failure);
            Thread.Sleep(250);
        }
    }
}
