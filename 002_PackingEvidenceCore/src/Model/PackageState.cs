namespace PackingEvidence.Core.Model;

/// <summary>Stored by name in the index, so members must not be renamed.</summary>
public enum PackageState
{
    Active,
    Finished,
    Interrupted,
    Undone,
}
