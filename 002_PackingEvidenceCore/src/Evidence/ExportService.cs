/*
 * ExportService turns one package's recorded footage into an exported MP4. Unless the preset is a
 * preview copy, it also writes a JSON manifest and can pack both into a zip. ExportAsync asks
 * FootageTimeline for the package window and its segments, then writes an ffconcat list and
 * drawtext text files into a per-export temp folder under DataRoot. It builds an FFmpeg argument
 * list and runs it through RunFfmpegAsync, which reads stderr for progress and error lines. The
 * finished file is hashed, and the hash goes into the manifest next to the source-file checksums
 * and the package's audit entries. The temp folder is removed in a finally block whether the
 * export succeeds or fails.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PackingEvidence.Core.Config;
using PackingEvidence.Core.Index;
using PackingEvidence.Core.Localization;
using PackingEvidence.Core.Model;
using PackingEvidence.Core.Recording;

namespace PackingEvidence.Core.Evidence;

/// <summary>
/// Builds an immutable evidence bundle for one package: a burned-in watermarked video (and an optional
/// marketplace upload version), a JSON manifest with chain of custody + checksums, and a timeline text.
/// The ORIGINAL footage is never modified. Encoding runs in an external FFmpeg process.
/// </summary>
public sealed class ExportService
{
    /// <summary>
    /// Supplies the data root, the FFmpeg path, station frame rates, export encoder settings and
    /// the pre-/post-roll values that are echoed into the manifest.
    /// </summary>
    private readonly AppConfig _config;
    private readonly EvidenceIndex _index;
    private readonly ISystemClock _clock;
    /// <summary>
    /// Receives non-fatal messages, such as a failed snapshot, that do not stop the export.
    /// </summary>
    private readonly Action<string> _log;

    public ExportService(AppConfig config, EvidenceIndex index, ISystemClock clock, Action<string> log)
    {
        _config = config; _index = index; _clock = clock; _log = log;
    }

    /// <summary>Marketplace-friendly default file name: [RETURN-]CODE-STATION-YYYYMMDD-HHMMSS-aN[-upload].mp4</summary>
    public string DefaultFileName(PackageSession p, ExportPreset preset)
    {
        var local = p.StartUtc.ToLocalTime();
        // Every character other than a letter, digit or hyphen becomes an underscore, so a code
        // like "AB/12 3" becomes "AB_12_3".
        var safeCode = new string(p.Code.Select(ch => char.IsLetterOrDigit(ch) || ch == '-' ? ch : '_').ToArray());
        var kind = preset switch { ExportPreset.Marketplace => "-upload", ExportPreset.PreviewCopy => "-preview", _ => "" };
        var mode = p.Mode == PackageMode.Return ? "RETURN-" : "";
        // For example, a Return package, attempt 2, exported with the Marketplace preset gets a
        // name starting "RETURN-" and ending "-a2-upload.mp4".
        return $"{mode}{safeCode}-{p.StationId}-{local:yyyyMMdd-HHmmss}-a{p.Attempt}{kind}.mp4";
    }

    public async Task<ExportResult> ExportAsync(ExportRequest request, IProgress<double>? progress = null, CancellationToken token = default)
    {
        var p = request.Package;
        // The window comes from the package and the current time, and Build gathers that station's
        // segments and gaps inside it.
        var (from, to) = FootageTimeline.PackageRange(p, _config, _clock.UtcNow);
        var timeline = FootageTimeline.Build(_index, p.StationId, from, to);
        // Only Complete and Recovered segments can be cut. If none are left, the error says whether
        // the footage expired or never existed.
        var segments = timeline.Segments.Where(s => s.State is SegmentState.Complete or SegmentState.Recovered).ToList();
        if (segments.Count == 0)
        {
            throw new InvalidOperationException(L.T(timeline.IsExpired ? "export.expired" : "export.noFootage"));
        }

        // Creates the destination folder so FFmpeg can write the output; the null-forgiving
        // operator assumes the full path has a parent directory.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(request.OutputPath))!);
        // Eight hex characters of a new GUID give each export its own folder, so concurrent
        // exports do not overwrite each other's list and text files.
        var work = Path.Combine(_config.DataRoot, "tmp", "export-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(work);
        try
        {
            // Clamps the window to the footage that actually exists. If the window starts at
            // 10:00:00 but the first segment starts at 10:00:20, actualFrom becomes 10:00:20.
            var actualFrom = segments[0].StartUtc > from ? segments[0].StartUtc : from;
            var actualTo = segments[^1].EndUtc < to ? segments[^1].EndUtc : to;
            var concatFile = Path.Combine(work, "list.ffconcat");
            // UTF8Encoding(false) writes no byte-order mark, so the file begins directly with the
            // ffconcat header line.
            File.WriteAllText(concatFile, BuildConcatList(segments, actualTo), new UTF8Encoding(false));

            // Seconds to drop from the start of the first segment. If the segment starts at
            // 10:00:00 and actualFrom is 10:00:40, the trim starts at 40; it is 0 when the window
            // opens before the footage.
            var seekSeconds = Math.Max(0, (actualFrom - segments[0].StartUtc).TotalSeconds);
            // A stream copy cannot trim, so a preview's timeline starts at the first segment; this
            // value is returned so callers can map output time back to wall-clock time.
            var outputStart = request.Preset == ExportPreset.PreviewCopy ? segments[0].StartUtc : actualFrom;

            // "-safe 0" lets the concat demuxer accept absolute paths, "-y" overwrites an existing
            // output and "-nostdin" stops FFmpeg from reading the console.
            var args = new List<string> { "-hide_banner", "-nostdin", "-y", "-f", "concat", "-safe", "0", "-i", concatFile };
            if (request.Preset == ExportPreset.PreviewCopy)
            {
                // Copies the video stream without re-encoding, so no overlay is drawn; +faststart
                // moves the index to the front of the file.
                args.AddRange(new[] { "-map", "0:v", "-c", "copy", "-movflags", "+faststart" });
            }
            else
            {
                // Falls back to 25 fps when the station is not configured.
                var fps = _config.FindStation(p.StationId)?.FrameRate ?? 25;
                // The order matters. trim cuts the seek, and setpts restarts timestamps at zero so
                // the clock and gap overlays count from actualFrom. fps then fills the timestamp
                // holes left by stretched concat durations with repeated frames.
                var chain = $"trim=start={F(seekSeconds)},setpts=PTS-STARTPTS,fps={fps}," + BuildOverlayFilter(p, actualFrom, timeline.Gaps, work, request.Preset);
                args.AddRange(new[] { "-map", "0:v", "-vf", chain, "-fps_mode", "vfr" });
                if (request.Preset == ExportPreset.Marketplace)
                {
                    var br = _config.Export.MarketplaceBitrateKbps;
                    // The peak rate is 1.5 times the target and the buffer 2 times; for example,
                    // 2000 gives -b:v 2000k, -maxrate 3000k and -bufsize 4000k.
                    args.AddRange(new[] { "-c:v", "libx264", "-preset", "veryfast", "-b:v", $"{br}k", "-maxrate", $"{br * 3 / 2}k", "-bufsize", $"{br * 2}k" });
                }
                else
                {
                    args.AddRange(new[] { "-c:v", _config.Export.Encoder, "-preset", "veryfast", "-crf", _config.Export.FullQualityCrf.ToString(CultureInfo.InvariantCulture) });
                }
                // yuv420p is the pixel format most players and upload sites accept for H.264.
                args.AddRange(new[] { "-pix_fmt", "yuv420p", "-movflags", "+faststart" });
            }
            // Audio is dropped. The output path must come last, because FFmpeg treats the final
            // bare argument as the output file.
            args.AddRange(new[] { "-an", "-metadata", $"comment=Packing Evidence {p.Code} {p.StationId} {actualFrom:O}", request.OutputPath });

            // Used to turn FFmpeg's time= output into a fraction. For a preview it is measured
            // from the first segment's start, matching the untrimmed copy.
            var totalOut = (actualTo - outputStart).TotalSeconds;
            await RunFfmpegAsync(args, totalOut, progress, token);

            var sha = await Sha256FileAsync(request.OutputPath, token);
            string? manifestPath = null;
            string? packPath = null;

            if (request.Preset != ExportPreset.PreviewCopy)
            {
                // "x.mp4" becomes "x.manifest.json" next to the video.
                manifestPath = Path.ChangeExtension(request.OutputPath, ".manifest.json");
                var manifest = await BuildManifestAsync(p, timeline, segments, actualFrom, actualTo, request, sha, token);
                await File.WriteAllTextAsync(manifestPath, manifest, token);
                // The manifest has already been serialized, so its chainOfCustody lists only the
                // entries that existed before this export.
                _index.AddAudit(_clock.UtcNow, "operator", "Export", p.StationId, p.Id, $"{request.Preset} -> {request.OutputPath}");

                if (request.EvidencePack)
                {
                    packPath = Path.ChangeExtension(request.OutputPath, ".zip");
                    var snapshot = Path.Combine(work, "scan-frame.jpg");
                    // Tries to grab the frame at the package's start time; if that fails, the zip
                    // is still built without it.
                    await TryExtractFrameAsync(segments, p.StartUtc, snapshot, token);
                    // ZipArchiveMode.Create cannot open an existing file, so an old pack is
                    // removed first.
                    if (File.Exists(packPath)) File.Delete(packPath);
                    using var zip = ZipFile.Open(packPath, ZipArchiveMode.Create);
                    zip.CreateEntryFromFile(request.OutputPath, Path.GetFileName(request.OutputPath));
                    zip.CreateEntryFromFile(manifestPath, Path.GetFileName(manifestPath));
                    if (File.Exists(snapshot)) zip.CreateEntryFromFile(snapshot, "scan-frame.jpg");
                    var timelineText = BuildTimelineText(p);
                    var entry = zip.CreateEntry("timeline.txt");
                    // The writer is declared after the archive, so it is disposed first and
                    // flushes the timeline entry before the zip is finalized.
                    await using var w = new StreamWriter(entry.Open(), new UTF8Encoding(false));
                    await w.WriteAsync(timelineText);
                }
            }

            return new ExportResult(request.OutputPath, manifestPath, packPath, timeline, sha, outputStart);
        }
        finally
        {
            // Cleanup errors are swallowed so they cannot replace the export result or the
            // exception already being thrown.
            try { Directory.Delete(work, true); } catch (Exception) { /* best effort */ }
        }
    }

    /// <summary>FFmpeg concat list; gaps are bridged with frozen frames so nothing is mis-timed.</summary>
    internal static string BuildConcatList(IReadOnlyList<VideoSegment> segments, DateTimeOffset to)
    {
        // Each segment becomes a file line, an optional outpoint and a duration; no inpoint is
        // written because the first-segment seek is done by the trim filter.
        var sb = new StringBuilder("ffconcat version 1.0\n");
        for (int i = 0; i < segments.Count; i++)
        {
            var seg = segments[i];
            // Seconds of this segment before `to`. A 120 s segment starting one minute before `to`
            // yields 60.
            double usable = Math.Min(seg.Duration.TotalSeconds, (to - seg.StartUtc).TotalSeconds);
            double display = usable;
            if (i + 1 < segments.Count)
            {
                // The hole between this segment's usable end and the next segment's start; the
                // last segment gets no extension.
                var gap = segments[i + 1].StartUtc - (seg.StartUtc + TimeSpan.FromSeconds(usable));
                // Gaps within the tolerance are ignored. A 5 s gap after 60 usable seconds gives
                // "duration 65", so later footage stays at its real time.
                if (gap > FootageTimeline.GapTolerance) display += gap.TotalSeconds;
            }
            // Backslashes become forward slashes, and single quotes are written as '\'' so the
            // path survives ffconcat's single-quoted syntax.
            sb.Append("file '").Append(seg.Path.Replace("\\", "/").Replace("'", "'\\''")).Append("'\n");
            // The outpoint is written only when the segment is cut more than 1 ms short of its
            // full length.
            if (usable < seg.Duration.TotalSeconds - 0.001)
            {
                sb.Append("outpoint ").Append(F(usable)).Append('\n');
            }
            sb.Append("duration ").Append(F(display)).Append('\n');
        }
        return sb.ToString();
    }

    /// <summary>drawtext chains. Stamp times come from pts:localtime relative to the real start (handles DST).
    /// Gap overlays are enabled on the output timeline, so the overlay appears across the whole
    /// (possibly frame-held) gap.</summary>
    internal string BuildOverlayFilter(PackageSession p, DateTimeOffset outputStartUtc, IReadOnlyList<FootageGap> gaps, string workDir, ExportPreset preset)
    {
        var fontFile = FfmpegQuoted(_config.Export.FontFile);
        // Start time as Unix seconds with millisecond precision. pts:localtime adds it to each
        // frame's pts, which begins at zero after setpts, so the stamp shows local wall-clock
        // time.
        double epochAt0 = outputStartUtc.ToUnixTimeMilliseconds() / 1000.0;
        var header = new StringBuilder();
        // Header parts are joined with "  |  "; the shop name and marketplace appear only when
        // set.
        if (!string.IsNullOrWhiteSpace(_config.ShopName)) header.Append(_config.ShopName.Trim()).Append("  |  ");
        header.Append(p.Mode == PackageMode.Return ? L.T("export.returnTag") + " " : "").Append(p.Code)
              .Append("  |  ").Append(p.StationId);
        if (!string.IsNullOrEmpty(p.Marketplace)) header.Append("  |  ").Append(p.Marketplace);

        var labelFile = Path.Combine(workDir, "label.txt");
        // The text goes through a file with drawtext specials escaped, so inside the filter string
        // only the file path needs escaping.
        File.WriteAllText(labelFile, FfmpegCommandBuilder.EscapeDrawtextLiteral(header.ToString()), new UTF8Encoding(false));
        var clockFile = Path.Combine(workDir, "clock.txt");
        // Colons in the time format are escaped with \: because colons separate the arguments of
        // the expansion function.
        File.WriteAllText(clockFile, "%{pts:localtime:" + F(epochAt0) + ":%Y-%m-%d %H\\:%M\\:%S}", new UTF8Encoding(false));
        var gapFile = Path.Combine(workDir, "gap.txt");
        File.WriteAllText(gapFile, FfmpegCommandBuilder.EscapeDrawtextLiteral(L.T("export.gap")), new UTF8Encoding(false));

        // scale=-2 keeps the aspect ratio and rounds the width to an even number, as yuv420p
        // needs.
        var scale = preset == ExportPreset.Marketplace ? $"scale=-2:{_config.Export.MarketplaceHeight}," : "";
        var headerSize = preset == ExportPreset.Marketplace ? "h/22" : "h/26";
        var chain = new StringBuilder(scale);
        chain.Append($"drawtext=fontfile={fontFile}:textfile={FfmpegQuoted(labelFile)}:fontsize={headerSize}:fontcolor=white:box=1:boxcolor=black@0.6:boxborderw=8:x=12:y=12");
        // x=w-tw-12 and y=h-th-12 place the clock 12 pixels from the bottom-right corner.
        chain.Append($",drawtext=fontfile={fontFile}:textfile={FfmpegQuoted(clockFile)}:expansion=normal:fontsize={headerSize}:fontcolor=white:box=1:boxcolor=black@0.6:boxborderw=8:x=w-tw-12:y=h-th-12");
        foreach (var gap in gaps)
        {
            // Gap bounds in output seconds. With the output starting at 10:00:00, a gap from
            // 10:01:30 to 10:01:50 gives between(t,90,110); a gap that ended before the start is
            // skipped.
            double s = Math.Max(0, (gap.StartUtc - outputStartUtc).TotalSeconds);
            double e = (gap.EndUtc - outputStartUtc).TotalSeconds;
            if (e <= 0) continue;
            chain.Append($",drawtext=fontfile={fontFile}:textfile={FfmpegQuoted(gapFile)}:fontsize=h/14:fontcolor=yellow:box=1:boxcolor=red@0.7:boxborderw=12:x=(w-tw)/2:y=(h-th)/2:enable='between(t\\,{F(s)}\\,{F(e)})'");
        }
        return chain.ToString();
    }

    private static string FfmpegQuoted(string path)
        => FfmpegCommandBuilder.EscapeFilterPath(path);

    private async Task<string> BuildManifestAsync(PackageSession p, FootageTimeline timeline, IReadOnlyList<VideoSegment> segments, DateTimeOffset from, DateTimeOffset to, ExportRequest request, string exportSha, CancellationToken token)
    {
        var sources = new List<object>();
        foreach (var s in segments)
        {
            // The station name is taken from the name of the folder holding the segment file.
            sources.Add(new
            {
                file = Path.GetFileName(s.Path),
                station = Path.GetFileName(Path.GetDirectoryName(s.Path)),
                start = s.StartUtc, end = s.EndUtc, sizeBytes = s.SizeBytes,
                sha256 = s.Sha256 ?? await Sha256FileAsync(s.Path, token),
            });
        }

        var manifest = new
        {
            product = "Packing Evidence",
            generatedAt = _clock.UtcNow,
            exportFile = Path.GetFileName(request.OutputPath),
            exportSha256 = exportSha,
            preset = request.Preset.ToString(),
            package = new
            {
                code = p.Code, marketplace = p.Marketplace,
                mode = p.Mode.ToString(), attempt = p.Attempt, stationId = p.StationId,
                op = p.Operator, origin = p.Origin.ToString(), state = p.State.ToString(),
                start = p.StartUtc, end = p.EndUtc, warnings = p.Warnings,
            },
            evidenceWindow = new { from, to, preRollSeconds = _config.PreRollSeconds, postRollSeconds = _config.PostRollSeconds },
            gaps = timeline.Gaps.Select(g => new { start = g.StartUtc, end = g.EndUtc, seconds = Math.Round(g.Duration.TotalSeconds, 1) }),
            sourceFiles = sources,
            chainOfCustody = _index.GetAudit(p.Id).Select(a => new { at = a.AtUtc, actor = a.Actor, action = a.Action, details = a.Details }),
            notes = "Source recordings are kept unchanged. The exported video is re-encoded with burned-in text; checksums identify the exact files used.",
        };
        return JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true });
    }

    private string BuildTimelineText(PackageSession p)
    {
        var sb = new StringBuilder();
        sb.AppendLine(L.T("timeline.package", p.Code, p.Attempt, L.Enum(p.Mode), p.StationId));
        sb.AppendLine(L.T("timeline.start", p.StartUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)));
        // An open package with no EndUtc shows the localized "open" text instead of an end time.
        sb.AppendLine(L.T("timeline.end", p.EndUtc?.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) ?? L.T("timeline.open")));
        sb.AppendLine(L.T("timeline.state", L.Enum(p.State), p.Warnings ?? L.T("timeline.none")));
        sb.AppendLine();
        // Lists every audit entry for the package in the order the index returns them.
        foreach (var a in _index.GetAudit(p.Id))
        {
            sb.Append(a.AtUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)).Append("  ")
              .Append(L.Audit(a.Action)).Append("  ").Append(a.Details).AppendLine();
        }
        return sb.ToString();
    }

    private async Task TryExtractFrameAsync(IReadOnlyList<VideoSegment> segments, DateTimeOffset at, string output, CancellationToken token)
    {
        // Uses the segment that contains the package start, or else the first segment.
        var seg = segments.FirstOrDefault(s => s.StartUtc <= at && s.EndUtc > at) ?? segments[0];
        // A segment's last frame starts one frame before its end; a seek past it finds no frame.
        var fps = _config.FindStation(seg.StationId)?.FrameRate ?? 25;
        // Clamped between 0 and one frame before the end. With a 60 s segment at 30 fps and `at`
        // past the end, the offset is 60 - 0.0333, which prints as 59.967.
        double offset = Math.Max(0, Math.Min((at - seg.StartUtc).TotalSeconds, (seg.EndUtc - seg.StartUtc).TotalSeconds - 1.0 / fps));
        try
        {
            // Passing a total of 0 turns progress off. Failures are only logged, and the zip is
            // then built without the frame; a cancel still ends the export.
            await RunFfmpegAsync(new[] { "-hide_banner", "-nostdin", "-y", "-ss", F(offset), "-i", seg.Path, "-frames:v", "1", "-q:v", "2", output }, 0, null, token);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log("Snapshot failed: " + ex.Message);
        }
    }

    private async Task RunFfmpegAsync(IReadOnlyList<string> args, double totalSeconds, IProgress<double>? progress, CancellationToken token)
    {
        // Both output streams are redirected so nothing reaches a console; standard output is
        // drained on its own so a full pipe cannot stall FFmpeg.
        var psi = new ProcessStartInfo(_config.FfmpegPath)
        {
            UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true, CreateNoWindow = true,
        };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var proc = Process.Start(psi) ?? throw new InvalidOperationException("Could not start FFmpeg");
        // Lowering the priority may not be permitted; the process keeps its default priority when
        // it fails.
        try { proc.PriorityClass = ProcessPriorityClass.BelowNormal; } catch (Exception) { }
        // A cancelled export must not leave FFmpeg running on and finishing the file.
        using var kill = token.Register(() => { try { proc.Kill(entireProcessTree: true); } catch (Exception) { } });

        // Keeps the last 15 stderr lines for the error message.
        var tail = new Queue<string>();
        var stdout = proc.StandardOutput.ReadToEndAsync(token);
        var buf = new char[2048];
        var line = new StringBuilder();
        while (true)
        {
            // Reads stderr in chunks of up to 2048 characters; 0 means FFmpeg closed the stream.
            int n = await proc.StandardError.ReadAsync(buf, token);
            if (n == 0) break;
            for (int i = 0; i < n; i++)
            {
                var ch = buf[i];
                // FFmpeg rewrites its status line with carriage returns, so \r also ends a line.
                if (ch == '\n' || ch == '\r')
                {
                    if (line.Length > 0)
                    {
                        var s = line.ToString(); line.Clear();
                        tail.Enqueue(s); if (tail.Count > 15) tail.Dequeue();
                        if (progress != null && totalSeconds > 0 && s.IndexOf("time=", StringComparison.Ordinal) is var ti and >= 0)
                        {
                            // Takes up to 11 characters after "time=". "00:01:23.45" parses to
                            // 83.45 s, which reports 0.5 when the total is 166.9.
                            var span = s.Substring(ti + 5, Math.Min(11, s.Length - ti - 5));
                            if (TimeSpan.TryParse(span, CultureInfo.InvariantCulture, out var t))
                                progress.Report(Math.Clamp(t.TotalSeconds / totalSeconds, 0, 1));
                        }
                    }
                }
                else line.Append(ch);
            }
        }
        // The exit code can only be read once the process has ended.
        await proc.WaitForExitAsync(token);
        await stdout;
        if (proc.ExitCode != 0)
        {
            // Only the last four kept lines go into the message, joined with " | ".
            throw new InvalidOperationException("FFmpeg export failed: " + string.Join(" | ", tail.TakeLast(4)));
        }
        progress?.Report(1);
    }

    public static async Task<string> Sha256FileAsync(string path, CancellationToken token = default)
    {
        // FileShare.ReadWrite allows hashing a file that another process still has open for
        // writing.
        await using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 65536, useAsync: true);
        var hash = await SHA256.HashDataAsync(fs, token);
        // Returns 64 lower-case hex characters.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Up to three decimals with a dot regardless of culture: 12.34567 becomes "12.346" and 5
    /// becomes "5".
    /// </summary>
    private static string F(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
}
