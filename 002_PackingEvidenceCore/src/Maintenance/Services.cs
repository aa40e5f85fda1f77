/*
 * Maintenance services over recorded packing sessions and their video segments. ReportService
 * turns package sessions into per-station summaries and a localized CSV file. RetentionService
 * asks the evidence index for expired segments, deletes those not covered by a held or active
 * package, marks them expired and prunes leftover folders. StorageMonitor estimates how many
 * recording hours the recording volume can still hold. The classes share no state, though
 * retention and storage both work from the configured recording root.
 */
using System.Text;
using PackingEvidence.Core.Config;
using PackingEvidence.Core.Index;
using PackingEvidence.Core.Localization;
using PackingEvidence.Core.Model;

namespace PackingEvidence.Core.Maintenance;

/// <summary>Per-station dashboard statistics and CSV export.</summary>
public static class ReportService
{
    /// <summary>
    /// Undone sessions are dropped first, and groups are sorted by station id with ordinal
    /// comparison so the output order is stable. Each summary holds pack count, return count,
    /// sessions with any warnings, interrupted count and average duration.
    /// </summary>
    public static IReadOnlyList<StationDaySummary> Summarize(IEnumerable<PackageSession> packages) =>
        packages.Where(p => p.State != PackageState.Undone)
            .GroupBy(p => p.StationId, StringComparer.Ordinal).OrderBy(g => g.Key, StringComparer.Ordinal)
            .Select(g =>
            {
                // Only pack sessions with a duration feed the average, so 60 s and 90 s give 75 s.
                // With none, TimeSpan.Zero is used because Average throws on an empty sequence.
                var done = g.Where(p => p.Duration.HasValue && p.Mode == PackageMode.Pack).ToList();
                return new StationDaySummary(g.Key,
                    g.Count(p => p.Mode == PackageMode.Pack), g.Count(p => p.Mode == PackageMode.Return),
                    g.Count(p => p.Warnings is not null), g.Count(p => p.State == PackageState.Interrupted),
                    done.Count > 0 ? TimeSpan.FromSeconds(done.Average(p => p.Duration!.Value.TotalSeconds)) : TimeSpan.Zero);
            }).ToList();

    /// <summary>CSV export of the package list (Excel opens it directly).</summary>
    public static void WriteCsv(string path, IEnumerable<PackageSession> packages)
    {
        var sb = new StringBuilder();
        // The header is localized text, so its column order must match the fields joined below.
        sb.AppendLine(L.T("report.csvHeader"));
        foreach (var p in packages)
        {
            var s = p.StartUtc.ToLocalTime();
            // Duration is truncated to whole seconds, so 95.8 s is written as 95; a missing end
            // time or duration leaves an empty field.
            sb.AppendJoin(',',
                s.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                s.ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture),
                p.EndUtc?.ToLocalTime().ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) ?? "",
                p.Duration.HasValue ? ((int)p.Duration.Value.TotalSeconds).ToString(System.Globalization.CultureInfo.InvariantCulture) : "",
                Csv(p.StationId), Csv(p.Code), Csv(p.Marketplace),
                Csv(L.Enum(p.Mode)), p.Attempt, Csv(L.Enum(p.State)), Csv(L.Enum(p.FinishReason)),
                Csv(p.Operator), Csv(L.Enum(p.Origin)),
                p.Held ? L.T("common.yes") : "", Csv(L.Warnings(p.Warnings)));
            sb.AppendLine();
        }
        // UTF8Encoding(true) writes a byte order mark, which lets Excel read non-ASCII text as
        // UTF-8.
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
    }

    /// <summary>RFC 4180 quoting plus neutralising spreadsheet formulas (OWASP CSV-injection).</summary>
    private static string Csv(string v)
    {
        if (string.IsNullOrEmpty(v)) return "";
        // For example, =SUM(A1) is written as '=SUM(A1).
        if (v[0] is '=' or '+' or '-' or '@') v = "'" + v;
        // Inner quotes are doubled before wrapping, so a"b,c becomes "a""b,c".
        return v.Contains(',') || v.Contains('"') || v.Contains('\n') ? "\"" + v.Replace("\"", "\"\"") + "\"" : v;
    }
}

