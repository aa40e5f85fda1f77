using System.Diagnostics;
using System.Globalization;
using PackingEvidence.Core.Config;
using PackingEvidence.Core.Model;

namespace PackingEvidence.Core.Recording;

/// <summary>
/// One ffmpeg process recording a station's camera into the MP4 segments of one run folder, with
/// a low-rate JPEG preview on its stdout. Segment times are wall-clock: the anchor (the wall time
/// of the first frame) plus the offsets ffmpeg writes to its CSV segment list.
/// </summary>
public sealed class FfmpegRecorder
{
    /// <summary>The length of one segment file; tests shorten it to record short clips.</summary>
    internal static TimeSpan SegmentLength = TimeSpan.FromSeconds(10);
    static readonly TimeSpan QuitTimeout = TimeSpan.FromSeconds(10);
    static readonly TimeSpan ListPoll = TimeSpan.FromMilliseconds(500);
    const int KeptLines = 20;
    static readonly string[] ErrorTags = ["[error] ", "[fatal] ", "[panic] "];

    readonly StationConfig _station;
    readonly AppConfig _config;
    readonly ISystemClock _clock;
    readonly Action<string> _log;
    readonly string _listPath;
    readonly Lock _gate = new();
    /// <summary>Serialises reads of the segment list, so each entry is raised once and in order.</summary>
    readonly Lock _listGate = new();
    readonly Queue<string> _recent = new();
    Process? _process;
    Task? _finished;
    Timer? _listTimer;
    int _raised;
    bool _stopRequested;
    bool _exited;
    /// <summary>Set once a segment has been timed from the anchor, which may then no longer move.</summary>
    bool _anchorFixed;

    public FfmpegRecorder(StationConfig station, AppConfig config, ISystemClock clock, Action<string> log, string encoder)
    {
        _station = station;
        _config = config;
        _clock = clock;
        _log = log;
        Encoder = encoder;
        // UTC names never repeat across a daylight-saving change; RetentionService knows run folders
        // by their "run-" prefix.
        RunDirectory = Path.Combine(config.RecordingRoot, station.Id, $"run-{clock.UtcNow:yyyyMMdd-HHmmss-fff}");
        _listPath = Path.Combine(RunDirectory, "segments.csv");
    }

    public string Encoder { get; }
    public string RunDirectory { get; }
    public DateTimeOffset? AnchorUtc { get; private set; }
    /// <summary>When the latest preview frame passed: the watchdog's sign that frames still flow.</summary>
    public DateTimeOffset? LastFrameUtc { get; private set; }

    /// <summary>True once ffmpeg has ended and its exit was handled, or if it never started.</summary>
    public bool HasExited { get { lock (_gate) return _process is null || _exited; } }

    public IReadOnlyList<string> RecentOutput { get { lock (_gate) return [.. _recent]; } }

    public event Action<RecordedSegment>? SegmentClosed;
    public event Action<byte[]>? PreviewFrame;
    public event Action<bool, int, string>? Exited;
    public event Action<DateTimeOffset>? Anchored;

