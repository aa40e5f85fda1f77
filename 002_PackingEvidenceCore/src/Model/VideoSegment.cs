namespace PackingEvidence.Core.Model;

/// <summary>One MP4 chunk of a capture run. Chunk boundaries are the frame-accurate seek unit.</summary>
public sealed record VideoSegment(
    long Id,
    long RunId,
    string StationId,
    int Sequence,
    string Path,
    DateTimeOffset StartUtc,
    DateTimeOffset EndUtc,
    long SizeBytes,
    string Sha256,
    SegmentState State)
{
    /// <summary>
    /// Subtraction compares UTC instants, so offsets cancel; the result is negative if EndUtc
    /// precedes StartUtc.
    /// </summary>
    public TimeSpan Duration => EndUtc - StartUtc;
}
