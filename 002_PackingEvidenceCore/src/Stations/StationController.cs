using System.Text.RegularExpressions;
using PackingEvidence.Core.Config;
using PackingEvidence.Core.Index;
using PackingEvidence.Core.Localization;
using PackingEvidence.Core.Model;
using PackingEvidence.Core.Recording;

namespace PackingEvidence.Core.Stations;

/// <summary>
/// The operator's workflow at one packing station: scanned codes start and end package sessions
/// in the evidence index, commands start and stop recording, and every outcome is told to the
/// operator through <see cref="MessageRaised"/>.
/// </summary>
public sealed class StationController
{
    private readonly AppConfig _config;
    private readonly EvidenceIndex _index;
    private readonly ISystemClock _clock;
    private readonly Action<AppConfig> _saveConfig;
    /// <summary>
    /// The router runs commands outside its own lock, so a scan and a hotkey of the same station
    /// can arrive together; they serialize here. Messages and events are raised after it is left.
    /// </summary>
    private readonly Lock _gate = new();
    private StationState _state;
    private PackageSession? _active;
    private bool _returnMode;
    /// <summary>
    /// Undo reverses exactly the last scan: the package it started and the one it finished. Both
    /// are forgotten once that package ends any other way.
    /// </summary>
    private long? _undoable;
    private long? _finishedByScan;

    public StationController(StationConfig station, AppConfig config, EvidenceIndex index,
        IStationRecorder recorder, ISystemClock clock, Action<AppConfig> saveConfig)
    {
        Station = station;
        Recorder = recorder;
        _config = config;
        _index = index;
        _clock = clock;
        _saveConfig = saveConfig;
    }

    public string StationId => Station.Id;
    public StationConfig Station { get; }
    public StationState State => _state;
    public IStationRecorder Recorder { get; }
    public PackageSession? ActivePackage => _active;
    public bool StopConfirmationPending { get; private set; }

    public event Action<PackageSession>? PackageStarted;
    public event Action<OperatorMessage>? MessageRaised;

    public async Task StartAsync(string source)
    {
        lock (_gate)
        {
            if (_state != StationState.Stopped) return;
            _state = StationState.Idle;
        }
        SetDesiredRecording(true);
        _index.AddAudit(_clock.UtcNow, source, "Start", StationId, null, null);
        await Recorder.StartAsync();
        Say(MessageLevel.Success, "msg.started");
    }

    /// <summary>
    /// An operator's stop only asks; the router then sends Enter to <see cref="ConfirmStopAsync"/>
    /// or Escape to <see cref="CancelStop"/>. An admin has already confirmed in the admin window.
    /// </summary>
    public Task RequestStopAsync(bool confirmed, string source)
    {
        if (confirmed) return StopAsync(source);
        lock (_gate)
        {
            if (_state == StationState.Stopped) return Task.CompletedTask;
            StopConfirmationPending = true;
        }
        Say(MessageLevel.Warning, "msg.confirmStop");
        return Task.CompletedTask;
    }

    public Task ConfirmStopAsync(string source)
    {
        lock (_gate)
            if (!StopConfirmationPending) return Task.CompletedTask;
        return StopAsync(source);
    }

    public void CancelStop()
    {
        lock (_gate)
        {
            if (!StopConfirmationPending) return;
            StopConfirmationPending = false;
        }
        Say(MessageLevel.Info, "msg.stopCancelled");
    }

    private async Task StopAsync(string source)
    {
        var now = _clock.UtcNow;
        lock (_gate)
        {
            StopConfirmationPending = false;
            if (_state == StationState.Stopped) return;
            // Stopped before the recorder is, so no scan arriving meanwhile opens a package without
            // footage.
            _state = StationState.Stopped;
            if (_active is not null)
                _index.InTransaction(() => EndActive(now, FinishReason.Stop, source));
        }
        SetDesiredRecording(false);
        _index.AddAudit(now, source, "Stop", StationId, null, null);
        await Recorder.StopAsync();
        Say(MessageLevel.Info, "msg.stopped");
    }

