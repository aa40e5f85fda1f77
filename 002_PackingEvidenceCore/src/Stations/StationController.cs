using PackingEvidence.Core.Config;
using PackingEvidence.Core.Index;
using PackingEvidence.Core.Model;
using PackingEvidence.Core.Recording;

namespace PackingEvidence.Core.Stations;

// Shell until "Station workflow" lands.
public sealed class StationController
{
    public StationController(StationConfig station, AppConfig config, EvidenceIndex index,
        IStationRecorder recorder, ISystemClock clock, Action<AppConfig> saveConfig)
    {
        Station = station;
        Recorder = recorder;
    }

    public string StationId => Station.Id;
    public StationConfig Station { get; }
    public StationState State { get; }
    public IStationRecorder Recorder { get; }
    public PackageSession? ActivePackage { get; }
    public bool StopConfirmationPending { get; }

    public event Action<PackageSession>? PackageStarted;
    public event Action<OperatorMessage>? MessageRaised;

    public Task StartAsync(string source) => throw new NotImplementedException();
    public Task RequestStopAsync(bool confirmed, string source) => throw new NotImplementedException();
    public Task ConfirmStopAsync(string source) => throw new NotImplementedException();
    public void CancelStop() => throw new NotImplementedException();
    public void HandleScan(string text, CodeOrigin origin, DateTimeOffset atUtc, string? op) => throw new NotImplementedException();
    public void Finish(string source) => throw new NotImplementedException();
    public void Undo(string source) => throw new NotImplementedException();
    public void ToggleReturnMode(string source) => throw new NotImplementedException();
    public void ToggleHold(string source) => throw new NotImplementedException();
    public void Say(MessageLevel level, string key, params object[] args) => throw new NotImplementedException();
}
