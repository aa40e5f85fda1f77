using System.Diagnostics;
using System.Globalization;
using PackingEvidence.Core.Config;
using PackingEvidence.Core.Model;
using PackingEvidence.Core.Recording;

namespace PackingEvidence.Core.Tests;

/// <summary>An AppHost in a temp folder with one station recording ffmpeg's test source.</summary>
internal sealed class RecordingTestHost : IAsyncDisposable
{
    public const string Id = "S1";
    readonly string _folder = Path.Combine(Path.GetTempPath(), "pe-rec-" + Guid.NewGuid().ToString("N"));

    public RecordingTestHost(ISystemClock? clock = null)
    {
        // Two-second segments let a few seconds of recording close several.
        FfmpegRecorder.SegmentLength = TimeSpan.FromSeconds(2);
        Host = new AppHost(Path.Combine(_folder, "settings.json"), clock);
        Host.Config.Stations.Add(new StationConfig { Id = Id, CameraName = "test:demo", Width = 320, Height = 240, FrameRate = 10, BitrateKbps = 400 });
        Host.Config.Export.FontFile = "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf";
        Host.Config.Export.MarketplaceHeight = 180;
        Host.Config.PreRollSeconds = 1;
        Host.Config.PostRollSeconds = 1;
    }

    public AppHost Host { get; }

    /// <summary>Starts the host; recording is started by the caller, through the station's recorder.</summary>
    public async Task<StationRecorder> StartHostAsync()
    {
        await Host.StartAsync(resumeRecording: false);
        return Host.GetRecorder(Id)!;
    }

    /// <summary>Polls with a deadline generous enough for ffmpeg on a loaded 2-core machine.</summary>
    public static async Task WaitFor(Func<bool> condition, string what, int seconds = 60)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) Assert.Fail("Timed out waiting for " + what);
            await Task.Delay(100);
        }
    }

    /// <summary>The ffmpeg recording into the run folder, found as a user would in a process list (Linux).</summary>
    public static Process FfmpegOf(string runDirectory) => FfmpegsNaming(runDirectory).Single();

    /// <summary>The ffmpeg processes whose command line names the path; one that ends while listed is left out.</summary>
    public static IEnumerable<Process> FfmpegsNaming(string path) =>
        Process.GetProcessesByName("ffmpeg").Where(p =>
        {
            try { return File.ReadAllText($"/proc/{p.Id}/cmdline").Contains(path); }
            catch (IOException) { return false; }
        });

    /// <summary>The duration and picture height ffprobe reads from a file.</summary>
    public static (double Seconds, int Height) Probe(string path)
    {
        var psi = new ProcessStartInfo("ffprobe", ["-v", "error", "-select_streams", "v:0", "-show_entries", "stream=height:format=duration", "-of", "default=nw=1:nk=1", path])
        { RedirectStandardOutput = true };
        using var p = Process.Start(psi)!;
        var lines = p.StandardOutput.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries);
        p.WaitForExit();
        Assert.Equal(0, p.ExitCode);
        return (double.Parse(lines[1], CultureInfo.InvariantCulture), int.Parse(lines[0], CultureInfo.InvariantCulture));
    }

    public async ValueTask DisposeAsync()
    {
        await Host.DisposeAsync();
        try { Directory.Delete(_folder, true); } catch (IOException) { }
    }
}
