namespace PackingEvidence.Core.Updates;

public enum UpdateState
{
    /// <summary>A build without a version: updating is off.</summary>
    Disabled,
    Checking,
    Current,
    Downloading,
    /// <summary>A newer build is downloaded, checked and staged.</summary>
    Ready,
    Failed,
}
