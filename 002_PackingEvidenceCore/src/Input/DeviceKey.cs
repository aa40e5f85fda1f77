/*
 * Records one key press from a named device, with its time.
 */
namespace PackingEvidence.Core.Input;

/// <summary>
/// Value equality compares all five fields, timestamp included.
/// </summary>
public readonly record struct DeviceKey(string DeviceId, int Key, char? Character, bool IsRepeat, DateTimeOffset AtUtc);
