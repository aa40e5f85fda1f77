using PackingEvidence.Core.Model;

namespace PackingEvidence.Core.Index;

/// <summary>The admin's search filters; unset filters match everything.</summary>
public sealed class PackageQuery
{
    public string? Code { get; init; }
    /// <summary>Matches the code anywhere inside the stored code instead of exactly.</summary>
    public bool Partial { get; init; }
    public DateTimeOffset? FromUtc { get; init; }
    public DateTimeOffset? ToUtc { get; init; }
    public string? StationId { get; init; }
    public PackageMode? Mode { get; init; }
    public bool HeldOnly { get; init; }
    public bool WarningsOnly { get; init; }
    public int Limit { get; init; } = 500;
}
