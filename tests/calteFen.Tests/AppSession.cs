using System.Diagnostics;
using System.Reflection;
using System.Text;
using CalteFen;
using Xunit;

namespace CalteFen.Tests;

/// <summary>
/// The real MainForm, built as the program's start builds it, on its own UI thread under Xvfb with
/// the viewer running. Message boxes are answered (OK, or MessageAnswer for questions) and their
/// texts recorded; any other dialog goes to DialogHandler.
/// </summary>
public sealed class AppSession : IDisposable
{
    private const BindingFlags Members = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
    private readonly List<string> _messages = new();

    internal MainForm Form { get; private set; } = null!;
    internal TempDir Files { get; } = new();
    public DialogResult MessageAnswer { get; set; } = DialogResult.No;
    public Action<Form>? DialogHandler { get; set; }

    public AppSession()
    {
        // As the program's start: Velopack's start hooks come first.
        Velopack.VelopackApp.Build().Run();
        var shown = new TaskCompletionSource<bool>();
        var thread = new Thread(() =>
        {
            Form = new MainForm(null, startHidden: false);
            Form.Shown += (_, _) => shown.TrySetResult(true);
            var dialogs = new System.Windows.Forms.Timer { Interval = 100 };
            dialogs.Tick += (_, _) => AnswerDialogs();
            dialogs.Start();
            Application.Run(Form);
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.IsBackground = true;
        thread.Start();
        Assert.True(shown.Task.Wait(TimeSpan.FromSeconds(60)), "Das Fenster wurde nicht gezeigt.");
        var shellReady = Get<TaskCompletionSource<bool>>("_viewerShellReady").Task;
        Assert.True(shellReady.Wait(TimeSpan.FromSeconds(60)) && shellReady.Result, "Der Viewer ist nicht gestartet.");
    }

    /// <summary>Takes the recorded message box texts ("caption: text") and starts a new record.</summary>
    public string[] TakeMessages()
    {
        lock (_messages)
        {
            var messages = _messages.ToArray();
            _messages.Clear();
            return messages;
        }
    }

    private void AnswerDialogs()
    {
        foreach (var dialog in Application.OpenForms.Cast<Form>().Where(form => form != Form && form.Visible).ToArray())
        {
            if (dialog.GetType().Name != "MessageBoxForm")
            {
                // A fault in a handler closes its dialog: thrown from a timer tick, it would stop the timer under Mono.
                try { DialogHandler?.Invoke(dialog); }
                catch (Exception exception) { dialog.DialogResult = DialogResult.Cancel; lock (_messages) _messages.Add("DialogHandler: " + exception.Message); }
                continue;
            }
            var type = dialog.GetType();
            lock (_messages)
                _messages.Add(dialog.Text + ": " + type.GetField("msgbox_text", Members)!.GetValue(dialog));
            var buttons = (MessageBoxButtons)type.GetField("msgbox_buttons", Members)!.GetValue(dialog)!;
            dialog.DialogResult = buttons == MessageBoxButtons.OK ? DialogResult.OK : MessageAnswer;
        }
    }

    public T Ui<T>(Func<T> action)
    {
        // Hiding to the background recreates the window handle; a call waits for the new one.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                return (T)Form.Invoke(action);
            }
            catch (InvalidOperationException) when (!Form.IsHandleCreated && attempt < 50)
            {
                Thread.Sleep(100);
            }
        }
    }

    public T Get<T>(string field) => Ui(() => (T)typeof(MainForm).GetField(field, Members)!.GetValue(Form)!);

    /// <summary>Runs one of MainForm's own methods on the UI thread and waits for its task.</summary>
    public Task Call(string method, params object?[] arguments) => Ui(() => (Task)typeof(MainForm)
        .GetMethods(Members).Single(candidate => candidate.Name == method && candidate.GetParameters().Length == arguments.Length)
        .Invoke(Form, arguments)!);

    public void WaitUntil(Func<bool> condition, string what, int seconds = 30)
    {
        var stopwatch = Stopwatch.StartNew();
        while (!Ui(condition))
        {
            Assert.True(stopwatch.Elapsed < TimeSpan.FromSeconds(seconds), $"Zeitüberschreitung: {what} (Status: {Status})");
            Thread.Sleep(100);
        }
    }

    public string Status => Ui(() => ((ToolStripStatusLabel)typeof(MainForm).GetField("_statusLabel", Members)!.GetValue(Form)!).Text);

    internal PdfWorkspace Workspace => Get<PdfWorkspace>("_workspace");

