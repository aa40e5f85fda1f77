/*
 * Tests get a host from StartAsync, which adds one StationConfig for each id and starts the host
 * without resuming recording. The constructor subscribes to StationsRebuilt, so each new set of
 * StationController objects has its messages and started packages collected into Messages and
 * Started. Scan, Press and Send push DeviceKey events into Host.Router, stamped with the
 * hand-moved clock, and each key moves that clock on by 5 ms. DisposeAsync disposes the host
 * before it deletes the folder.
 */
using PackingEvidence.Core.Config;
using PackingEvidence.Core.Input;
using PackingEvidence.Core.Model;
using PackingEvidence.Core.Stations;

namespace PackingEvidence.Core.Tests;

/// <summary>
/// A whole AppHost in its own temp folder, its stations (device "dev-&lt;id&gt;") fed keys the
/// way a scanner sends them. FfmpegPath names no program, so no station can ever record.
/// </summary>
public sealed class StationTestHost : IAsyncDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "pe-st-" + Guid.NewGuid().ToString("N"));

    private StationTestHost()
    {
        // The settings file lives in the temp folder, and the host is given the TestClock to read
        // time from.
        Host = new AppHost(Path.Combine(_dir, "settings.json"), Clock);
        Host.Config.FfmpegPath = Path.Combine(_dir, "no-ffmpeg");
        // The controllers are created anew on each rebuild, for example after ApplyConfigAsync, so
        // the handlers must be attached again to every new set.
        Host.StationsRebuilt += () =>
        {
            foreach (var c in Host.Stations)
            {
                // Each message is tagged with the id of the controller that raised it, which Keys
                // later filters on.
                c.MessageRaised += m => Messages.Add((c.StationId, m));
                c.PackageStarted += Started.Add;
            }
        };
    }

    public TestClock Clock { get; } = new(new(2026, 3, 2, 9, 0, 0, TimeSpan.Zero));
    public AppHost Host { get; }
    public string SettingsPath => Path.Combine(_dir, "settings.json");
    public List<(string Station, OperatorMessage Message)> Messages { get; } = [];
    public List<PackageSession> Started { get; } = [];

    public static async Task<StationTestHost> StartAsync(params string[] stationIds)
    {
        var t = new StationTestHost();
        foreach (var id in stationIds)
            t.Host.Config.Stations.Add(new StationConfig { Id = id, CameraName = "test:" + id, InputDevices = ["dev-" + id] });
        await t.Host.StartAsync(resumeRecording: false);
        return t;
    }

    public StationController Station(string id) => Host.Stations.Single(c => c.StationId == id);

    /// <summary>
    /// This returns a station's message keys in the order they were raised.
    /// </summary>
    public string[] Keys(string station) => Messages.Where(m => m.Station == station).Select(m => m.Message.Message.Key).ToArray();

    /// <summary>A second of quiet, then the characters 5 ms apart and the scanner's Return.</summary>
    public void Scan(string station, string text, string? device = null)
    {
        Clock.UtcNow += TimeSpan.FromSeconds(1);
        foreach (var ch in text)
            Send(device ?? "dev-" + station, char.ToUpperInvariant(ch), ch);
        Send(device ?? "dev-" + station, (int)VirtualKey.Return, null);
    }

    public void Press(string station, VirtualKey key, int afterMs = 1000)
    {
        // Send already moved the clock 5 ms after the previous key, so taking 5 off makes this key
        // land exactly afterMs after that key.
        Clock.UtcNow += TimeSpan.FromMilliseconds(afterMs - 5);
        Send("dev-" + station, (int)key, null);
    }

    private void Send(string device, int vk, char? ch)
    {
        Host.Router.Handle(new DeviceKey(device, vk, ch, false, Clock.UtcNow));
        Clock.UtcNow += TimeSpan.FromMilliseconds(5);
    }

    public async ValueTask DisposeAsync()
    {
        await Host.DisposeAsync();
        // An IOException while deleting the folder is swallowed, so disposal does not fail the
        // test.
        try { Directory.Delete(_dir, true); }
        catch (IOException) { }
    }
}
