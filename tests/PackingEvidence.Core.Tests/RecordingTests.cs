/*
 * Tests the station recorder end to end against a RecordingTestHost: segments indexed with their
 * wall-clock times, JPEG preview frames, the gap a stop leaves in the timeline, restarts after an
 * ffmpeg process is killed or frozen, when a hardware encoder is blamed, and the escaping of
 * drawtext text and filter paths. Each async test builds its own host and disposes it with await
 * using. The stall test hands the host a TestClock, so the watchdog's deadlines are reached by
 * moving that clock rather than by waiting them out. Segment lengths are checked against about two
 * seconds, with the tolerances the assertions give.
 */
using System.Diagnostics;
using PackingEvidence.Core.Evidence;
using PackingEvidence.Core.Localization;
using PackingEvidence.Core.Model;
using PackingEvidence.Core.Recording;
using static PackingEvidence.Core.Tests.RecordingTestHost;

namespace PackingEvidence.Core.Tests;

public sealed class RecordingTests
{
    /// <summary>
    /// These bounds are passed to GetSegments so that the query takes in all of the station's
    /// footage whatever its times.
    /// </summary>
    static readonly DateTimeOffset Ever = DateTimeOffset.UnixEpoch, Never = DateTimeOffset.MaxValue;

    [Fact]
    public async Task StartingRecordsSegmentsIndexedWithTheirWallTimes_AndPreviewFrames()
    {
        await using var t = new RecordingTestHost();
        var recorder = await t.StartHostAsync();
        int frames = 0;
        // Only frames that open with the JPEG start-of-image marker and close with the
        // end-of-image marker are counted. Interlocked keeps each increment atomic if the event is
        // raised off the test thread.
        recorder.PreviewFrame += jpeg => { if (jpeg is [0xFF, 0xD8, .., 0xFF, 0xD9]) Interlocked.Increment(ref frames); };
        // This is taken before StartAsync, so it bounds from below both the run's start and the
        // first segment's start.
        var before = DateTimeOffset.UtcNow;
        await recorder.StartAsync();
        await WaitFor(() => t.Host.Index.GetSegments(Id, Ever, Never).Count >= 2, "two segments");
        // This is taken only after two segments are indexed, so it bounds from above the second
        // segment's end, with 0.3 s of slack.
        var seen = DateTimeOffset.UtcNow;

        var segments = t.Host.Index.GetSegments(Id, Ever, Never);
        Assert.NotNull(recorder.ActiveEncoder);
        Assert.Equal(RecorderHealth.Recording, recorder.Health);
        // The saved-through mark must reach at least the end of the second indexed segment.
        Assert.True(recorder.SavedThroughUtc >= segments[1].EndUtc);
        Assert.True(frames >= 3);
        var run = Assert.Single(t.Host.Index.GetAllRuns());
        Assert.StartsWith(Path.Combine(t.Host.Config.RecordingRoot, Id, "run-"), run.Directory);
        // The run must start after the request and no later than 1 ms past its first segment's
        // start.
        Assert.InRange(run.StartedUtc, before, segments[0].StartUtc.AddMilliseconds(1));
        foreach (var s in segments)
        {
            Assert.Equal(SegmentState.Complete, s.State);
            // The indexed size must equal the file's length on disk when checked, so a Complete
            // segment's file is whole by then.
            Assert.Equal(new FileInfo(s.Path).Length, s.SizeBytes);
            Assert.InRange(s.Duration.TotalSeconds, 1.9, 2.1);
            // Probe reads the media's own length, so the file and the index must both hold about
            // two seconds.
            Assert.InRange(Probe(s.Path).Seconds, 1.9, 2.1);
        }
        // Wall times: the footage starts after the start was asked, and the second segment had
        // ended, not merely begun, by the time it was seen.
        Assert.InRange(segments[0].StartUtc, before, before.AddSeconds(10));
        // Consecutive segments must meet within 50 ms either way, leaving neither a gap nor an
        // overlap in the indexed time.
        Assert.InRange((segments[1].StartUtc - segments[0].EndUtc).TotalSeconds, -0.05, 0.05);
        Assert.InRange(segments[1].EndUtc, segments[0].EndUtc, seen.AddSeconds(0.3));
    }