    public void HandleScan(string text, CodeOrigin origin, DateTimeOffset atUtc, string? op)
    {
        var code = text.Trim();
        var actor = op ?? "operator";
        ScanDecision decision;
        PackageSession? started = null;
        List<LocText> warnings = [];
        lock (_gate)
        {
            if (_state == StationState.Stopped)
                decision = ScanDecision.Ignored;
            else if (!Regex.IsMatch(code, _config.AcceptCodePattern))
                decision = ScanDecision.Refused;
            else
            {
                decision = ScanDecision.Started;
                var mode = _returnMode ? PackageMode.Return : PackageMode.Pack;
                var previous = _active;
                _index.InTransaction(() =>
                {
                    // The previous package ends first, so a repeated code counts it as packed before.
                    if (previous is not null) EndActive(atUtc, FinishReason.NextScan, actor);
                    var elsewhere = FindWarnings(code, mode, warnings);
                    started = _index.StartPackage(StationId, code, Marketplace(code), mode, atUtc, op,
                        origin, warnings.Count > 0 ? string.Join("; ", warnings.Select(w => L.En(w.Key, w.Args))) : null);
                    // The package already open elsewhere is just as suspect as this one.
                    foreach (var other in elsewhere)
                        _index.AddWarning(other.Id, L.En("warn.openElsewhere", StationId));
                    _index.AddScan(StationId, atUtc, text, origin, decision, started.Id, null);
                    _index.AddAudit(atUtc, actor, "PackageStart", StationId, started.Id, null);
                });
                _active = started;
                _undoable = started!.Id;
                _finishedByScan = previous?.Id;
                _state = StationState.Packing;
            }
            if (decision != ScanDecision.Started)
                _index.AddScan(StationId, atUtc, text, origin, decision, null,
                    decision == ScanDecision.Ignored ? "station stopped" : "not a parcel code");
        }

        if (decision == ScanDecision.Ignored)
            Say(MessageLevel.Error, "msg.stoppedScan", code, Station.Hotkeys.Start);
        else if (decision == ScanDecision.Refused)
            Say(MessageLevel.Error, "msg.refused", code);
        else
        {
            PackageStarted?.Invoke(started!);
            Say(MessageLevel.Success, started!.Mode == PackageMode.Return ? "msg.returnStarted" : "msg.packageStarted", code);
            foreach (var w in warnings)
                Say(MessageLevel.Warning, w.Key, w.Args);
        }
    }

    /// <summary>Returns the other stations' open packages with the same code.</summary>
    private List<PackageSession> FindWarnings(string code, PackageMode mode, List<LocText> warnings)
    {
        // Undone packages were never packed, and returns count apart from packs, as the index
        // numbers their attempts apart.
        var before = _index.FindByCode(code)
            .Where(p => p.Mode == mode && p.State is PackageState.Finished or PackageState.Interrupted).ToList();
        if (before.Count > 0)
            warnings.Add(new LocText(mode == PackageMode.Return ? "warn.returnedBefore" : "warn.packedBefore",
                before.Count, before[^1].StationId));
        var elsewhere = _index.GetActivePackagesWithCode(code).Where(p => p.StationId != StationId).ToList();
        if (elsewhere.Count > 0)
            warnings.Add(new LocText("warn.openElsewhere", string.Join(", ", elsewhere.Select(p => p.StationId).Distinct())));
        if (Recorder.Health != RecorderHealth.Recording)
            warnings.Add(new LocText("warn.notRecording"));
        return elsewhere;
    }

    private string? Marketplace(string code) =>
        _config.MarketplaceRules.FirstOrDefault(r =>
            (string.IsNullOrWhiteSpace(r.StationId) || r.StationId == StationId)
            && Regex.IsMatch(code, r.Pattern, r.CaseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase))
            ?.Marketplace;

