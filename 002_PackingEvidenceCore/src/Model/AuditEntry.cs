namespace PackingEvidence.Core.Model;

/// <summary>One line of a package's chain of custody.</summary>
public sealed record AuditEntry(
    long Id,
    DateTimeOffset AtUtc,
    string Actor,
    string Action,
    string? StationId,
    long? PackageId,
    string? Details);
