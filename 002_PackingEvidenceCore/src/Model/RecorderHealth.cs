/*
 * A recorder's state, from stopped through starting and recording to stopping.
 */
namespace PackingEvidence.Core.Model;

public enum RecorderHealth
{
    Stopped,
    Starting,
    Recording,
    Unhealthy,
    Stopping,
}
