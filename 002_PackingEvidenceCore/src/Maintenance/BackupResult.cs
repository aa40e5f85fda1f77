namespace PackingEvidence.Core.Maintenance;

/// <summary>Error is English text from the backup.* strings, or null on success.</summary>
public sealed record BackupResult(int FilesCopied, long BytesCopied, string? Error);
