namespace PackingEvidence.Core.Evidence;

/// <summary>What an export produced; OutputStartUtc is the wall time of the video's first frame.</summary>
public sealed record ExportResult(
    string VideoPath,
    string? ManifestPath,
    string? EvidencePackPath,
    FootageTimeline Timeline,
    string Sha256,
    DateTimeOffset OutputStartUtc);
