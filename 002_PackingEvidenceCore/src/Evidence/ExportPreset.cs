namespace PackingEvidence.Core.Evidence;

public enum ExportPreset
{
    /// <summary>A stream copy for quick viewing; no stamps, no manifest.</summary>
    PreviewCopy,
    /// <summary>Downscaled and bitrate-capped for a marketplace's upload form.</summary>
    Marketplace,
    Full,
}
