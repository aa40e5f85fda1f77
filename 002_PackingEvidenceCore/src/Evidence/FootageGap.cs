namespace PackingEvidence.Core.Evidence;

/// <summary>A stretch of a package's window with no recording.</summary>
public sealed record FootageGap(DateTimeOffset StartUtc, DateTimeOffset EndUtc)
{
    public TimeSpan Duration => EndUtc - StartUtc;
}
