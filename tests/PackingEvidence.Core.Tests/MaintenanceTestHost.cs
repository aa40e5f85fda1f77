using System.Globalization;
using PackingEvidence.Core.Model;

namespace PackingEvidence.Core.Tests;

/// <summary>An AppHost on a temporary folder with a clock the test moves by hand.</summary>
internal sealed class MaintenanceTestHost : IAsyncDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("pe-maint-").FullName;
    public TestClock Time { get; }
    public AppHost Host { get; private set; }

    public MaintenanceTestHost(DateTimeOffset now)
    {
        Time = new TestClock(now);
        Host = new AppHost(Path.Combine(Root, "settings.json"), Time);
    }

    /// <summary>Starts a new host on the same folder; with no stations configured, closing the old one
    /// ends no run or package, which leaves them as a crash would.</summary>
    public async Task RestartAsync()
    {
        await Host.DisposeAsync();
        Host = new AppHost(Path.Combine(Root, "settings.json"), Time);
        await Host.StartAsync(resumeRecording: false);
    }

    public string RunDir(DateTimeOffset start) => Directory.CreateDirectory(Path.Combine(Host.Config.RecordingRoot, "S1",
        "run-" + start.ToLocalTime().ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture))).FullName;

    /// <summary>Writes a one-minute segment file of filler bytes and indexes it.</summary>
    public string AddSegment(long runId, string dir, int seq, DateTimeOffset start, SegmentState state = SegmentState.Complete)
    {
        var path = Path.Combine(dir, $"seg-{seq:00000}.mp4");
        File.WriteAllBytes(path, new byte[1000 + seq]);
        Host.Index.UpsertSegment(runId, "S1", seq, path, start, start.AddMinutes(1), 1000 + seq, null, state);
        return path;
    }

    public async ValueTask DisposeAsync()
    {
        await Host.DisposeAsync();
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
