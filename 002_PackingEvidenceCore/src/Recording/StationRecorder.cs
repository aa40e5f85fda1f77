using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PackingEvidence.Core.Config;
using PackingEvidence.Core.Index;
using PackingEvidence.Core.Localization;
using PackingEvidence.Core.Model;

namespace PackingEvidence.Core.Recording;

/// <summary>
/// Keeps one ffmpeg recorder running for a station: detect the encoder, index every
/// closed segment, and restart a failed run. All restarts back off exponentially.
/// </summary>
public sealed partial class StationRecorder : IStationRecorder, IAsyncDisposable
{
    static readonly TimeSpan StaleAfter = TimeSpan.FromSeconds(10);
    static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(20);
    static readonly TimeSpan StopGrace = TimeSpan.FromSeconds(12);

    readonly StationConfig _station;
    readonly AppConfig _config;
    readonly EvidenceIndex _index;
    readonly ISystemClock _clock;
    readonly Action<string> _log;

    readonly Lock _gate = new();
    /// <summary>
    /// Segments closed but not yet indexed (an index write failed); retried on the
    /// next flush and at stop.
    /// </summary>
    readonly List<RecordedSegment> _pendingIndex = [];
    FfmpegRecorder? _current;
    readonly Dictionary<FfmpegRecorder, long> _runIds = [];
    DateTimeOffset _runStartedUtc;
    DateTimeOffset? _deadSinceUtc;
    DateTimeOffset? _stopRequestedUtc;
    bool _wantRunning;
    bool _disposed;
    int _consecutiveFailures;
    int _ticking;
    Timer? _watchdog;
    RecorderHealth _health;
    DateTimeOffset? _restartAtUtc;
    /// <summary>
    /// The resolved encoder (<see langword="null"/> while detection hasn't completed).
    /// Initialised from the station's pin; cleared when a hardware encoder is judged
    /// broken so detection re-runs, skipping everything in <see cref="_failedEncoders"/>.
    /// </summary>
    string? _encoder;
    /// <summary>Hardware encoders whose recording run failed; excluded from re-detection.</summary>
    readonly System.Collections.Generic.HashSet<string> _failedEncoders = new(StringComparer.OrdinalIgnoreCase);

    public StationRecorder(StationConfig station, AppConfig config, EvidenceIndex index,
        ISystemClock clock, Action<string> log)
    {
        _station = station;
        _config = config;
        _index = index;
        _clock = clock;
        _log = log;
        _encoder = EncoderProbe.IsAuto(station.Encoder) ? null : station.Encoder;
    }

    /// <summary>The encoder in use — the resolved one once detection has completed.</summary>
    public string? ActiveEncoder { get { lock (_gate) return _encoder; } }

    /// <summary>Whether a detected hardware encoder failed and we fell back to software.</summary>
    public bool UsingEncoderFallback { get { lock (_gate) return _failedEncoders.Count > 0; } }

    public RecorderHealth Health => _health;
    public event Action<RecorderHealth>? HealthChanged;
    public event Action<byte[]>? PreviewFrame;
    public DateTimeOffset? SavedThroughUtc { get; private set; }
    public string? LastError { get; private set; }

    public bool IndexBacklog { get { lock (_gate) return _pendingIndex.Count > 0; } }

