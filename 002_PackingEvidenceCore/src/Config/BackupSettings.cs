namespace PackingEvidence.Core.Config;

public sealed class BackupSettings
{
    public bool Enabled { get; set; }
    public TimeSpan TimeOfDay { get; set; } = new(2, 0, 0);
    public string TargetFolder { get; set; } = "";
    /// <summary>Recording folders in the target older than this are removed.</summary>
    public int KeepFoldersDays { get; set; } = 90;
    /// <summary>Copying stops once the target drive has less free space than this.</summary>
    public double MinimumFreeGb { get; set; } = 20;
    /// <summary>Older copies of the index and settings kept beside the newest.</summary>
    public int MaxBackups { get; set; } = 7;
}
