/*
 * Counts from a retention pass: items deleted, items kept for holds, bytes freed.
 */
namespace PackingEvidence.Core.Maintenance;

public sealed record RetentionResult(int Deleted, int KeptForHolds, long BytesDeleted);
