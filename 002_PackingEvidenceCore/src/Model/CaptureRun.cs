namespace PackingEvidence.Core.Model;

/// <summary>Root record for one continuous recording period of one capture station.</summary>
public sealed record CaptureRun(
    long Id,
    string StationId,
    DateTimeOffset StartedUtc,
    DateTimeOffset? EndedUtc,
    string? EndReason,
    string Directory);