    [Fact]
    public async Task StoppingIndexesTheLastSegmentAndEndsTheRun_AndTheStoppedTimeIsAGap()
    {
        await using var t = new RecordingTestHost();
        var recorder = await t.StartHostAsync();
        await recorder.StartAsync();
        await WaitFor(() => recorder.Health == RecorderHealth.Recording, "recording");
        // Three seconds lets one two-second segment finish, so the stop lands about a second into
        // the next segment.
        await Task.Delay(3000);
        var stoppedAt = DateTimeOffset.UtcNow;
        await recorder.StopAsync();

        Assert.Equal(RecorderHealth.Stopped, recorder.Health);
        var run = Assert.Single(t.Host.Index.GetAllRuns());
        Assert.Equal("stopped", run.EndReason);
        // The stop may take a while to finish, so the run's end may fall up to 15 s after the
        // request.
        Assert.InRange(run.EndedUtc!.Value, stoppedAt, stoppedAt.AddSeconds(15));
        var last = t.Host.Index.GetSegmentsForRun(run.Id)[^1];
        // The stop closed a segment short of its two seconds, reaching up to the stop.
        Assert.InRange(last.EndUtc, stoppedAt.AddSeconds(-1), stoppedAt.AddSeconds(1));
        // After a stop, SavedThroughUtc must equal the last segment's end to within a millisecond.
        Assert.InRange((recorder.SavedThroughUtc!.Value - last.EndUtc).TotalMilliseconds, 0, 1);
        // The short final segment's media length must match its indexed Duration to within 0.15 s
        // either way.
        Assert.InRange(Probe(last.Path).Seconds, (last.Duration - TimeSpan.FromSeconds(0.15)).TotalSeconds, last.Duration.TotalSeconds + 0.15);

        // Waiting 2.5 s before restarting makes the stopped time at least as long as the 2.4 s the
        // gap check below requires.
        await Task.Delay(2500);
        await recorder.StartAsync();
        await WaitFor(() => t.Host.Index.GetAllRuns().Count == 2 && t.Host.Index.GetLatestSegmentEnd(Id) > last.EndUtc, "a segment of the second run");
        // The window opens a second before the last saved footage and ends at the newest footage,
        // so it spans the stop and the second run's start.
        var timeline = FootageTimeline.Build(t.Host.Index, Id, last.EndUtc.AddSeconds(-1), t.Host.Index.GetLatestSegmentEnd(Id)!.Value);
        var gap = Assert.Single(timeline.Gaps);
        Assert.Equal(last.EndUtc, gap.StartUtc);
        Assert.InRange(gap.Duration.TotalSeconds, 2.4, 15);
    }

    [Fact]
    public async Task KilledFfmpegIsRestartedAfterTheBackoff_InANewRun()
    {
        await using var t = new RecordingTestHost();
        var recorder = await t.StartHostAsync();
        await recorder.StartAsync();
        await WaitFor(() => t.Host.Index.GetSegments(Id, Ever, Never).Count >= 1, "a segment");
        var first = Assert.Single(t.Host.Index.GetAllRuns());

        // The first run's ffmpeg process is looked up from the run's directory and killed.
        FfmpegOf(first.Directory).Kill();
        await WaitFor(() => recorder.Health == RecorderHealth.Unhealthy, "the failure to show");
        // The pattern matches only when exactly two runs exist and the second one already has a
        // segment.
        await WaitFor(() => t.Host.Index.GetAllRuns() is [_, var second] && t.Host.Index.GetSegmentsForRun(second.Id).Count > 0, "a segment of a new run");

        var runs = t.Host.Index.GetAllRuns();
        // Only the prefix is checked, so the reason may carry more detail after "failed".
        Assert.StartsWith("failed", runs[0].EndReason);
        Assert.NotEqual(runs[0].Directory, runs[1].Directory);
        // The second run must start at least 1.9 s after the first one ended, which shows the
        // restart waited for its backoff.
        Assert.True(runs[1].StartedUtc - runs[0].EndedUtc >= TimeSpan.FromSeconds(1.9), "restarted before the backoff");
        Assert.NotNull(recorder.LastError);
        await WaitFor(() => recorder.Health == RecorderHealth.Recording, "recording again");
    }

