/*
 * Holds one operator-facing message with its level and timestamp, rendering text on demand.
 */
namespace PackingEvidence.Core.Stations;

using PackingEvidence.Core.Localization;

public sealed record OperatorMessage(
    LocText Message,
    MessageLevel Level,
    DateTimeOffset AtUtc)
{
    public string Text => Message.ToString();
}
