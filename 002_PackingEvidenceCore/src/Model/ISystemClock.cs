namespace PackingEvidence.Core.Model;

/// <summary>The time source every service reads, so tests can move time by hand.</summary>
public interface ISystemClock
{
    DateTimeOffset UtcNow { get; }
}
