using PackingEvidence.Core.Config;

namespace PackingEvidence.Core.Tests;

public sealed class ConfigTests
{
    [Fact]
    public void SettingsSaveAndLoadBack_AndAMissingFileGivesDefaults()
    {
        var folder = Path.Combine(Path.GetTempPath(), "pe-" + Guid.NewGuid().ToString("N"));
        var path = Path.Combine(folder, "settings.json");
        var defaults = AppConfig.Load(path);
        Assert.Equal("ffmpeg", defaults.FfmpegPath);
        Assert.Empty(defaults.Stations);

        defaults.Stations.Add(new StationConfig { Id = "S7", CameraName = "test:demo", InputDevices = ["dev#1"] });
        defaults.Stations[0].Hotkeys.Stop = Input.VirtualKey.F9;
        defaults.Backup.TimeOfDay = new TimeSpan(23, 30, 0);
        defaults.RetentionDays = 12;
        defaults.Save(path);

        var loaded = AppConfig.Load(path);
        Assert.Equal(12, loaded.RetentionDays);
        Assert.Equal(new TimeSpan(23, 30, 0), loaded.Backup.TimeOfDay);
        var station = loaded.FindStation("S7")!;
        Assert.Equal("test:demo", station.CameraName);
        Assert.Equal(["dev#1"], station.InputDevices);
        Assert.Equal(Input.VirtualKey.F9, station.Hotkeys.Stop);
        Assert.Null(loaded.FindStation("S1"));
        Directory.Delete(folder, true);
    }
}
