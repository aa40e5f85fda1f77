/*
 * Counts from one recovery pass: segments indexed, packages interrupted, segments missing.
 */
namespace PackingEvidence.Core.Maintenance;

public sealed record RecoveryReport(int SegmentsRecovered, int PackagesInterrupted, int SegmentsMissing);
