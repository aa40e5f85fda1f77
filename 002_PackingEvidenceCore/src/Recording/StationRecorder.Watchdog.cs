using PackingEvidence.Core.Localization;
using PackingEvidence.Core.Model;

namespace PackingEvidence.Core.Recording;

public sealed partial class StationRecorder
{
    /// <summary>
    /// The one-second watchdog: runs a restart that is due, restarts a run that never started or
    /// went stale, kills a run that ignores a requested stop, and reports a healthy run as recording.
    /// </summary>
    void Tick()
    {
        // A tick still running makes the next one skip, so ticks never overlap.
        if (Interlocked.Exchange(ref _ticking, 1) == 1) return;
        try
        {
            var now = _clock.UtcNow;
            FfmpegRecorder? run;
            bool restart, kill, healthy = false;
            string? problem = null;
            lock (_gate)
            {
                run = _current;
                bool alive = run is { HasExited: false };
                // An operator's stop counts from the first tick that sees it; the watchdog's own
                // from when it asks.
                if (alive && !_wantRunning) _stopRequestedUtc ??= now;
                kill = alive && now - _stopRequestedUtc > StopGrace;
                // A new run waits until the old ffmpeg is gone, since a camera opens in one process
                // at a time.
                restart = _wantRunning && !alive && _restartAtUtc <= now;
                if (restart) _restartAtUtc = null;
                else if (alive && _wantRunning && _restartAtUtc is null && _deadSinceUtc is null)
                {
                    if (run!.AnchorUtc is null)
                    {
                        if (now - _runStartedUtc > StartTimeout) problem = L.En("recerr.noFirstFrame", (int)StartTimeout.TotalSeconds);
                    }
                    else if (now - run.LastFrameUtc > StaleAfter) problem = L.En("recerr.stale", (int)StaleAfter.TotalSeconds);
                    else healthy = true;
                    if (problem is not null) _deadSinceUtc = _stopRequestedUtc = now;
                    // A run that has saved footage proves the station works again, so the next
                    // failure backs off from the start.
                    if (healthy && SavedThroughUtc > _runStartedUtc) _consecutiveFailures = 0;
                }
            }

            if (problem is not null)
            {
                LastError = problem;
                _log($"[{_station.Id}] {problem} Restarting the recorder.");
                SetHealth(RecorderHealth.Unhealthy);
                // The restart is scheduled before the stop, so the run's exit is taken as asked for
                // and not counted as a second failure.
                ScheduleRestart();
                _ = run!.StopAsync();
            }
            if (kill)
            {
                _log($"[{_station.Id}] ffmpeg has not stopped {StopGrace.TotalSeconds:0} s after being asked; killing it");
                run!.Kill();
            }
            if (restart) StartRun();
            if (healthy) SetHealth(RecorderHealth.Recording);
        }
        catch (Exception ex)
        {
            // The timer thread must not throw: that would end the program.
            _log($"[{_station.Id}] watchdog error: {ex.Message}");
        }
        finally
        {
            Volatile.Write(ref _ticking, 0);
        }
    }
}
