// Stand-in for Microsoft Edge WebView2 (Microsoft.Web.WebView2.Core / .WinForms): only the members
// calteFen calls; the work is handed to Debian's headless chromium over the DevTools protocol.
// This file holds the enums, settings and event arguments; CoreWebView2Environment is in
// Environment.cs, CoreWebView2 in Core.cs and the WebView2 control in WebView2Control.cs.

namespace Microsoft.Web.WebView2.Core
{
    /// <summary>
    /// This enum, like the permission-kind and download-interrupt-reason enums, holds only a few of
    /// the WebView2 members, so other kinds are never reported.
    /// </summary>
    public enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited, RenderProcessUnresponsive }
    public enum CoreWebView2PrintStatus { Succeeded, PrinterUnavailable, OtherError }
    public enum CoreWebView2PrintMediaSize { Default, Custom }
    public enum CoreWebView2PrintDialogKind { Browser, System }
    public enum CoreWebView2PermissionState { Default, Allow, Deny }
    public enum CoreWebView2PermissionKind { UnknownPermission, MultipleAutomaticDownloads }
    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }
    public enum CoreWebView2DownloadState { InProgress, Interrupted, Completed }
    public enum CoreWebView2DownloadInterruptReason { None, FileFailed, NetworkFailed, UserCanceled }
    public enum CoreWebView2CapturePreviewImageFormat { Png, Jpeg }
    public enum CoreWebView2PrintOrientation { Portrait, Landscape }
    public enum CoreWebView2PrintCollation { Default, Collated, Uncollated }

    /// <summary>
    /// All four start false and nothing in this stub reads them, whereas WebView2 turns each of
    /// these settings on by default and applies it to the page.
    /// </summary>
    public sealed class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
    }

    public sealed class CoreWebView2PrintSettings
    {
        public bool ShouldPrintBackgrounds { get; set; }
        public bool ShouldPrintHeaderAndFooter { get; set; }
        public bool ShouldPrintSelectionOnly { get; set; }
        /// <summary>
        /// The margins start at 0 here; in WebView2 each margin defaults to about 0.4 inch (1 cm).
        /// </summary>
        public double MarginTop { get; set; }
        public double MarginRight { get; set; }
        public double MarginBottom { get; set; }
        public double MarginLeft { get; set; }
        public double ScaleFactor { get; set; } = 1;
        public CoreWebView2PrintMediaSize MediaSize { get; set; }
        public double PageWidth { get; set; } = 8.5;
        public double PageHeight { get; set; } = 11;
        public string PrinterName { get; set; } = "";
        public int Copies { get; set; } = 1;
        public string PageRanges { get; set; } = "";
        public CoreWebView2PrintCollation Collation { get; set; }
        public CoreWebView2PrintOrientation Orientation { get; set; }
    }

    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string WebMessageAsJson { get; internal set; } = "null";
    }

    public sealed class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; internal set; }
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public bool Handled { get; set; }
    }

    public sealed class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public CoreWebView2PermissionKind PermissionKind { get; internal set; }
        public string Uri { get; internal set; } = "";
        public CoreWebView2PermissionState State { get; set; }
        public bool SavesInProfile { get; set; }
        public bool Handled { get; set; }
    }

    public sealed class CoreWebView2DownloadOperation
    {
        public CoreWebView2DownloadState State { get; internal set; }
        public string ResultFilePath { get; internal set; } = "";
        public CoreWebView2DownloadInterruptReason InterruptReason { get; internal set; }
        public event EventHandler<object>? StateChanged;

        internal void RaiseStateChanged() => StateChanged?.Invoke(this, EventArgs.Empty);
    }

    public sealed class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
        public bool Handled { get; set; }
        public string ResultFilePath { get; set; } = "";
        public CoreWebView2DownloadOperation DownloadOperation { get; internal set; } = new();
    }
}
