using System.Threading.Tasks;
using Velopack;
using Velopack.Sources;

namespace CalteFen;

/// <summary>
/// Automatic updates (Velopack). Downloads silently and offers the restart:
/// no pop-ups, working never interrupted.
/// When not installed through Velopack it does nothing at all.
/// </summary>
sealed class UpdateService {
    private const string FeedUrl = "https://updates.example/releases";

    private readonly UpdateManager _manager = new(
        new SimpleWebSource(FeedUrl), null, null);
    /// <summary>
    /// Set only when this run found an update; ApplyAndRestart falls back to it when nothing was
    /// pending from an earlier run.
    /// </summary>
    private UpdateInfo _pending;

    public bool IsInstalled => _manager.IsInstalled;
    /// <summary>
    /// Falls back to the assembly version (three parts) when not installed through Velopack, and to
    /// "unbekannt" if even that is missing.
    /// </summary>
    public string CurrentVersion =>
        _manager.CurrentVersion?.ToString()
        ?? typeof(UpdateService).Assembly.GetName().Version?.ToString(3)
        ?? "unbekannt";

    /// <summary>Checks, downloads. Never throws, never talks to the user.</summary>
    public async Task<UpdateResult> CheckAndDownloadAsync(Action<int> progress = null) {
        if (!_manager.IsInstalled) return new UpdateResult(UpdateOutcome.NotInstalled, CurrentVersion);
        try {
            // Checked first so a finished download from a previous run is offered again without
            // another feed request.
            var ready = _manager.UpdatePendingRestart; // already downloaded by an earlier run
            if (ready != null) return new UpdateResult(UpdateOutcome.Ready, ready.Version.ToString());
            _pending = await _manager.CheckForUpdatesAsync();
            if (_pending == null) return new UpdateResult(UpdateOutcome.Current, CurrentVersion);
            await _manager.DownloadUpdatesAsync(_pending, progress);
            return new UpdateResult(UpdateOutcome.Ready, _pending.TargetFullRelease.Version.ToString());
        } catch {
            return new UpdateResult(UpdateOutcome.Failed, CurrentVersion);
        }
    }

    /// <summary>Installs the downloaded update and restarts the app.</summary>
    public void ApplyAndRestart() {
        var ready = _manager.UpdatePendingRestart;
        // Does nothing when neither a pending nor a downloaded update exists.
        if (ready != null) _manager.ApplyUpdatesAndRestart(ready);
        else if (_pending != null) _manager.ApplyUpdatesAndRestart(_pending.TargetFullRelease);
    }
}

enum UpdateOutcome { NotInstalled, Current, Ready, Failed }

sealed record UpdateResult(UpdateOutcome Outcome, string Version);
