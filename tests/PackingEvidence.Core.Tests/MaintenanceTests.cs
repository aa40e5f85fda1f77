/*
 * Runs maintenance through MaintenanceTestHost, whose clock the tests move by hand. The tests
 * cover crash recovery at the next start, rebuilt from the segment list ffmpeg wrote, and
 * retention that spares footage around held and open packages. They also cover backups that copy
 * the index, settings and new or damaged segments and prune old copies, the once-a-day backup
 * schedule, readable errors for a missing or full target, and storage hours estimated from
 * bitrates. Only the recovery test runs ffmpeg; other segments are filler bytes.
 */
using System.Diagnostics;
using PackingEvidence.Core.Config;
using PackingEvidence.Core.Evidence;
using PackingEvidence.Core.Index;
using PackingEvidence.Core.Localization;
using PackingEvidence.Core.Maintenance;
using PackingEvidence.Core.Model;
using PackingEvidence.Core.Recording;

namespace PackingEvidence.Core.Tests;

public sealed class MaintenanceTests
{
    // The index keeps milliseconds, so times read back compare equal only from a whole millisecond.
    private static DateTimeOffset Now() => DateTimeOffset.FromUnixTimeMilliseconds(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

    [Fact]
    public async Task ACrashLeftBehind_IsRecoveredAtTheNextStart()
    {
        // The host clock reads ten minutes after the anchor.
        var anchor = Now().AddMinutes(-10);
        await using var t = new MaintenanceTestHost(anchor.AddMinutes(10));
        var ix = t.Host.Index;
        // An earlier run whose file was deleted by hand.
        var oldDir = t.RunDir(anchor.AddHours(-1));
        var old = ix.CreateRun("S1", anchor.AddHours(-1), oldDir);
        // Deleting the indexed file leaves one segment to be found missing.
        File.Delete(t.AddSegment(old, oldDir, 0, anchor.AddHours(-1)));
        // Ending the old run leaves only the new run open for recovery to close.
        ix.EndRun(old, anchor.AddMinutes(-59), "stopped");
        // The run the crash left open: ffmpeg closed and listed two segments, the recorder indexed the first.
        var dir = t.RunDir(anchor);
        // Four seconds cut every two seconds give the two segments listed in segments.csv.
        await Ffmpeg(dir, "-f", "lavfi", "-i", "testsrc=size=160x120:rate=5", "-t", "4", "-g", "5", "-f", "segment",
            "-segment_time", "2", "-segment_list", "segments.csv", "-reset_timestamps", "1", "seg-%05d.mp4");
        var list = SegmentList.Read(Path.Combine(dir, "segments.csv"));
        var run = ix.CreateRun("S1", anchor, dir);
        // Only the first listed segment is indexed, with its end taken from the list.
        ix.UpsertSegment(run, "S1", 0, Path.Combine(dir, list[0].File), anchor,
            anchor + TimeSpan.FromSeconds(list[0].EndSeconds), 1, null, SegmentState.Complete);
        // The package is started and never finished.
        var pkg = ix.StartPackage("S1", "PKG-1", null, PackageMode.Pack, anchor.AddSeconds(1), "op", CodeOrigin.Scanner, null);

        await t.RestartAsync();

        ix = t.Host.Index;
        // One of each of the three counts in the report.
        Assert.Equal(new RecoveryReport(1, 1, 1), t.Host.LastRecovery);
        // The run's end comes from the second segment in the list, which was never indexed, so
        // recovery read the list.
        var end = anchor + TimeSpan.FromSeconds(list[1].EndSeconds);
        Assert.Equal(end, ix.GetRun(run)!.EndedUtc);
        var p = ix.GetPackage(pkg.Id)!;
        Assert.Equal((PackageState.Interrupted, FinishReason.Recovery, end), (p.State, p.FinishReason, p.EndUtc));
        var (from, to) = FootageTimeline.PackageRange(p, t.Host.Config, t.Time.UtcNow);
        // The segment recovery added from the list is marked Recovered, next to the Complete one
        // indexed before.
        Assert.Equal([SegmentState.Complete, SegmentState.Recovered], FootageTimeline.Build(ix, "S1", from, to).Segments.Select(s => s.State));
        var preview = await t.Host.Export.ExportAsync(new ExportRequest(p, ExportPreset.PreviewCopy, Path.Combine(t.Root, "p.mp4"), false));
        Assert.True(new FileInfo(preview.VideoPath).Length > 0);
        // Ended runs and finished packages are not recovered twice.
        Assert.Equal(new RecoveryReport(0, 0, 0), new RecoveryService(t.Host.Config, ix, t.Time, _ => { }).Run(false));
    }

    [Fact]
    public async Task Retention_DeletesOldFootage_ButKeepsItAroundHeldAndActivePackages()
    {
        // Segments 40 days old are past retention here; the one from a day ago is not.
        var now = Now();
        await using var t = new MaintenanceTestHost(now);
        var ix = t.Host.Index;
        var old = now.AddDays(-40);
        var dir = t.RunDir(old);
        var run = ix.CreateRun("S1", old, dir);
        // Ten minutes apart, so each package reaches one segment only, pre- and post-roll included.
        var paths = Enumerable.Range(0, 3).Select(i => t.AddSegment(run, dir, i, old.AddMinutes(10 * i),
            i == 0 ? SegmentState.Recovered : SegmentState.Complete)).Append(t.AddSegment(run, dir, 3, now.AddDays(-1))).ToList();
        PackageSession Pack(int i) => ix.StartPackage("S1", $"PKG-{i}", null, PackageMode.Pack, old.AddMinutes(10 * i + 0.5), null, CodeOrigin.Scanner, null);
        // Package 0 is finished and not held, so its footage can go, although its segment is
        // Recovered.
        var expired = Pack(0);
        ix.FinishPackage(expired.Id, old.AddMinutes(0.9), PackageState.Finished, FinishReason.NextScan);
        var held = Pack(1);
        ix.FinishPackage(held.Id, old.AddMinutes(10.9), PackageState.Finished, FinishReason.NextScan);
        // A hold keeps the segment around package 1.
        ix.SetHold(held.Id, true, "claim");
        // Package 2 is never finished, so it stays active and its segment stays.
        Pack(2);

        var result = t.Host.Retention.Run();

        // One file is deleted, and two are kept for the held and the active package.
        Assert.Equal((1, 2), (result.Deleted, result.KeptForHolds));
        Assert.Equal([false, true, true, true], paths.Select(File.Exists));
        Assert.Equal([SegmentState.Expired, SegmentState.Complete, SegmentState.Complete, SegmentState.Complete],
            ix.GetSegmentsForRun(run).Select(s => s.State));
        var (from, to) = FootageTimeline.PackageRange(ix.GetPackage(expired.Id)!, t.Host.Config, now);
        // Once its only segment is Expired, the package's timeline reports expired rather than
        // missing.
        Assert.True(FootageTimeline.Build(ix, "S1", from, to).IsExpired);
    }

    [Fact]
    public async Task BackUpNow_CopiesTheIndexAndRecordings_ThenOnlyWhatIsNew()
    {
        var now = Now();
        await using var t = new MaintenanceTestHost(now);
        var target = Directory.CreateDirectory(Path.Combine(t.Root, "backup")).FullName;
        var b = t.Host.Config.Backup;
        (b.TargetFolder, b.MinimumFreeGb, b.MaxBackups) = (target, 0, 1);
        var dir = t.RunDir(now.AddHours(-1));
        var run = t.Host.Index.CreateRun("S1", now.AddHours(-1), dir);
        t.AddSegment(run, dir, 0, now.AddHours(-1));
        t.AddSegment(run, dir, 1, now.AddMinutes(-59));

        var first = t.Host.Backup.RunNow();

        // The index, the settings and two segments.
        Assert.Equal((4, (string?)null, (DateTimeOffset?)now), (first.FilesCopied, first.Error, t.Host.Backup.LastSuccessUtc));
        var copies = Path.Combine(target, "recordings", "S1", Path.GetFileName(dir));
        Assert.Equal(2, Directory.GetFiles(copies).Length);
        // The copied index opens and lists both segments as live.
        using (var copy = new EvidenceIndex(Directory.GetFiles(target, "evidence-*.db").Single()))
            Assert.Equal(2, copy.GetLiveSegments().Count);
        t.AddSegment(run, dir, 2, now.AddMinutes(-58));
        // A copy cut short is copied again.
        File.WriteAllBytes(Path.Combine(copies, "seg-00000.mp4"), [1]);
        var counts = new List<int>();
        foreach (var minutes in new[] { 1, 2 })
        {
            t.Time.UtcNow = now.AddMinutes(minutes);
            // The clock moves a minute before each run, so each run's copies are taken at a
            // different time.
            counts.Add(t.Host.Backup.RunNow().FilesCopied);
        }
        // At +1 min: index, settings, the new segment and the damaged copy, 4 in all; at +2 min
        // only index and settings, 2.
        Assert.Equal([4, 2], counts);
        // The newest copy plus MaxBackups older ones.
        Assert.Equal(2, Directory.GetFiles(target, "evidence-*.db").Length);
        Assert.Equal(2, Directory.GetFiles(target, "settings-*.json").Length);
        // Past KeepFoldersDays the copied run folder goes, and is not copied back.
        t.Time.UtcNow = now.AddDays(b.KeepFoldersDays + 1);
        // Only the index and settings are copied, and the old run folder is removed from the
        // target.
        Assert.Equal(2, t.Host.Backup.RunNow().FilesCopied);
        Assert.False(Directory.Exists(copies));
    }

    [Fact]
    public async Task TheDailyBackup_RunsOnceADay_AfterItsTime()
    {
        // Noon local time today, with the backup due at 13:00.
        var noon = new DateTimeOffset(DateTime.Today.AddHours(12));
        await using var t = new MaintenanceTestHost(noon);
        var b = t.Host.Config.Backup;
        (b.TargetFolder, b.MinimumFreeGb, b.TimeOfDay) = (t.Root, 0, new TimeSpan(13, 0, 0));
        var lastRuns = new List<DateTimeOffset?>();
        // Hour 14 disabled does nothing; 12 is before 13:00; 14 runs; 23 is the same day; 38 is
        // 14:00 the next day and runs again.
        foreach (var (hour, enabled) in new[] { (14, false), (12, true), (14, true), (23, true), (38, true) })
        {
            b.Enabled = enabled;
            t.Time.UtcNow = noon.AddHours(hour - 12);
            t.Host.Backup.RunIfDue();
            lastRuns.Add(t.Host.Backup.LastSuccessUtc);
        }
        Assert.Equal([null, null, noon.AddHours(2), noon.AddHours(2), noon.AddHours(26)], lastRuns);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task AMissingOrFullTarget_GivesAReadableError_AndCopiesNothing(bool full)
    {
        await using var t = new MaintenanceTestHost(Now());
        var b = t.Host.Config.Backup;
        b.TargetFolder = Path.Combine(t.Root, "backup");
        if (full) Directory.CreateDirectory(b.TargetFolder);
        // 1e9 GB free can never be met, so the full case stops before copying.
        b.MinimumFreeGb = full ? 1e9 : 0;

        var result = t.Host.Backup.RunNow();

        var error = full ? L.En("backup.targetFull", 1e9) : L.En("backup.targetMissing", b.TargetFolder);
        // L.En must return readable text, not the key.
        Assert.DoesNotContain("backup.", error);
        Assert.Equal((0, error, error), (result.FilesCopied, result.Error, t.Host.Backup.LastError));
        Assert.Null(t.Host.Backup.LastSuccessUtc);
        // Nothing is written into a target that is too full.
        if (full) Assert.Empty(Directory.GetFileSystemEntries(b.TargetFolder));
    }

    [Fact]
    public async Task StorageStatus_GivesFreeSpaceAndHoursLeft_FromTheBitrates()
    {
        await using var t = new MaintenanceTestHost(Now());
        var c = t.Host.Config;
        c.Stations.AddRange([new StationConfig { Id = "S1", BitrateKbps = 2000 }, new StationConfig { Id = "S2", BitrateKbps = 4000 }]);
        // A warning level this high makes Low true on any disk.
        c.LowStorageWarningHours = 1e12;

        // With nothing running every station counts; else the running ones, at the average bitrate.
        var idle = StorageMonitor.Check(c, 0);
        var one = StorageMonitor.Check(c, 1);

        Assert.True(idle.FreeBytes > 0 && idle.TotalBytes >= idle.FreeBytes && idle.Low);
        Assert.Equal(idle.FreeBytes / 2.7e9, idle.HoursRemaining, 6);
        Assert.Equal(one.FreeBytes / 1.35e9, one.HoursRemaining, 6);
    }

    private static async Task Ffmpeg(string dir, params string[] args)
    {
        var psi = new ProcessStartInfo("ffmpeg") { WorkingDirectory = dir, RedirectStandardError = true };
        foreach (var a in (string[])["-hide_banner", "-loglevel", "error", "-y", .. args]) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        // Standard error is read while ffmpeg runs, so a full pipe cannot stall it; its text
        // becomes the failure message.
        var errors = p.StandardError.ReadToEndAsync();
        // A two-minute limit stops a stuck ffmpeg from hanging the test.
        await p.WaitForExitAsync(new CancellationTokenSource(TimeSpan.FromMinutes(2)).Token);
        Assert.True(p.ExitCode == 0, await errors);
    }
}
