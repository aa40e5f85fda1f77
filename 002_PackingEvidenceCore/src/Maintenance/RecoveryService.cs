using PackingEvidence.Core.Config;
using PackingEvidence.Core.Index;
using PackingEvidence.Core.Model;
using PackingEvidence.Core.Recording;

namespace PackingEvidence.Core.Maintenance;

/// <summary>Puts the index back in line with the disk after the program ended without stopping
/// its recorders: closed segments it never indexed, packages it never finished, files gone.</summary>
public sealed class RecoveryService
{
    /// <summary>ffmpeg's CSV segment list inside each run directory.</summary>
    private const string SegmentListFile = "segments.csv";

    private readonly EvidenceIndex _index;
    private readonly ISystemClock _clock;
    private readonly Action<string> _log;

    // The settings are taken like every maintenance service's, though recovery needs only what
    // the index holds: run directories and segment paths are stored whole.
    public RecoveryService(AppConfig config, EvidenceIndex index, ISystemClock clock, Action<string> log)
    {
        _index = index; _clock = clock; _log = log;
    }

    /// <summary>
    /// With <paramref name="stationsRunning"/> false (at start, before any recorder exists) every
    /// open run was left by a crash, and every Active package by the program ending, by a crash or
    /// a close, while it was open; while stations run they belong to live recorders and
    /// controllers, so only the missing-file check is made.
    /// </summary>
    public RecoveryReport Run(bool stationsRunning)
    {
        int recovered = 0, interrupted = 0, missing = 0;
        if (!stationsRunning)
        {
            foreach (var run in _index.GetOpenRuns())
                recovered += RecoverRun(run);
        }
        foreach (var seg in _index.GetLiveSegments().Where(s => !File.Exists(s.Path)))
        {
            _index.SetSegmentState(seg.Id, SegmentState.Missing);
            missing++;
        }
        if (!stationsRunning)
        {
            foreach (var p in _index.GetActivePackages())
            {
                // When the program ended is unknown; the station's last saved footage is the latest
                // moment the package is known to have been packing, and never earlier than its start.
                var end = _index.GetLatestSegmentEnd(p.StationId) is { } last && last > p.StartUtc ? last : p.StartUtc;
                _index.FinishPackage(p.Id, end, PackageState.Interrupted, FinishReason.Recovery);
                _index.AddAudit(_clock.UtcNow, "system", "Recovery", p.StationId, p.Id, "the program ended while the package was open");
                interrupted++;
            }
        }
        if (recovered + interrupted + missing > 0)
            _log($"Recovery: {recovered} segment(s) recovered, {interrupted} package(s) interrupted, {missing} segment(s) missing");
        return new RecoveryReport(recovered, interrupted, missing);
    }

    /// <summary>Indexes the listed segments the index lacks and ends the run at its last footage.</summary>
    private int RecoverRun(CaptureRun run)
    {
        var known = _index.GetSegmentsForRun(run.Id).Select(s => s.Path).ToHashSet(StringComparer.Ordinal);
        var entries = SegmentList.Read(Path.Combine(run.Directory, SegmentListFile));
        int recovered = 0;
        var end = run.StartedUtc;
        for (int seq = 0; seq < entries.Count; seq++)
        {
            var e = entries[seq];
            var path = Path.Combine(run.Directory, e.File);
            // The list's times are seconds from the first frame, which is the run's start once the
            // recorder anchored it.
            var segEnd = run.StartedUtc + TimeSpan.FromSeconds(e.EndSeconds);
            if (segEnd > end) end = segEnd;
            // ffmpeg lists a segment only once it has closed it, so a listed file is whole; one
            // deleted since has nothing to index.
            if (known.Contains(path) || !File.Exists(path)) continue;
            _index.UpsertSegment(run.Id, run.StationId, seq, path, run.StartedUtc + TimeSpan.FromSeconds(e.StartSeconds),
                segEnd, new FileInfo(path).Length, null, SegmentState.Recovered);
            recovered++;
        }
        _index.EndRun(run.Id, end, "recovered after a crash");
        if (recovered > 0)
            _log($"[{run.StationId}] Recovery: indexed {recovered} segment(s) of {run.Directory}");
        return recovered;
    }
}
