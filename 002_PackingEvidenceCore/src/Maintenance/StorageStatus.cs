/*
 * A drive's free and total bytes, hours left and warning flags.
 */
namespace PackingEvidence.Core.Maintenance;

public sealed record StorageStatus(
    long FreeBytes,
    long TotalBytes,
    double HoursRemaining,
    bool Low,
    bool Critical,
    string Drive);
