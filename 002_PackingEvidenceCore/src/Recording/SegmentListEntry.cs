namespace PackingEvidence.Core.Recording;

/// <summary>One line of ffmpeg's CSV segment list; times are seconds from the run's first frame.</summary>
public sealed record SegmentListEntry(string File, double StartSeconds, double EndSeconds);