    [Fact]
    public async Task AStalledRunIsStoppedKilledAfterTheGraceAndRestarted()
    {
        // The host reads time from this clock, so the test decides when the watchdog sees time
        // pass.
        var clock = new TestClock(DateTimeOffset.UtcNow);
        await using var t = new RecordingTestHost(clock);
        var logs = new List<string>();
        // Log lines are collected under a lock because the event can be raised while the test
        // thread reads the list.
        t.Host.Logged += line => { lock (logs) logs.Add(line); };
        var recorder = await t.StartHostAsync();
        await recorder.StartAsync();
        await WaitFor(() => recorder.Health == RecorderHealth.Recording, "recording");

        // A frozen ffmpeg sends no frames and ignores the q of a stop.
        var first = Assert.Single(t.Host.Index.GetAllRuns());
        // SIGSTOP suspends the process without ending it. WaitForExit lets the signal be sent
        // before the clock is moved.
        Process.Start("kill", ["-STOP", FfmpegOf(first.Directory).Id.ToString()])!.WaitForExit();
        // Jumping 11 s makes the frozen run look stale on the watchdog's next check.
        clock.UtcNow += TimeSpan.FromSeconds(11);
        // The clock moves on while a wait polls, so whatever the watchdog has scheduled comes due.
        Func<bool> Moving(Func<bool> condition) => () => { clock.UtcNow += TimeSpan.FromMilliseconds(200); return condition(); };
        await WaitFor(Moving(() => recorder.Health == RecorderHealth.Unhealthy), "the stall to show");
        // The error shown is the English text of recerr.stale with the argument 10.
        Assert.Equal(L.En("recerr.stale", 10), recorder.LastError);
        // Another 13 s passes the 12 s after the stop request that the log line reports, so the
        // stuck process is dealt with and a new run begins.
        clock.UtcNow += TimeSpan.FromSeconds(13);
        await WaitFor(() => t.Host.Index.GetAllRuns().Count == 2, "a new run");

        lock (logs) Assert.Contains(logs, l => l.Contains("has not stopped 12 s after being asked"));
        // The frozen run ends as "stopped", not as failed, because it was ended through a stop
        // request.
        Assert.Equal("stopped", t.Host.Index.GetAllRuns()[0].EndReason);
        await WaitFor(Moving(() => recorder.Health == RecorderHealth.Recording), "recording again");
    }

    /// <summary>
    /// A hardware encoder is blamed only when the error line is an encoder failure. A
    /// missing-camera error is not blamed on the encoder, and libx264 is never blamed even with the
    /// same encoder-open error. The earlier buffer warning passed as context must not sway the
    /// verdict.
    /// </summary>
    [Theory]
    [InlineData("h264_qsv", "Error while opening encoder for output stream #1:0", true)]
    [InlineData("h264_nvenc", "[h264_nvenc @ 0x5] OpenEncodeSessionEx failed: unsupported device (2)", true)]
    [InlineData("h264_amf", "[AMF] DLL amfrt64.dll failed to open", true)]
    [InlineData("h264_qsv", "Could not find video device with name [Cam] among source devices", false)]
    [InlineData("libx264", "Error while opening encoder for output stream #1:0", false)]
    public void AFailedRunBlamesAHardwareEncoderOnlyForEncoderErrors(string encoder, string error, bool blamed) =>
        Assert.Equal(blamed, StationRecorder.EncoderFailed(encoder, error, ["[dshow @ 0x1] [warning] real-time buffer 80% full"]));

    [Fact]
    public void DrawtextTextAndFilterPathsAreEscaped()
    {
        // In drawtext text, a percent sign and a backslash each get a backslash escape before
        // them.
        Assert.Equal(@"100\% \\ done", FfmpegCommandBuilder.EscapeDrawtextLiteral(@"100% \ done"));
        // A Windows path has its backslashes turned into forward slashes and the drive colon
        // escaped, and the whole path is put in single quotes.
        Assert.Equal(@"'C\:/Windows/Fonts/arial.ttf'", FfmpegCommandBuilder.EscapeFilterPath(@"C:\Windows\Fonts\arial.ttf"));
        // An inner single quote closes the quoting, is escaped, and reopens it ('\''). The colon
        // is escaped, while the comma stays safe inside the quotes.
        Assert.Equal(@"'/srv/it\'\''s, a\:b.ttf'", FfmpegCommandBuilder.EscapeFilterPath("/srv/it's, a:b.ttf"));
    }
}