    /// <summary>Opens a copy of the PDF through Datei > Öffnen's path and waits until the viewer shows it.</summary>
    public string Open(string name, byte[] pdf)
    {
        var path = Files.Write(name, pdf);
        Call("OpenFileAsync", path).Wait();
        WaitUntil(() => Get<bool>("_viewerDocumentReady") && Workspace?.PageCount > 0, "PDF geladen");
        return path;
    }

    public Task<string> Script(string script) => Ui(() => Form.Get<Microsoft.Web.WebView2.WinForms.WebView2>("_webView").ExecuteScriptAsync(script));

    /// <summary>Waits until no action runs and the viewer shows the document again, as before a user's next command.</summary>
    public void Idle() => WaitUntil(() => !Get<bool>("_busy") && Get<bool>("_viewerDocumentReady"), "Viewer bereit");

    /// <summary>Saves under a new name through Speichern unter and its dialog.</summary>
    public string SaveAs(string name)
    {
        Idle();
        var target = Path.Combine(Files.Root, name);
        Form.SaveAsDialogForTest = dialog => { dialog.FileName = target; return DialogResult.OK; };
        Call("SaveAsAsync").Wait();
        return target;
    }

    public void Dispose()
    {
        try
        {
            Ui(() => { typeof(MainForm).GetField("_exitRequested", Members)!.SetValue(Form, true); Form.Close(); return true; });
        }
        catch (ObjectDisposedException)
        {
        }
        Files.Dispose();
    }
}

internal static class FormFields
{
    public static T Get<T>(this MainForm form, string field) =>
        (T)typeof(MainForm).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(form)!;
}

internal static class TextPdfs
{
    /// <summary>A Letter-sized PDF with one line of Helvetica text per page.</summary>
    public static byte[] Make(params string[] pageTexts)
    {
        var objects = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>" };
        var fontNumber = 3 + 2 * pageTexts.Length;
        objects.Add($"<< /Type /Pages /Kids [{string.Join(" ", pageTexts.Select((_, index) => $"{3 + 2 * index} 0 R"))}] /Count {pageTexts.Length} >>");
        foreach (var (text, index) in pageTexts.Select((text, index) => (text, index)))
        {
            var content = $"BT /F1 36 Tf 72 700 Td ({text}) Tj ET";
            objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /Font << /F1 {fontNumber} 0 R >> >> /Contents {4 + 2 * index} 0 R >>");
            objects.Add($"<< /Length {content.Length} >>\nstream\n{content}\nendstream");
        }
        objects.Add("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>");
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        foreach (var (body, index) in objects.Select((body, index) => (body, index)))
        {
            offsets.Add(pdf.Length);
            pdf.Append($"{index + 1} 0 obj\n{body}\nendobj\n");
        }
        var xref = pdf.Length;
        pdf.Append($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
        foreach (var offset in offsets)
            pdf.Append($"{offset:D10} 00000 n \n");
        pdf.Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.ASCII.GetBytes(pdf.ToString());
    }

    /// <summary>The text of each page, read back with poppler's pdftotext.</summary>
    public static string[] Read(string path) =>
        Tools.Run("pdftotext", $"-layout \"{path}\" -").Split('\f').Select(Words).Where(page => page.Length > 0).ToArray();

    /// <summary>The text of each page of a printed PDF, whose pages are images: rendered with pdftoppm, read with tesseract.</summary>
    public static string[] ReadPrinted(string path)
    {
        var prefix = Path.Combine(Path.GetTempPath(), "calteFen-druck-" + Guid.NewGuid().ToString("N"));
        Tools.Run("pdftoppm", $"-r 100 -gray -png \"{path}\" \"{prefix}\"");
        var pages = Directory.GetFiles(Path.GetTempPath(), Path.GetFileName(prefix) + "-*.png").OrderBy(page => page).ToArray();
        try
        {
            return pages.Select(page => Words(Tools.Run("tesseract", $"\"{page}\" -"))).ToArray();
        }
        finally
        {
            foreach (var page in pages)
                File.Delete(page);
        }
    }

    private static string Words(string text) => string.Join(" ", text.Split(new[] { ' ', '\n' }, StringSplitOptions.RemoveEmptyEntries));
}

/// <summary>Runs a command-line tool and returns what it writes to standard output.</summary>
internal static class Tools
{
    public static string Run(string program, string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(program, arguments)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false
        })!;
        process.ErrorDataReceived += (_, _) => { };
        process.BeginErrorReadLine();
        var text = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return text;
    }
}
