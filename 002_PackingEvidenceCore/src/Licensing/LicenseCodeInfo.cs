/*
 * Carries a license code's identifier, optional expiry, global flag and extras byte as an
 * immutable record.
 */
namespace PackingEvidence.Core.Licensing;

public sealed record LicenseCodeInfo(string Id, DateTimeOffset? Until, bool Global, byte Extras);
