/*
 * The severity a station gives each message it raises to the operator.
 */
namespace PackingEvidence.Core.Stations;

public enum MessageLevel
{
    Info,
    Success,
    Warning,
    Error,
}
