namespace PackingEvidence.Core.Licensing;

/// <summary>A licence code or action refused; the message is for the user.</summary>
public sealed class LicenseException(string message) : Exception(message);
