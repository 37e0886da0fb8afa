using System.IO.Pipes;
using Velopack;

namespace CalteFen;

internal static class Program
{
    private static readonly string InstancePipeName = "calteFen-" + Environment.UserName;

    /// <summary>
    /// calteFen.exe [file.pdf] [--prewarm]: one instance per user; a second start hands its path
    /// to the running one and ends.
    /// </summary>
    [STAThread]
    private static void Main(string[] args)
    {
        // Velopack's install, update and uninstall hooks run first and may end the process.
        VelopackApp.Build()
            .OnBeforeUninstallFastCallback(_ => WindowsIntegration.Remove())
            .Run();

        var startHidden = args.Contains("--prewarm");
        var filePath = args.FirstOrDefault(argument => !argument.StartsWith("--", StringComparison.Ordinal));
        // A background start has nothing to hand over; it only ends when calteFen already runs.
        if (TryHandOverToRunningInstance(startHidden ? null : filePath))
            return;

        WindowsIntegration.Apply(Application.ExecutablePath);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        using var form = new MainForm(filePath is null ? null : Path.GetFullPath(filePath), startHidden);
        var listener = new Thread(() => ListenForOtherInstances(form)) { IsBackground = true };
        listener.Start();
        Application.Run(form);
    }

    private static bool TryHandOverToRunningInstance(string? filePath)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", InstancePipeName, PipeDirection.Out);
            client.Connect(500);
            using var writer = new StreamWriter(client);
            writer.WriteLine(filePath is null ? "" : Path.GetFullPath(filePath));
            return true;
        }
        catch (Exception exception) when (exception is TimeoutException or IOException)
        {
            return false;
        }
    }

    private static void ListenForOtherInstances(MainForm form)
    {
        while (!form.IsDisposed)
        {
            try
            {
                using var server = new NamedPipeServerStream(InstancePipeName, PipeDirection.In, 1);
                server.WaitForConnection();
                using var reader = new StreamReader(server);
                form.HandleExternalOpenRequest(reader.ReadLine() ?? "");
            }
            catch (IOException)
            {
                // A client that went away before writing its path is ignored.
            }
        }
    }
}
