using PackingEvidence.Core.Config;
using PackingEvidence.Core.Model;

namespace PackingEvidence.Core.Recording;

// Shell until "Recording and export" lands.
public sealed class FfmpegRecorder
{
    public FfmpegRecorder(StationConfig station, AppConfig config, ISystemClock clock, Action<string> log, string encoder)
    {
        Encoder = encoder;
    }

    public string Encoder { get; }
    public string RunDirectory { get; } = "";
    public DateTimeOffset? AnchorUtc { get; }
    public IReadOnlyList<string> RecentOutput { get; } = [];

    public event Action<RecordedSegment>? SegmentClosed;
    public event Action<byte[]>? PreviewFrame;
    public event Action<bool, int, string>? Exited;
    public event Action<DateTimeOffset>? Anchored;

    public void Start() => throw new NotImplementedException();
    public Task StopAsync() => throw new NotImplementedException();
}
