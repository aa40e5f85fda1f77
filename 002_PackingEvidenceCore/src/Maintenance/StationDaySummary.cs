/*
 * One station's totals; Packages adds packs and returns, so 40 + 2 = 42.
 */
namespace PackingEvidence.Core.Maintenance;

public sealed record StationDaySummary(
    string StationId,
    int Packs,
    int Returns,
    int WithWarnings,
    int Interrupted,
    TimeSpan AverageLength)
{
    public int Packages => Packs + Returns;
}