    public void Start()
    {
        Directory.CreateDirectory(RunDirectory);
        var psi = new ProcessStartInfo(_config.FfmpegPath)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        foreach (var a in FfmpegCommandBuilder.RecordingArgs(_station, Encoder, RunDirectory, _listPath, SegmentLength))
            psi.ArgumentList.Add(a);
        var process = new Process { StartInfo = psi };
        process.ErrorDataReceived += (_, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) OnOutputLine(e.Data); };
        process.Start();
        lock (_gate) _process = process;
        process.BeginErrorReadLine();
        _listTimer = new Timer(_ => RaiseClosedSegments(), null, ListPoll, ListPoll);
        _finished = Task.Run(() => WatchAsync(process));
        _log($"[{_station.Id}] ffmpeg recording to {RunDirectory} with {Encoder}");
    }

    /// <summary>Asks ffmpeg to finish, so the last segment is closed and listed; kills it if it doesn't.</summary>
    public async Task StopAsync()
    {
        Process? process;
        lock (_gate)
        {
            _stopRequested = true;
            process = _process;
        }
        if (process is null || _finished is null) return;
        try
        {
            await process.StandardInput.WriteAsync('q');
            await process.StandardInput.FlushAsync();
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException) { /* already gone */ }
        if (await Task.WhenAny(_finished, Task.Delay(QuitTimeout)) != _finished)
        {
            _log($"[{_station.Id}] ffmpeg did not finish within {QuitTimeout.TotalSeconds:0} s of being asked; killing it");
            Kill();
        }
        await _finished;
    }

    public void Kill()
    {
        Process? process;
        lock (_gate) process = _exited ? null : _process;
        try { process?.Kill(entireProcessTree: true); }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { /* exited meanwhile */ }
    }

    async Task WatchAsync(Process process)
    {
        try
        {
            await ReadJpegFramesAsync(process.StandardOutput.BaseStream, OnFrame);
        }
        catch (Exception ex)
        {
            _log($"[{_station.Id}] preview reading failed: {ex.Message}");
        }
        await process.WaitForExitAsync();
        await _listTimer!.DisposeAsync();
        // The list is read once more after exit, so the segment closed by the stop is raised before
        // Exited and its run's end.
        RaiseClosedSegments();
        bool requested;
        string errors;
        lock (_gate)
        {
            requested = _stopRequested;
            errors = string.Join('\n', _recent
                .Select(line => ErrorTags.FirstOrDefault(line.Contains) is { } tag ? line.Replace(tag, "") : null)
                .OfType<string>());
            _exited = true;
        }
        int code = process.ExitCode;
        process.Dispose();
        _log($"[{_station.Id}] ffmpeg exited with code {code}{(requested ? " after a requested stop" : "")}");
        Exited?.Invoke(requested, code, errors);
    }

    /// <summary>
    /// Splits ffmpeg's mjpeg image2pipe output into JPEG images. ffmpeg writes them back to back,
    /// each starting with its SOI marker right after the previous EOI (FF D9), and the encoder
    /// stuffs every FF inside the image data, so an EOI ends exactly one image.
    /// </summary>
    public static async Task ReadJpegFramesAsync(Stream stdout, Action<byte[]> onFrame)
    {
        var frame = new MemoryStream();
        var buffer = new byte[64 * 1024];
        byte last = 0;
        int n;
        while ((n = await stdout.ReadAsync(buffer)) > 0)
        {
            int start = 0;
            for (int i = 0; i < n; i++)
            {
                if (buffer[i] != 0xD9 || (i > 0 ? buffer[i - 1] : last) != 0xFF) continue;
                frame.Write(buffer, start, i + 1 - start);
                start = i + 1;
                onFrame(frame.ToArray());
                frame.SetLength(0);
            }
            frame.Write(buffer, start, n - start);
            last = buffer[n - 1];
        }
    }

    void OnFrame(byte[] jpeg) => PreviewFrame?.Invoke(jpeg);

    /// <summary>Takes showinfo's line for each preview frame as timing, and keeps the warnings and errors.</summary>
    void OnOutputLine(string line)
    {
        if (!line.Contains("Parsed_showinfo", StringComparison.Ordinal))
        {
            // Information (the banner, stream details, each segment opened) would crowd out the
            // lines that tell why a run failed.
            if (line.Contains("[info] ", StringComparison.Ordinal)) return;
            lock (_gate)
            {
                _recent.Enqueue(line);
                if (_recent.Count > KeptLines) _recent.Dequeue();
            }
            return;
        }
        int at = line.IndexOf(" pts_time:", StringComparison.Ordinal);
        if (at < 0) return;
        var value = line.AsSpan(at + " pts_time:".Length);
        if (value.IndexOf(' ') is var end and >= 0) value = value[..end];
        if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var pts)) return;

        var now = _clock.UtcNow;
        var anchor = now - TimeSpan.FromSeconds(pts);
        bool first, moved;
        lock (_gate)
        {
            first = AnchorUtc is null;
            // The earliest estimate is the truest: a frame can pass late, while ffmpeg starts its
            // encoders or catches up on frames a camera buffered, but never early. It is refined
            // only until the first segment is timed, so all segments of a run share one anchor.
            moved = first || (!_anchorFixed && anchor < AnchorUtc);
            if (moved) AnchorUtc = anchor;
            LastFrameUtc = now;
        }
        if (first) _log($"[{_station.Id}] first frame at {anchor:O}");
        if (moved) Anchored?.Invoke(anchor);
    }

    /// <summary>Raises SegmentClosed for each entry ffmpeg has added to the list since the last read.</summary>
    void RaiseClosedSegments()
    {
        // Runs on a timer thread, where an exception would end the program.
        try
        {
            lock (_listGate)
            {
                var entries = SegmentList.Read(_listPath);
                if (entries.Count <= _raised) return;
                DateTimeOffset anchor;
                lock (_gate)
                {
                    // The first preview frame passes long before the first segment closes, so
                    // waiting for the anchor costs nothing.
                    if (AnchorUtc is not { } a) return;
                    anchor = a;
                    _anchorFixed = true;
                }
                for (; _raised < entries.Count; _raised++)
                {
                    var entry = entries[_raised];
                    var path = Path.Combine(RunDirectory, entry.File);
                    long size = File.Exists(path) ? new FileInfo(path).Length : 0;
                    SegmentClosed?.Invoke(new RecordedSegment(_station.Id, RunDirectory, _raised, path,
                        anchor + TimeSpan.FromSeconds(entry.StartSeconds), anchor + TimeSpan.FromSeconds(entry.EndSeconds), size));
                }
            }
        }
        catch (Exception ex)
        {
            _log($"[{_station.Id}] could not read the segment list: {ex.Message}");
        }
    }
}