    /// <summary>Starts recording as soon as possible (detect encoder, spawn ffmpeg, watch).</summary>
    public Task StartAsync()
    {
        lock (_gate)
        {
            if (_wantRunning || _disposed) return Task.CompletedTask;
            _wantRunning = true;
            _consecutiveFailures = 0;
            _restartAtUtc = null;
            // Cleared so a new start shows no saved time until its first segment closes.
            SavedThroughUtc = null;   // this run has nothing recorded yet
            LastError = null;
            // The watchdog is created once and reused across stop and start cycles.
            _watchdog ??= new Timer(_ => Tick(), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
        }
        SetHealth(RecorderHealth.Starting);
        // Starts by detection when unpinned or after an encoder fell back; a pinned encoder starts
        // directly.
        if (ActiveEncoder is null) DetectEncoderThenStart();
        else StartRun();
        return Task.CompletedTask;
    }

    /// <summary>Stops recording: commanded stop of ffmpeg and clean session end.</summary>
    public async Task StopAsync()
    {
        FfmpegRecorder? run;
        lock (_gate)
        {
            _wantRunning = false;
            _restartAtUtc = null;
            run = _current;
        }
        SetHealth(RecorderHealth.Stopping);
        // The run is taken under the lock, but it is awaited outside it so exit handlers can take
        // the lock.
        if (run is not null) await run.StopAsync();
        // A final flush after ffmpeg stops indexes the last closed segments.
        FlushPendingIndex();
        SetHealth(RecorderHealth.Stopped);
    }

    void StartRun()
    {
        // libx264 is used while no encoder is resolved.
        var rec = new FfmpegRecorder(_station, _config, _clock, _log, ActiveEncoder ?? "libx264");
        rec.SegmentClosed += OnSegmentClosed;
        // PreviewFrame handlers run on the recorder's event, so their exceptions are swallowed
        // here.
        rec.PreviewFrame += f => { try { PreviewFrame?.Invoke(f); } catch (Exception) { /* viewer error must not affect recording */ } };
        rec.Exited += (requested, code, errors) => OnRecorderExited(rec, requested, code, errors);
        rec.Anchored += anchor =>
        {
            long? id;
            lock (_gate) id = _runIds.TryGetValue(rec, out var i) ? i : null;
            if (id is long runId)
                TryIndex(() => _index.SetRunStart(runId, anchor));
        };
        lock (_gate)
        {
            // StopAsync can run while detection is in flight; the recorder was built but is never
            // started in that case.
            if (!_wantRunning) return;   // aborted while detecting the encoder
            _current = rec;
            _runStartedUtc = _clock.UtcNow;
            _deadSinceUtc = null;
            _stopRequestedUtc = null;
        }
        try
        {
            rec.Start();
        }
        catch (Exception ex)
        {
            LastError = L.En("recerr.ffmpegStart", ex.Message);
            _log($"[{_station.Id}] {LastError}");
            SetHealth(RecorderHealth.Unhealthy);
            ScheduleRestart();
            return;
        }
        // An index failure here does not stop recording; segments later create the run by
        // directory if it is still missing.
        TryIndex(() =>
        {
            long id = _index.CreateRun(_station.Id, _clock.UtcNow, rec.RunDirectory);
            lock (_gate) _runIds[rec] = id;
            // The anchor may have fired before the run id existed, when the Anchored handler could
            // not record it, so it is set here too.
            if (rec.AnchorUtc is { } anchor)
                _index.SetRunStart(id, anchor);
        });
        // Stop may have been requested during the above.
        bool abortStart;
        // A stop or newer run that arrived after the lock above would otherwise leave this process
        // running unowned.
        lock (_gate) abortStart = !_wantRunning || !ReferenceEquals(rec, _current);
        if (abortStart)
            _ = rec.StopAsync();
    }

    void OnSegmentClosed(RecordedSegment seg)
    {
        SavedThroughUtc = seg.EndUtc;
        // Each segment is queued before writing, so a failed write leaves it in the queue for the
        // next flush.
        lock (_gate) _pendingIndex.Add(seg);
        FlushPendingIndex();
        HealthChanged?.Invoke(_health);
    }

    /// <summary>
    /// Writes closed-but-unindexed segments to SQLite, oldest first, stopping at the first
    /// failure (retried later). Without this a single failed write would permanently leave
    /// a segment out of the evidence index.
    /// </summary>
    void FlushPendingIndex()
    {
        List<RecordedSegment> batch;
        lock (_gate)
        {
            if (_pendingIndex.Count == 0) return;
            // The copy lets index writes run outside the lock while new segments are appended.
            batch = [.. _pendingIndex];
        }
        foreach (var seg in batch)
        {
            bool ok = TryIndex(() =>
            {
                // A run row that was never created is made from the segment itself, so a segment
                // is never dropped for a missing run.
                long runId = _index.FindRunByDirectory(seg.RunDirectory)?.Id
                             ?? _index.CreateRun(seg.StationId, seg.StartUtc, seg.RunDirectory);
                _index.UpsertSegment(runId, seg.StationId, seg.Sequence, seg.Path,
                    seg.StartUtc, seg.EndUtc, seg.SizeBytes, null, SegmentState.Complete);
            });
            // Stopping at the first failure keeps segments indexed in order.
            if (!ok) return;   // keep the rest for the next flush
            lock (_gate) _pendingIndex.Remove(seg);
        }
    }

    void OnRecorderExited(FfmpegRecorder rec, bool requested, int code, string errors)
    {
        long? runId;
        bool implicitFailure;
        IReadOnlyList<string> output;
        string? crash;
        lock (_gate)
        {
            runId = _runIds.TryGetValue(rec, out var id) ? id : null;
            _runIds.Remove(rec);
            // Only the current run exiting unasked-for while recording is wanted counts; a pending
            // restart means this failure is already handled.
            implicitFailure = ReferenceEquals(rec, _current) && _wantRunning && _restartAtUtc is null;
        }
        if (runId is long run)
            TryIndex(() => _index.EndRun(run, _clock.UtcNow, requested ? "stopped" : $"failed (exit {code})"));

        // The run row is closed first even when no restart follows, so every indexed run gets an
        // end time.
        if (!implicitFailure) return;   // commanded stop, or a newer run replaced this one

        // Keep what ffmpeg last printed, for the operator log.
        output = rec.RecentOutput;
        if (!requested && output.Count > 0)
            _log($"[{_station.Id}] last ffmpeg output before exit:{Environment.NewLine}  "
                 + string.Join(Environment.NewLine + "  ", output));

        // A hardware encoder that dies without our asking (bad driver, unsupported GPU
        // backend) is retried with software before we ever give up on the endpoint.
        if (!requested && EncoderFailed(rec.Encoder, errors, output))
        {
            lock (_gate)
            {
                // Recording the failure before clearing the encoder keeps detection from picking
                // the same one again.
                _failedEncoders.Add(rec.Encoder);
                _encoder = null;   // detection re-runs, skipping failed encoders
            }
            LastError = L.En("recerr.encoderFallback", rec.Encoder);
            _log($"[{_station.Id}] {LastError}");
            SetHealth(RecorderHealth.Unhealthy);
            DetectEncoderThenStart();
            return;
        }

        // A commanded restart doesn't replace a more specific last error.
        crash = errors.Trim().Split('\n', StringSplitOptions.RemoveEmptyEntries).LastOrDefault()?.Trim();
        // A requested exit keeps any earlier error; otherwise the last non-empty stderr line is
        // preferred over the bare exit code.
        LastError = requested
            ? LastError ?? L.En("recerr.restarted")
            : crash ?? L.En("recerr.exited", code);

        _log($"[{_station.Id}] recorder exited: {LastError}");
        SetHealth(RecorderHealth.Unhealthy);
        ScheduleRestart();
    }

    /// <summary>
    /// Detects the encoder in the background, skipping failed ones; restarts are held off
    /// until detection completes, then the restart is due at once.
    /// </summary>
    void DetectEncoderThenStart()
    {
        string[] failed;
        lock (_gate)
        {
            if (!_wantRunning) return;
            // MaxValue holds off ScheduleRestart and marks the wait; only this sentinel is turned
            // into "restart now" when detection finishes.
            _restartAtUtc = DateTimeOffset.MaxValue;   // no restart while detecting
            failed = [.. _failedEncoders];
        }
        _ = Task.Run(async () =>
        {
            string encoder;
            try
            {
                encoder = await EncoderProbe.DetectAsync(_config.FfmpegPath, _log, failed);
            }
            catch (Exception ex)
            {
                _log($"[{_station.Id}] encoder detection failed: {ex.Message}");
                // A failed probe still yields an encoder, so recording falls back to software
                // rather than staying unstarted.
                encoder = "libx264";
            }
            _log($"[{_station.Id}] recording with encoder {encoder}");
            lock (_gate)
            {
                _encoder = encoder;
                // Only a detection-held restart becomes due now; a cleared value from StopAsync is
                // left alone.
                if (_restartAtUtc == DateTimeOffset.MaxValue)
                    _restartAtUtc = _clock.UtcNow;
            }
        });
    }

    /// <summary>Backend detection can't prove a hardware encoder works, so decide on the
    /// failed run: ffmpeg errored while that encoder was being opened.</summary>
    internal static bool EncoderFailed(string encoder, string errors, IReadOnlyList<string> output)
    {
        if (!FfmpegCommandBuilder.IsHardwareEncoder(encoder)) return false;
        // The text after the last underscore is treated as the hardware backend name; a name
        // without one gives the whole name.
        string hardware = encoder[(encoder.LastIndexOf('_') + 1)..];
        // The exit errors are checked alongside the recent output, since either may hold the
        // encoder-open failure.
        return output.Append(errors).Any(line =>
            line.Contains(encoder, StringComparison.OrdinalIgnoreCase)
            || line.Contains(hardware, StringComparison.OrdinalIgnoreCase)
            || line.Contains("MFX", StringComparison.Ordinal)
            || line.Contains("opening encoder", StringComparison.OrdinalIgnoreCase)
            || line.Contains("initializing output stream", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Schedules a restart with exponential backoff — never an unbounded loop.</summary>
    void ScheduleRestart()
    {
        lock (_gate)
        {
            // A restart already pending, or a detection in progress (MaxValue), is never pushed
            // back or stacked by a second failure.
            if (!_wantRunning || _restartAtUtc is not null) return;
            _consecutiveFailures++;
            // Backoff is 2s doubling per consecutive failure, capped at 30s: failures 1..5 give 2,
            // 4, 8, 16, 30 seconds, and every later one stays at 30.
            var backoff = TimeSpan.FromSeconds(Math.Min(30, 2 * Math.Pow(2, Math.Min(4, _consecutiveFailures - 1))));
            _restartAtUtc = _clock.UtcNow + backoff;
        }
    }

    /// <summary>
    /// Index failures are logged and reported as false, never thrown, so recording continues.
    /// </summary>
    bool TryIndex(Action action)
    {
        try
        {
            action();
            return true;
        }
        catch (Exception ex)
        {
            _log($"[{_station.Id}] index write failed (will retry): {ex.Message}");
            return false;
        }
    }

    void SetHealth(RecorderHealth h)
    {
        lock (_gate)
        {
            // Repeated states raise no event, so listeners only see transitions.
            if (_health == h) return;   // only transition on change
            _health = h;
        }
        HealthChanged?.Invoke(h);
    }

    public async ValueTask DisposeAsync()
    {
        // Stopping before marking disposed lets the stop complete normally; StartAsync refuses
        // afterwards.
        await StopAsync();
        lock (_gate) _disposed = true;
        if (_watchdog is not null) await _watchdog.DisposeAsync();
    }
}
