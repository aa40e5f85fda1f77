namespace PackingEvidence.Core.Recording;

/// <summary>A segment file that ffmpeg has closed, with its wall-clock span.</summary>
public sealed record RecordedSegment(
    string StationId,
    string RunDirectory,
    int Sequence,
    string Path,
    DateTimeOffset StartUtc,
    DateTimeOffset EndUtc,
    long SizeBytes);
