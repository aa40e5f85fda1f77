namespace PackingEvidence.Core.Model;

/// <summary>Why a package ended; None while it is open.</summary>
public enum FinishReason
{
    None,
    NextScan,
    Finish,
    Stop,
    Undo,
    Recovery,
}
