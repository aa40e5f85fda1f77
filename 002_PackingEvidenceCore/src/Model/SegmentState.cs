namespace PackingEvidence.Core.Model;

/// <summary>Stored by name in the index; Complete and Recovered are the live states.</summary>
public enum SegmentState
{
    Complete,
    Recovered,
    Missing,
    Expired,
}
