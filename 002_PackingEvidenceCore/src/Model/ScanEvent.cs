namespace PackingEvidence.Core.Model;

/// <summary>One code as it reached a station, with what the station decided to do with it.</summary>
public sealed record ScanEvent(
    long Id,
    string StationId,
    DateTimeOffset AtUtc,
    string RawValue,
    CodeOrigin Origin,
    ScanDecision Decision,
    long? PackageId,
    string? Note);
