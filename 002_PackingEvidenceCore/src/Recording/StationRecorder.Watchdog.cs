namespace PackingEvidence.Core.Recording;

// Shell until "Recording and export" lands.
public sealed partial class StationRecorder
{
    void Tick() { }
}
