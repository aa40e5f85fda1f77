/*
 * Builds the application's services from one loaded configuration, creates a recorder and a
 * controller for each configured station, and binds the controllers to the input router. Startup
 * runs crash recovery before any station is built, then starts a one-minute maintenance timer and
 * the update service, and can resume stations that were recording. Log lines go through a bounded
 * queue to a background thread that appends them to a daily file. A single-slot semaphore keeps
 * maintenance passes, whole-configuration replacement and shutdown from overlapping, and
 * configuration changes are refused unless every station is stopped.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PackingEvidence.Core.Config;
using PackingEvidence.Core.Evidence;
using PackingEvidence.Core.Index;
using PackingEvidence.Core.Input;
using PackingEvidence.Core.Localization;
using PackingEvidence.Core.Maintenance;
using PackingEvidence.Core.Licensing;
using PackingEvidence.Core.Model;
using PackingEvidence.Core.Recording;
using PackingEvidence.Core.Stations;

namespace PackingEvidence.Core;

/// <summary>
/// Application composition root: wires stations, recorders, input router,
/// retention and crash recovery together.
/// </summary>
public sealed class AppHost : IAsyncDisposable
{
    private readonly string _configPath;
    /// <summary>
    /// Keyed by station id; ApplyConfigAsync disposes and clears these recorders before
    /// BuildStations fills the dictionary again.
    /// </summary>
    private readonly Dictionary<string, StationRecorder> _recorders = [];
    private readonly List<StationController> _controllers = [];
    private Timer? _maintenance;
    private Thread? _logThread;
    /// <summary>
    /// MinValue makes the first maintenance pass run retention at once.
    /// </summary>
    private DateTimeOffset _lastRetention = DateTimeOffset.MinValue;
    /// <summary>
    /// Bounded at 10,000 lines; Log uses TryAdd, so when the writer falls behind, extra lines are
    /// left out of the file but are still raised through Logged.
    /// </summary>
    private readonly BlockingCollection<string> _logQueue = new(10_000);
    private readonly SemaphoreSlim _maintenanceGate = new(1, 1);
    /// <summary>
    /// Holds whether the previous check was locked, so a lock is logged once when it begins rather
    /// than on every minute's pass.
    /// </summary>
    private bool _licenseLockLogged;

    public AppHost(string? configPath = null, ISystemClock? clock = null)
    {
        _configPath = configPath ?? DefaultPaths.ConfigPath;
        Clock = clock ?? SystemClock.Instance;
        Config = AppConfig.Load(_configPath);
        // When no config file exists yet, data goes in the config file's folder and recordings in
        // a "recordings" subfolder there.
        if (!File.Exists(_configPath))
        {
            Config.DataRoot = Path.GetDirectoryName(Path.GetFullPath(_configPath))!;
            Config.RecordingRoot = Path.Combine(Config.DataRoot, "recordings");
        }
        Directory.CreateDirectory(Config.DataRoot);
        Directory.CreateDirectory(Config.LogRoot);
        StartLogWriter();
        Index = new EvidenceIndex(Config.IndexPath);
        Router = new StationInputRouter();
        Export = new ExportService(Config, Index, Clock, Log);
        Retention = new RetentionService(Config, Index, Clock, Log);
        Backup = new BackupService(Config, Index, Clock, Log);
        var root = Path.GetDirectoryName(Path.GetFullPath(_configPath))!;
        // Licence and update files sit next to the config file, not under DataRoot.
        License = new LicenseService(root, Clock, ReleaseLicense.Embedded);
        Updates = new PackingEvidence.Core.Updates.UpdateService(
            Path.Combine(root,"updates"), ReleaseLicense.Embedded?.Stamp?.Version, Log);
    }

    public AppConfig Config { get; }
    public ISystemClock Clock { get; }
    public EvidenceIndex Index { get; }
    public StationInputRouter Router { get; }
    public ExportService Export { get; }
    public RetentionService Retention { get; }
    public BackupService Backup { get; }
    public LicenseService License { get; }
    public PackingEvidence.Core.Updates.UpdateService Updates { get; }
    public IReadOnlyList<StationController> Stations => _controllers;
    public StorageStatus? Storage { get; private set; }
    public RecoveryReport? LastRecovery { get; private set; }

    public event Action<string>? Logged;
    public event Action? StationsRebuilt;

    public StationRecorder? GetRecorder(string stationId) =>
        _recorders.GetValueOrDefault(stationId);

    public async Task StartAsync(bool resumeRecording = true)
    {
        Log("Packing Evidence starting");
        // Recovery runs before any recorder is built, and its report is kept in LastRecovery.
        LastRecovery = new RecoveryService(Config, Index, Clock, Log).Run(false);
        BuildStations();
        // The first pass runs after 5 seconds and then every minute on a thread-pool thread, which
        // is why passes take the gate.
        _maintenance = new Timer(_ => RunMaintenance(), null,
            TimeSpan.FromSeconds(5), TimeSpan.FromMinutes(1));
        Updates.Start();
        if (resumeRecording)
        {
            // Only stations marked DesiredRecording that have a camera set are restarted, one
            // after another, in config order.
            foreach (var c in _controllers.Where(c =>
                c.Station.DesiredRecording && c.Station.CameraName is not null))
            {
                Log($"[{c.StationId}] resuming recording after restart");
                await c.StartAsync("system");
            }
        }
    }

    private void BuildStations()
    {
        // _recorders is not cleared here; each id's entry is overwritten, so a caller that
        // rebuilds must dispose the old recorders first, as ApplyConfigAsync does.
        _controllers.Clear();
        foreach (var station in Config.Stations)
        {
            var recorder = new StationRecorder(station, Config, Index, Clock, Log);
            _recorders[station.Id] = recorder;
            _controllers.Add(new StationController(station, Config, Index, recorder,
                Clock, SaveConfig));
        }
        // The router is rebound only after every controller exists, and StationsRebuilt fires last
        // so listeners see the new list.
        Router.Rebind(_controllers);
        StationsRebuilt?.Invoke();
    }

    /// <summary>Replace the whole configuration from the settings screen and
    /// rebuild recorders. Fails while any station is not stopped.</summary>
    public async Task ApplyConfigAsync(AppConfig edited)
    {
        if (_controllers.Any(c => c.State != Model.StationState.Stopped))
            throw new InvalidOperationException(L.T("setup.stopFirst"));
        // The setup screen never edits DesiredRecording and its copy may be stale, so each
        // station keeps its live value.
        foreach (var s in edited.Stations)
            s.DesiredRecording = Config.Stations.FirstOrDefault(l => l.Id == s.Id)?.DesiredRecording ?? s.DesiredRecording;
        // Copies every read-write property onto the existing instance rather than swapping it,
        // because services built in the constructor keep a reference to this same object. The
        // maintenance gate keeps a maintenance pass off the half-copied settings and stations.
        await _maintenanceGate.WaitAsync();
        try
        {
            // Assigns references, so reference-type properties such as the station list are shared
            // with edited, not copied.
            foreach (var prop in typeof(AppConfig).GetProperties()
                         .Where(p => p.CanRead && p.CanWrite))
                prop.SetValue(Config, prop.GetValue(edited));
            // Runs the parameterless overload while still holding the gate; it disposes the
            // recorders, saves, and rebuilds the stations.
            await ApplyConfigAsync();
        }
        finally { _maintenanceGate.Release(); }
    }

    /// <summary>Deep copy by round-trip through the canonical JSON, so a
    /// settings dialog can play with values without leaking them into the
    /// live configuration.</summary>
    public AppConfig CloneConfig()
    {
        // A unique file name keeps concurrent clones apart, and the file is deleted even when
        // saving or loading throws.
        var temp = Path.Combine(Path.GetTempPath(),
            "pe-config-" + Guid.NewGuid().ToString("N") + ".json");
        try
        {
            Config.Save(temp);
            return AppConfig.Load(temp);
        }
        finally { File.Delete(temp); }
    }

    /// <summary>Apply the (possibly edited) configuration; blocked while any
    /// station is not stopped.</summary>
    public async Task ApplyConfigAsync()
    {
        // Recorders are disposed only after this check, so a running station is never torn down
        // here.
        if (_controllers.Any(c => c.State != Model.StationState.Stopped))
            throw new InvalidOperationException(L.T("setup.stopFirst"));
        foreach (var recorder in _recorders.Values)
            await recorder.DisposeAsync();
        _recorders.Clear();
        // A failed save is only logged, and the rebuild still goes ahead.
        SaveConfig(Config);
        BuildStations();
    }

    public void SaveConfig(AppConfig config)
    {
        try { config.Save(_configPath); }
        catch (Exception ex) { Log("Could not save settings: " + ex.Message); }
    }

    private void RunMaintenance()
    {
        // Wait(0) skips this pass instead of queueing it when a config apply, shutdown or earlier
        // pass holds the gate.
        if (!_maintenanceGate.Wait(0))
            return;
        try
        {
            // Counts stations in any state other than Stopped.
            var recording = _controllers.Count(c => c.State != Model.StationState.Stopped);
            Storage = StorageMonitor.Check(Config, recording);
            // Retention runs at most once an hour although passes come every minute; the time is
            // stored before Run, so a failing run waits for the next hour.
            if (Clock.UtcNow - _lastRetention > TimeSpan.FromHours(1))
            {
                _lastRetention = Clock.UtcNow;
                Retention.Run();
            }
            Backup.RunIfDue();
            var status = License.Status(false);
            if (status.Locked && !_licenseLockLogged)
                Log("Licence: " + L.En("license.log.locked", status.State));
            // Cleared once unlocked, so a later lock is logged again.
            _licenseLockLogged = status.Locked;
        }
        catch (Exception ex) { Log("Maintenance error: " + ex.Message); }
        finally { _maintenanceGate.Release(); }
    }

    /// <summary>All application logging funnels through here; file writes
    /// come from a background writer.</summary>
    public void Log(string message)
    {
        // Local time to the millisecond, taken when Log is called rather than when the line is
        // written.
        var line = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff} {message}";
        _logQueue.TryAdd(line);
        Logged?.Invoke(line);
    }

    private void StartLogWriter()
    {
        _logThread = new Thread(() =>
        {
            foreach (var line in _logQueue.GetConsumingEnumerable())
            {
                try
                {
                    // The file name comes from the current local date for each line, so logs roll
                    // over at local midnight.
                    var file = Path.Combine(Config.LogRoot,
                        $"app-{DateTime.Now:yyyyMMdd}.log");
                    File.AppendAllText(file, line + Environment.NewLine);
                }
                catch (Exception) { /* log failure must never break the app */ }
            }
        })
        { IsBackground = true, Name = "log-writer" };
        _logThread.Start();
    }

    public async ValueTask DisposeAsync()
    {
        Log("Packing Evidence shutting down");
        if (_maintenance is not null) await _maintenance.DisposeAsync();
        // Waits up to two minutes for a running maintenance pass; the result is not checked, and a
        // gate acquired here is never released, so no later pass can start.
        await _maintenanceGate.WaitAsync(TimeSpan.FromMinutes(2));
        // Stops the recorders of all non-stopped stations concurrently.
        await Task.WhenAll(_controllers.Where(c => c.State != Model.StationState.Stopped)
            .Select(c => c.Recorder.StopAsync()));
        foreach (var recorder in _recorders.Values)
            await recorder.DisposeAsync();
        Updates.Dispose();
        // Completing the queue lets the writer drain and exit its loop; Join waits at most two
        // seconds before the index is disposed.
        _logQueue.CompleteAdding();
        _logThread?.Join(2000);
        Index.Dispose();
    }
}
