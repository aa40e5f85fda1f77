namespace PackingEvidence.Core.Licensing;

public enum LicenseState
{
    /// <summary>A build with no release stamp: for local testing.</summary>
    Dev,
    /// <summary>A release with no trial.</summary>
    Free,
    Ok,
    Expired,
    /// <summary>The clock was set back past the slack.</summary>
    Clock,
    /// <summary>The release stamp does not verify.</summary>
    Damaged,
}
