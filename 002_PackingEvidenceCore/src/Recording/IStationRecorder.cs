using PackingEvidence.Core.Model;

namespace PackingEvidence.Core.Recording;

/// <summary>What a station needs of its recorder.</summary>
public interface IStationRecorder
{
    RecorderHealth Health { get; }
    DateTimeOffset? SavedThroughUtc { get; }
    string? LastError { get; }
    event Action<byte[]>? PreviewFrame;
    Task StartAsync();
    Task StopAsync();
}
