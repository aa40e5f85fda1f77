using System.Globalization;
using PackingEvidence.Core.Config;
using PackingEvidence.Core.Index;
using PackingEvidence.Core.Localization;
using PackingEvidence.Core.Model;

namespace PackingEvidence.Core.Maintenance;

/// <summary>
/// Copies the evidence index, the settings and the recordings into the backup folder:
/// dated copies of the index and settings, and the recordings mirrored as
/// <c>recordings\&lt;station&gt;\&lt;run&gt;\&lt;file&gt;</c>, each file copied once.
/// </summary>
public sealed class BackupService(AppConfig config, EvidenceIndex index, ISystemClock clock, Action<string> log)
{
    private readonly Lock _gate = new();
    private DateOnly? _lastScheduledDay;

    public DateTimeOffset? LastSuccessUtc { get; private set; }
    public string? LastError { get; private set; }

    /// <summary>Runs the day's backup once the local time passes Backup.TimeOfDay.</summary>
    public void RunIfDue()
    {
        var s = config.Backup;
        if (!s.Enabled) return;
        var now = clock.UtcNow.ToLocalTime();
        var today = DateOnly.FromDateTime(now.DateTime);
        // One attempt a day even when it fails, so a missing drive shows in the status bar instead
        // of being retried every minute; "Back up now" retries by hand. A start after the time of
        // day catches up the backup missed while the computer was off.
        if (now.TimeOfDay < s.TimeOfDay || _lastScheduledDay == today) return;
        _lastScheduledDay = today;
        RunNow();
    }

    public BackupResult RunNow()
    {
        // The maintenance tick and the admin's button may ask at the same time; the second waits
        // and then copies only what the first left.
        using var _ = _gate.EnterScope();
        int files = 0;
        long bytes = 0;
        string? error;
        try { error = Copy(ref files, ref bytes); }
        catch (Exception ex) { error = L.En("backup.failed", ex.Message); }
        LastError = error;
        if (error is null)
        {
            LastSuccessUtc = clock.UtcNow;
            log($"Backup: copied {files} file(s) ({bytes / 1_000_000} MB) to {config.Backup.TargetFolder}");
        }
        else
            log($"Backup failed after {files} file(s): {error}");
        return new BackupResult(files, bytes, error);
    }

    /// <summary>Returns the error that stopped the backup, or null when all was copied.</summary>
    private string? Copy(ref int files, ref long bytes)
    {
        var s = config.Backup;
        // The folder is not created: a missing one is usually a backup drive that is not plugged in.
        if (string.IsNullOrWhiteSpace(s.TargetFolder)) return L.En("backup.noTarget");
        if (!Directory.Exists(s.TargetFolder)) return L.En("backup.targetMissing", s.TargetFolder);
        var target = s.TargetFolder;
        var recordings = Path.Combine(target, "recordings");
        var cutoff = clock.UtcNow - TimeSpan.FromDays(s.KeepFoldersDays);
        // Old folders go first, so the space they free counts for this run's copies.
        RemoveOldFolders(recordings, cutoff);
        if (CheckSpace(target) is { } full) return full;

        var stamp = clock.UtcNow.ToLocalTime().ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        var db = Path.Combine(target, $"evidence-{stamp}.db");
        index.BackupTo(db);
        var settings = Path.Combine(target, $"settings-{stamp}.json");
        config.Save(settings);
        files += 2;
        bytes += new FileInfo(db).Length + new FileInfo(settings).Length;
        KeepNewest(target, "evidence-*.db", s.MaxBackups + 1);
        KeepNewest(target, "settings-*.json", s.MaxBackups + 1);

        // Only indexed segments are copied: they are closed, whereas a file in the recording folder
        // may still be growing. Footage older than the kept window is skipped, or it would be
        // copied again right after being removed.
        foreach (var seg in index.GetLiveSegments().Where(x => x.EndUtc >= cutoff && File.Exists(x.Path)))
        {
            var dest = Path.Combine(recordings, seg.StationId,
                Path.GetFileName(Path.GetDirectoryName(seg.Path))!, Path.GetFileName(seg.Path));
            var length = new FileInfo(seg.Path).Length;
            // A different length is a copy cut short by an earlier failure.
            if (File.Exists(dest) && new FileInfo(dest).Length == length) continue;
            if (CheckSpace(target) is { } stop) return stop;
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            File.Copy(seg.Path, dest, true);
            files++;
            bytes += length;
        }
        return null;
    }

    private string? CheckSpace(string target)
    {
        var free = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(target))!).AvailableFreeSpace;
        return free < config.Backup.MinimumFreeGb * 1e9
            ? L.En("backup.targetFull", config.Backup.MinimumFreeGb) : null;
    }

    /// <summary>Removes run folders whose newest file is older than the cutoff; File.Copy keeps
    /// each file's time, so that is the time it was recorded.</summary>
    private static void RemoveOldFolders(string recordings, DateTimeOffset cutoff)
    {
        if (!Directory.Exists(recordings)) return;
        foreach (var run in Directory.EnumerateDirectories(recordings).SelectMany(Directory.EnumerateDirectories).ToList())
        {
            var newest = Directory.EnumerateFiles(run, "*", SearchOption.AllDirectories)
                .Select(File.GetLastWriteTimeUtc).DefaultIfEmpty(Directory.GetLastWriteTimeUtc(run)).Max();
            if (newest < cutoff.UtcDateTime) Directory.Delete(run, true);
        }
    }

    /// <summary>The stamp in the names sorts by time, so the last names are the newest.</summary>
    private static void KeepNewest(string folder, string pattern, int keep)
    {
        foreach (var old in Directory.GetFiles(folder, pattern).OrderByDescending(f => f, StringComparer.Ordinal).Skip(keep))
            File.Delete(old);
    }
}
