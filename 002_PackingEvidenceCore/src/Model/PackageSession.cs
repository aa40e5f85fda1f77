namespace PackingEvidence.Core.Model;

/// <summary>One package: from the scan that started it to the scan, command or stop that ended it.</summary>
public sealed record PackageSession(
    long Id,
    string StationId,
    string Code,
    string? Marketplace,
    PackageMode Mode,
    int Attempt,
    DateTimeOffset StartUtc,
    DateTimeOffset? EndUtc,
    PackageState State,
    FinishReason FinishReason,
    string? Operator,
    CodeOrigin Origin,
    bool Held,
    string? HoldReason,
    string? Warnings)
{
    /// <summary>Null while the package is still open.</summary>
    public TimeSpan? Duration => EndUtc - StartUtc;
}
