namespace PackingEvidence.Core.Config;

public sealed class ExportSettings
{
    public string Encoder { get; set; } = "libx264";
    public int FullQualityCrf { get; set; } = 20;
    /// <summary>The font the stamps are burned in with; a Linux run points it at a DejaVu font.</summary>
    public string FontFile { get; set; } = @"C:\Windows\Fonts\arial.ttf";
    public int MarketplaceBitrateKbps { get; set; } = 2000;
    public int MarketplaceHeight { get; set; } = 720;
}
