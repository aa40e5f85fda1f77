namespace PackingEvidence.Core.Model;

public enum StationState
{
    Stopped,
    /// <summary>Recording and waiting for the next code.</summary>
    Idle,
    Packing,
}