/// <summary>Daily retention: deletes recordings older than the configured window unless held.</summary>
public sealed class RetentionService(AppConfig config, EvidenceIndex index, ISystemClock clock, Action<string> log)
{
    public RetentionResult Run()
    {
        // With RetentionDays 30, only segments that ended more than 30 days before now are
        // candidates.
        var cutoff = clock.UtcNow - TimeSpan.FromDays(config.RetentionDays);
        var expired = index.GetLiveSegmentsEndingBefore(cutoff);
        int deleted = 0, keptForHolds = 0;
        long bytes = 0;
        // With 10 s pre-roll and 20 s post-roll the window widens by 35 s each side, so a package
        // whose roll reaches into a segment still protects it.
        var margin = TimeSpan.FromSeconds(config.PreRollSeconds + config.PostRollSeconds + 5);
        foreach (var seg in expired)
        {
            // Segments belonging to held or still-active packages are kept.
            var keep = index.GetPackagesOverlapping(seg.StationId, seg.StartUtc - margin, seg.EndUtc + margin)
                .Where(p => p.Held || p.State == PackageState.Active).ToList();
            // Kept segments stay live and are checked again on the next run.
            if (keep.Count > 0) { keptForHolds++; continue; }
            try
            {
                // A segment whose file is already gone is still marked expired and counted as
                // deleted, but adds no bytes.
                if (File.Exists(seg.Path))
                {
                    bytes += new FileInfo(seg.Path).Length;
                    File.Delete(seg.Path);
                }
                index.SetSegmentState(seg.Id, SegmentState.Expired);
                deleted++;
            }
            catch (Exception ex) { log("Retention: could not delete " + seg.Path + ": " + ex.Message); }
        }
        // Folder pruning runs on every call, even when nothing was deleted.
        RemoveEmptyFolders(config.RecordingRoot);
        if (deleted > 0)
        {
            index.AddAudit(clock.UtcNow, "system", "Retention", null, null,
                $"deleted {deleted} files older than {config.RetentionDays} days; kept {keptForHolds} for holds");
            // Integer division truncates, so 1,999,999 bytes logs as 1 MB.
            log($"Retention: deleted {deleted} files ({bytes / 1_000_000} MB), kept {keptForHolds} for holds");
        }
        return new RetentionResult(deleted, keptForHolds, bytes);
    }

    private static void RemoveEmptyFolders(string root)
    {
        if (!Directory.Exists(root)) return;
        // Longest paths come first, so children are removed before their parent is checked,
        // letting the parent then be seen as empty.
        foreach (var dir in Directory.EnumerateDirectories(root, "*", SearchOption.AllDirectories).OrderByDescending(d => d.Length))
        {
            try
            {
                // Failures are swallowed per folder, so one locked folder does not stop the sweep.
                if (Directory.GetDirectories(dir).Length != 0 || Directory.EnumerateFiles(dir, "*.mp4").Any()) continue;
                var isRunDir = Path.GetFileName(dir).StartsWith("run-", StringComparison.Ordinal);
                // Empty folders go at once; a run- folder holding only non-mp4 files is deleted
                // with its contents once last written over a day ago.
                if (Directory.GetFiles(dir).Length == 0 || (isRunDir && IsOld(dir))) Directory.Delete(dir, true);
            }
            catch (Exception) { }
        }
    }

    private static bool IsOld(string dir) => Directory.GetLastWriteTimeUtc(dir) < DateTime.UtcNow.AddDays(-1);
}

/// <summary>Free-space monitoring using the volume of the configured recording root.</summary>
public static class StorageMonitor
{
    /// <summary>
    /// 2 GiB is 2,147,483,648 bytes.
    /// </summary>
    public const long CriticalFreeBytes = 2L * 1024 * 1024 * 1024; // <2 GB = critical

    public static StorageStatus Check(AppConfig config, int runningStations)
    {
        // The directory is created first so the full path and its drive root can be resolved.
        Directory.CreateDirectory(config.RecordingRoot);
        var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(config.RecordingRoot))!);
        // With no running stations the configured count is used, and at least 1.
        var activeStations = Math.Max(1, runningStations == 0 ? config.Stations.Count : runningStations);
        var avgBitrateKbps = config.Stations.Count > 0 ? config.Stations.Average(s => s.BitrateKbps) : 5000; // 5 Mbps fallback
        // Two stations at 5000 kbps give 2 × 5000 × 1000 / 8 × 3600 = 4.5e9 bytes per hour.
        double bytesPerHour = activeStations * avgBitrateKbps * 1000.0 / 8.0 * 3600.0;
        var freeBytes = drive.AvailableFreeSpace;
        // A zero bitrate yields infinite hours, so the low-storage warning never fires.
        double hours = bytesPerHour > 0 ? freeBytes / bytesPerHour : double.PositiveInfinity;
        return new StorageStatus(freeBytes, drive.TotalSize, hours,
            hours < config.LowStorageWarningHours,
            freeBytes < CriticalFreeBytes,
            drive.Name);
    }

    /// <summary>Rough estimate: GB/day for N cameras at Mbps,
    /// assuming cameras run <paramref name="hoursPerDay"/> hours.</summary>
    public static double EstimateGbPerDay(int cameras, double mbps, double hoursPerDay) =>
        cameras * mbps * hoursPerDay * 0.45; // Mbps × 3600 s / 8 / 1000 = 0.45 GB per camera-hour
}
