namespace PackingEvidence.Core.Config;

/// <summary>One packing station: its camera, its screen and the inputs paired to it.</summary>
public sealed class StationConfig
{
    public string Id { get; set; } = "S1";
    public string Name { get; set; } = "Station 1";
    /// <summary>DirectShow device name, or <c>test:...</c> for ffmpeg's test source.</summary>
    public string? CameraName { get; set; }
    public string? MonitorDevice { get; set; }
    /// <summary>Raw Input device paths of the scanners and keypads of this station.</summary>
    public List<string> InputDevices { get; set; } = [];
    public StationHotkeys Hotkeys { get; set; } = new();
    /// <summary>Whether the station was recording when last left, so a restart resumes it.</summary>
    public bool DesiredRecording { get; set; }
    public string Encoder { get; set; } = "auto";
    public string? CameraInputCodec { get; set; } = "mjpeg";
    public int Width { get; set; } = 1280;
    public int Height { get; set; } = 720;
    public int FrameRate { get; set; } = 15;
    public int BitrateKbps { get; set; } = 2500;

    public string CaptureSizeText => $"{Width} x {Height}";
}
