namespace PackingEvidence.Core.Model;

/// <summary>What a station did with a scanned code.</summary>
public enum ScanDecision
{
    Started,
    Refused,
    Ignored,
}
