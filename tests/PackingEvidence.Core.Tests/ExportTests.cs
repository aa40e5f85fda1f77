/*
 * Exports a package's footage and checks what comes out. The first test records ffmpeg's test
 * source through RecordingTestHost, exports a finished package in each preset and checks the
 * result with ffprobe, SHA-256 hashes, the manifest and the evidence pack. It then cancels a long
 * export and exports a package that starts in a segment's last frame. The second test checks the
 * messages for absent, missing and expired footage. The last two call BuildConcatList and
 * BuildOverlayFilter directly on hand-made segments and gaps placed as offsets from T0.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json;
using PackingEvidence.Core.Config;
using PackingEvidence.Core.Evidence;
using PackingEvidence.Core.Localization;
using PackingEvidence.Core.Model;
using static PackingEvidence.Core.Tests.RecordingTestHost;

namespace PackingEvidence.Core.Tests;

public sealed class ExportTests
{
    /// <summary>
    /// Fixed anchor for the hand-made segments and packages; their times are given as seconds after
    /// it.
    /// </summary>
    static readonly DateTimeOffset T0 = new(2026, 5, 4, 10, 0, 0, TimeSpan.Zero);

    [Fact]
    public async Task APackageRecordedWholeExportsInEveryPreset_WithManifestsAndTheEvidencePack()
    {
        await using var t = new RecordingTestHost();
        var recorder = await t.StartHostAsync();
        await recorder.StartAsync();
        // Waiting for Recording and then 1.5 s more lets the one-second pre-roll set in
        // RecordingTestHost fall on footage that exists.
        await WaitFor(() => recorder.Health == RecorderHealth.Recording, "recording");
        await Task.Delay(1500);
        var index = t.Host.Index;
        var started = index.StartPackage(Id, "ORD-77", "Shop", PackageMode.Pack, DateTimeOffset.UtcNow, "ann", CodeOrigin.Scanner, null);
        // Three seconds of package, which closes at least one two-second segment while it is open.
        await Task.Delay(3000);
        index.FinishPackage(started.Id, DateTimeOffset.UtcNow, PackageState.Finished, FinishReason.NextScan);
        var p = index.GetPackage(started.Id)!;
        // The range is wider than the package: the wait below treats its end as including the
        // post-roll.
        var (from, to) = FootageTimeline.PackageRange(p, t.Host.Config, DateTimeOffset.UtcNow);
        // Stopping before SavedThroughUtc reaches the range end would leave the post-roll unsaved,
        // so the timeline check below would find a gap.
        await WaitFor(() => recorder.SavedThroughUtc >= to, "the post-roll to be saved");
        await recorder.StopAsync();

        var timeline = FootageTimeline.Build(index, Id, from, to);
        Assert.Empty(timeline.Gaps);
        // Covered must equal the whole range to within 50 ms.
        Assert.InRange((to - from - timeline.Covered).TotalSeconds, -0.05, 0.05);

        var length = (to - from).TotalSeconds;
        var folder = Path.Combine(t.Host.Config.ExportRoot, "test");
        foreach (var preset in new[] { ExportPreset.PreviewCopy, ExportPreset.Marketplace, ExportPreset.Full })
        {
            var output = Path.Combine(folder, t.Host.Export.DefaultFileName(p, preset));
            // The last argument is true only for Full, the one preset whose evidence pack is
            // opened below.
            var result = await t.Host.Export.ExportAsync(new ExportRequest(p, preset, output, preset == ExportPreset.Full));
            var (seconds, height) = Probe(result.VideoPath);
            Assert.Equal(await ExportService.Sha256FileAsync(output), result.Sha256);
            if (preset == ExportPreset.PreviewCopy)
            {
                // A stream copy is not trimmed: it runs from the first segment's start.
                Assert.Null(result.ManifestPath);
                // The lower bound is the range length; the upper bound leaves room for the footage
                // outside the range that the untrimmed copy keeps.
                Assert.InRange(seconds, length, length + 4.1);
                continue;
            }
            // Re-encoded presets are trimmed to the range, within 0.3 s either way.
            Assert.InRange(seconds, length - 0.3, length + 0.3);
            // 180 is the MarketplaceHeight set in RecordingTestHost; Full keeps the 240-pixel
            // height of the station's source.
            Assert.Equal(preset == ExportPreset.Marketplace ? 180 : 240, height);
            using var manifest = JsonDocument.Parse(File.ReadAllText(result.ManifestPath!));
            Assert.Equal(result.Sha256, manifest.RootElement.GetProperty("exportSha256").GetString());
            foreach (var source in manifest.RootElement.GetProperty("sourceFiles").EnumerateArray())
            {
                // Every run folder starts its names at seg-00000.mp4, so a source is found by file
                // name and start time together; Single fails on no match or on two.
                var path = timeline.Segments.Single(s => Path.GetFileName(s.Path) == source.GetProperty("file").GetString()
                    && s.StartUtc == source.GetProperty("start").GetDateTimeOffset()).Path;
                Assert.Equal(await ExportService.Sha256FileAsync(path), source.GetProperty("sha256").GetString());
            }
            if (preset == ExportPreset.Full)
            {
                using var zip = ZipFile.OpenRead(result.EvidencePackPath!);
                // The pack holds exactly these four entries, in this order.
                Assert.Equal([Path.GetFileName(output), Path.GetFileName(result.ManifestPath!), "scan-frame.jpg", "timeline.txt"],
                    zip.Entries.Select(e => e.FullName));
            }
        }

        // A cancelled export stops its ffmpeg: the output is never finished.
        var longPath = Path.Combine(t.Host.Config.RecordingRoot, Id, "run-long", "seg-00000.mp4");
        Directory.CreateDirectory(Path.GetDirectoryName(longPath)!);
        // Half an hour of footage, looped from ten seconds so that it is made at once.
        var shortPath = Path.ChangeExtension(longPath, ".short.mp4");
        // -stream_loop 179 plays the ten-second input 180 times, so the stream copy is 1800 s
        // long, matching the end given to the segment below.
        foreach (var make in new string[][] { ["-f", "lavfi", "-i", "color=s=320x240:r=10:d=10", "-c:v", "libx264", shortPath], ["-stream_loop", "179", "-i", shortPath, "-c", "copy", longPath] })
        {
            using var run = Process.Start("ffmpeg", ["-v", "error", .. make])!;
            await run.WaitForExitAsync();
        }
        // The file is indexed by hand as one complete segment from T0 to T0 + 1800 s, in a run of
        // its own.
        index.UpsertSegment(index.CreateRun(Id, T0, Path.GetDirectoryName(longPath)!), Id, 0, longPath, T0, T0.AddSeconds(1800), 1000, null, SegmentState.Complete);
        var old = index.StartPackage(Id, "ORD-78", null, PackageMode.Pack, T0.AddSeconds(1), null, CodeOrigin.Scanner, null);
        // The package spans 1798 s, so a Full re-encode runs long enough to be cancelled partway.
        index.FinishPackage(old.Id, T0.AddSeconds(1799), PackageState.Finished, FinishReason.NextScan);
        var cancelled = Path.Combine(folder, "cancelled.mp4");
        using var cts = new CancellationTokenSource();
        // The progress callback cancels on its first report, so cancellation arrives while ffmpeg
        // is running; ThrowsAnyAsync also accepts TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => t.Host.Export.ExportAsync(
            new ExportRequest(index.GetPackage(old.Id)!, ExportPreset.Full, cancelled, false), new Progress<double>(_ => cts.Cancel()), cts.Token));
        // An ffmpeg counts as ended once no ffmpeg command line names the output path.
        await WaitFor(() => !FfmpegsNaming(cancelled).Any(), "ffmpeg to end");
        using var probe = Process.Start("ffprobe", ["-v", "error", cancelled]);
        await probe.WaitForExitAsync();
        // ffprobe exits non-zero because the file it is given cannot be read as a whole video.
        Assert.NotEqual(0, probe.ExitCode);

        // A package that starts within a segment's last frame still gets its scan frame.
        var late = index.StartPackage(Id, "ORD-79", null, PackageMode.Pack, T0.AddSeconds(1799.95), null, CodeOrigin.Scanner, null);
        index.FinishPackage(late.Id, T0.AddSeconds(1800), PackageState.Finished, FinishReason.NextScan);
        var lateResult = await t.Host.Export.ExportAsync(new ExportRequest(index.GetPackage(late.Id)!, ExportPreset.Marketplace, Path.Combine(folder, "late.mp4"), true));
        using (var zip = ZipFile.OpenRead(lateResult.EvidencePackPath!)) Assert.Contains(zip.Entries, e => e.FullName == "scan-frame.jpg");
    }

    [Fact]
    public async Task APackageWithoutFootage_WithMissingFiles_OrWithExpiredFootageGetsItsMessage()
    {
        await using var t = new RecordingTestHost();
        var index = t.Host.Index;
        var p = index.StartPackage(Id, "ORD-1", null, PackageMode.Pack, T0, null, CodeOrigin.Scanner, null);
        index.FinishPackage(p.Id, T0.AddSeconds(20), PackageState.Finished, FinishReason.NextScan);
        p = index.GetPackage(p.Id)!;
        var request = new ExportRequest(p, ExportPreset.Full, Path.Combine(t.Host.Config.ExportRoot, "x.mp4"), true);

        // With no segment indexed at all, the export fails with the no-footage text.
        var none = await Assert.ThrowsAsync<InvalidOperationException>(() => t.Host.Export.ExportAsync(request));
        Assert.Equal(L.T("export.noFootage"), none.Message);

        var run = index.CreateRun(Id, T0, Path.Combine(t.Host.Config.RecordingRoot, Id, "run-old"));
        var path = Path.Combine(t.Host.Config.RecordingRoot, Id, "run-old", "seg-00000.mp4");
        // A segment whose file was deleted is found Missing at the start: no footage, and not expired.
        index.UpsertSegment(run, Id, 0, path, T0, T0.AddSeconds(30), 1000, null, SegmentState.Complete);
        // The host is started only after the segment is indexed, so the recovery run at startup
        // sees a file that does not exist.
        await t.StartHostAsync();
        Assert.Equal(1, t.Host.LastRecovery!.SegmentsMissing);
        Assert.False(FootageTimeline.Build(index, Id, T0, T0.AddSeconds(20)).HasFootage);
        var missing = await Assert.ThrowsAsync<InvalidOperationException>(() => t.Host.Export.ExportAsync(request));
        Assert.Equal(L.T("export.noFootage"), missing.Message);

        // The same run and sequence number are written again, now Expired, which changes the
        // message to the expired one.
        index.UpsertSegment(run, Id, 0, path, T0, T0.AddSeconds(30), 1000, null, SegmentState.Expired);
        var expired = await Assert.ThrowsAsync<InvalidOperationException>(() => t.Host.Export.ExportAsync(request));
        Assert.Equal(L.T("export.expired"), expired.Message);
    }

    /// <summary>
    /// A complete segment from start to end seconds after T0; the other values are fixed.
    /// </summary>
    static VideoSegment Seg(string path, double start, double end) =>
        new(0, 1, Id, 0, path, T0.AddSeconds(start), T0.AddSeconds(end), 1, "", SegmentState.Complete);

    [Fact]
    public void TheConcatListCutsTheLastSegmentAndStretchesAcrossGaps()
    {
        // The list ends at T0 + 12 s, inside d (11 to 13 s), so d gets outpoint 1. The Windows
        // backslashes come out as forward slashes, and the quote in it's.mp4 is closed, escaped
        // and reopened as '\''.
        var list = ExportService.BuildConcatList(
            [Seg(@"C:\rec\a.mp4", 0, 2), Seg("/rec/b.mp4", 2, 4), Seg("/rec/it's.mp4", 8, 10), Seg("/rec/d.mp4", 11, 13)],
            T0.AddSeconds(12));
        // b is stretched by the 4 s gap after it; the 1 s gap before d is within tolerance.
        Assert.Equal("""
            ffconcat version 1.0
            file 'C:/rec/a.mp4'
            duration 2
            file '/rec/b.mp4'
            duration 6
            file '/rec/it'\''s.mp4'
            duration 2
            file '/rec/d.mp4'
            outpoint 1
            duration 1

            """.Replace("\r\n", "\n"), list);
    }

    [Fact]
    public void GapStampsAreTimedOnTheOutputTimeline()
    {
        var work = Directory.CreateTempSubdirectory("pe-overlay-").FullName;
        var config = new AppConfig { Export = { FontFile = "/f.ttf" } };
        // The second argument is null!; only BuildOverlayFilter is called here.
        var export = new ExportService(config, null!, Model.SystemClock.Instance, _ => { });
        // The package runs from 10 to 30 s after T0.
        var p = new PackageSession(1, Id, "ORD-1", null, PackageMode.Pack, 1, T0.AddSeconds(10), T0.AddSeconds(30),
            PackageState.Finished, FinishReason.NextScan, null, CodeOrigin.Scanner, false, null, null);
        FootageGap[] gaps = [new(T0, T0.AddSeconds(4)), new(T0.AddSeconds(5), T0.AddSeconds(12)), new(T0.AddSeconds(20.5), T0.AddSeconds(23))];

        // Output time 0 is T0 + 8 s. The gap from 5 to 12 s is clipped to 0 to 4, and the gap from
        // 20.5 to 23 s becomes 12.5 to 15. Commas are escaped as \, inside the ffmpeg expression.
        var filter = export.BuildOverlayFilter(p, T0.AddSeconds(8), gaps, work, ExportPreset.Full);

        // The gap ended before the output began is left out; the one it began inside starts at 0.
        var enables = System.Text.RegularExpressions.Regex.Matches(filter, @"enable='([^']*)'").Select(m => m.Groups[1].Value);
        Assert.Equal([@"between(t\,0\,4)", @"between(t\,12.5\,15)"], enables);
        Directory.Delete(work, true);
    }
}
