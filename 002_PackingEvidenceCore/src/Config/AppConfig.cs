/*
 * Holds every setting of the program with its default, and reads and writes them as one indented
 * JSON file with enums stored by name. The log and index paths are computed from DataRoot rather
 * than stored, so a Load, an edit and a Save keep them in line with it.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using PackingEvidence.Core.Localization;

namespace PackingEvidence.Core.Config;

/// <summary>Every setting of the program, saved as one JSON file.</summary>
public sealed class AppConfig
{
    /// <summary>
    /// Load and Save share these options, so enums are read and written as their names, not as
    /// numbers.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public List<StationConfig> Stations { get; set; } = [];
    public List<MarketplaceRule> MarketplaceRules { get; set; } = [];
    public BackupSettings Backup { get; set; } = new();
    public ExportSettings Export { get; set; } = new();
    public string Language { get; set; } = L.DefaultLanguage();
    public string FfmpegPath { get; set; } = "ffmpeg";
    public string FfprobePath { get; set; } = "ffprobe";
    public string DataRoot { get; set; } = DefaultPaths.DataRoot;
    public string RecordingRoot { get; set; } = Path.Combine(DefaultPaths.DataRoot, "recordings");
    public string ExportRoot { get; set; } = Path.Combine(DefaultPaths.DataRoot, "exports");
    public int RetentionDays { get; set; } = 30;
    public int DefaultHoldDays { get; set; } = 90;
    /// <summary>
    /// Accepted codes start with a letter or digit, then take 3 to 63 more letters, digits, dashes,
    /// underscores, slashes or dots: 4 to 64 characters in all.
    /// </summary>
    public string AcceptCodePattern { get; set; } = @"^[A-Za-z0-9][A-Za-z0-9\-_/.]{3,63}$";
    public int PreRollSeconds { get; set; } = 3;
    public int PostRollSeconds { get; set; } = 3;
    public string ShopName { get; set; } = "";
    public double LowStorageWarningHours { get; set; } = 48;

    // Derived from DataRoot so that moving the data moves the log and the index with it.
    [JsonIgnore] public string LogRoot => Path.Combine(DataRoot, "logs");
    [JsonIgnore] public string IndexPath => Path.Combine(DataRoot, "evidence.db");

    public StationConfig? FindStation(string id) => Stations.FirstOrDefault(s => s.Id == id);

    /// <summary>A missing file gives the defaults; nothing is written until Save.</summary>
    public static AppConfig Load(string path) =>
        File.Exists(path)
            ? JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(path), Json) ?? new AppConfig()
            : new AppConfig();

    public void Save(string path)
    {
        // Creates the parent folder first, since WriteAllText fails when it is missing;
        // GetFullPath gives a bare file name a directory.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, JsonSerializer.Serialize(this, Json));
    }
}
