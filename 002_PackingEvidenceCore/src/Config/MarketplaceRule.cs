namespace PackingEvidence.Core.Config;

/// <summary>Names the marketplace of a code by pattern; the first matching rule wins.</summary>
public sealed class MarketplaceRule
{
    /// <summary>Blank applies the rule to every station.</summary>
    public string? StationId { get; set; }
    public string Pattern { get; set; } = "";
    public bool CaseSensitive { get; set; }
    public string Marketplace { get; set; } = "";
    public string? Label { get; set; }
}