    public void Finish(string source)
    {
        PackageSession? finished;
        lock (_gate)
        {
            finished = _active;
            if (finished is not null)
            {
                _index.InTransaction(() => EndActive(_clock.UtcNow, FinishReason.Finish, source));
                _state = StationState.Idle;
            }
        }
        if (finished is null) Say(MessageLevel.Info, "msg.nothingOpen");
        else Say(MessageLevel.Success, "msg.finished", finished.Code);
    }

    public void Undo(string source)
    {
        PackageSession? undone = null, reopened = null;
        lock (_gate)
        {
            if (_active is { } active && active.Id == _undoable)
            {
                var now = _clock.UtcNow;
                var previous = _finishedByScan;
                _index.InTransaction(() =>
                {
                    _index.FinishPackage(active.Id, now, PackageState.Undone, FinishReason.Undo);
                    _index.AddAudit(now, source, "Undo", StationId, active.Id, null);
                    if (previous is long id)
                    {
                        _index.ReopenPackage(id);
                        _index.AddAudit(now, source, "Reopen", StationId, id, null);
                        reopened = _index.GetPackage(id);
                    }
                });
                undone = active;
                _active = reopened;
                _undoable = _finishedByScan = null;
                _state = reopened is null ? StationState.Idle : StationState.Packing;
            }
        }
        if (undone is null) Say(MessageLevel.Info, "msg.nothingToUndo");
        else if (reopened is null) Say(MessageLevel.Info, "msg.undone", undone.Code);
        else Say(MessageLevel.Info, "msg.undoneReopened", undone.Code, reopened.Code);
    }

    /// <summary>A station mode: every package started while it is on is a return.</summary>
    public void ToggleReturnMode(string source)
    {
        bool on;
        lock (_gate)
            on = _returnMode = !_returnMode;
        Say(MessageLevel.Info, on ? "msg.returnOn" : "msg.returnOff");
    }

    /// <summary>
    /// Works on the open package, else on the station's last one, read again from the index
    /// because the admin window may have changed its hold.
    /// </summary>
    public void ToggleHold(string source)
    {
        PackageSession? package;
        lock (_gate)
        {
            package = _active is { } active
                ? _index.GetPackage(active.Id)
                : _index.GetRecentPackages(StationId, 1).FirstOrDefault();
            if (package is { } p)
            {
                var now = _clock.UtcNow;
                _index.InTransaction(() =>
                {
                    _index.SetHold(p.Id, !p.Held, null);
                    _index.AddAudit(now, source, p.Held ? "ReleaseHold" : "Hold", StationId, p.Id, null);
                });
                if (_active is not null) _active = _index.GetPackage(p.Id);
            }
        }
        if (package is null) Say(MessageLevel.Info, "msg.nothingToHold");
        else Say(MessageLevel.Info, package.Held ? "msg.holdReleased" : "msg.held", package.Code);
    }

    public void Say(MessageLevel level, string key, params object[] args) =>
        MessageRaised?.Invoke(new OperatorMessage(new LocText(key, args), level, _clock.UtcNow));

    /// <summary>Ends the open package as Finished; the caller holds the gate and a transaction.</summary>
    private void EndActive(DateTimeOffset at, FinishReason reason, string actor)
    {
        var p = _active!;
        _index.FinishPackage(p.Id, at, PackageState.Finished, reason);
        _index.AddAudit(at, actor, "PackageFinish", StationId, p.Id, reason.ToString());
        _active = null;
        _undoable = _finishedByScan = null;
    }

    /// <summary>Saved at once, so a restart after a crash resumes the stations that were recording.</summary>
    private void SetDesiredRecording(bool value)
    {
        if (Station.DesiredRecording == value) return;
        Station.DesiredRecording = value;
        _saveConfig(_config);
    }
}
