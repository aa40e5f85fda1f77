using System.Globalization;
using PackingEvidence.Core.Config;

namespace PackingEvidence.Core.Recording;

/// <summary>The ffmpeg arguments and escaping rules shared by recording, export and the camera preview.</summary>
public static class FfmpegCommandBuilder
{
    /// <summary>The suffixes of the GPU encoders the setup offers (Intel, NVIDIA, AMD).</summary>
    static readonly string[] HardwareSuffixes = ["_qsv", "_nvenc", "_amf"];

    public static bool IsHardwareEncoder(string encoder) =>
        HardwareSuffixes.Any(s => encoder.EndsWith(s, StringComparison.OrdinalIgnoreCase));

    /// <summary>Text for a drawtext textfile. drawtext expands % sequences and takes \ as an
    /// escape, so both are escaped; the backslash first, or the escapes of % would be doubled.</summary>
    public static string EscapeDrawtextLiteral(string text) =>
        text.Replace("\\", "\\\\").Replace("%", "\\%");

    /// <summary>
    /// A path as a filter option value. The filter graph unescapes once and the option parser
    /// again: ':' (the option separator) and the single quote are escaped for the option parser,
    /// and the whole is single-quoted for the graph, so commas and brackets in a path need
    /// nothing. A quote inside closes the quoting, is given escaped, and reopens it.
    /// </summary>
    public static string EscapeFilterPath(string path)
    {
        var option = path.Replace('\\', '/').Replace(":", "\\:").Replace("'", "\\'");
        return "'" + option.Replace("'", "'\\''") + "'";
    }

    /// <summary>The ffmpeg input arguments for the station's camera (lavfi test source or DirectShow).</summary>
    public static IReadOnlyList<string> CameraInputArgs(StationConfig station)
    {
        var size = $"{station.Width}x{station.Height}";
        var rate = station.FrameRate.ToString(CultureInfo.InvariantCulture);
        var name = station.CameraName ?? "";
        // -re paces the test source at real time; unpaced, lavfi makes frames as fast as it can and
        // the segments would no longer match the wall clock.
        if (name.StartsWith("test:", StringComparison.OrdinalIgnoreCase))
            return ["-re", "-f", "lavfi", "-i", $"testsrc2=size={size}:rate={rate}"];
        var args = new List<string> { "-f", "dshow", "-video_size", size, "-framerate", rate };
        // A blank codec lets the camera pick its own format.
        if (!string.IsNullOrWhiteSpace(station.CameraInputCodec)) args.AddRange(["-vcodec", station.CameraInputCodec]);
        args.AddRange(["-i", "video=" + name]);
        return args;
    }

    /// <summary>
    /// The recording command: a low-rate JPEG preview on stdout, then the MP4 segments of the run
    /// with their CSV list.
    /// </summary>
    internal static List<string> RecordingArgs(StationConfig station, string encoder, string runDirectory, string listPath, TimeSpan segmentLength)
    {
        var seconds = segmentLength.TotalSeconds.ToString(CultureInfo.InvariantCulture);
        // level+ tags each stderr line with its level, so errors can be told from information.
        var args = new List<string> { "-hide_banner", "-nostats", "-loglevel", "level+info", "-y" };
        args.AddRange(CameraInputArgs(station));
        // select passes the first frame at once and then one every half second; vfr keeps ffmpeg
        // from duplicating frames back up to the camera's rate. showinfo logs each preview frame's
        // time as it passes, which anchors the run: the JPEG itself comes out a frame late.
        args.AddRange(["-map", "0:v", "-vf", "select=isnan(prev_selected_t)+gte(t-prev_selected_t\\,0.5),showinfo",
            "-fps_mode", "vfr", "-c:v", "mjpeg", "-q:v", "5", "-f", "image2pipe", "-flush_packets", "1", "pipe:1"]);
        args.AddRange(["-map", "0:v", "-c:v", encoder]);
        // Hardware encoders pick their own pixel format; libx264 would keep a camera's 4:2:2 MJPEG
        // format, which many players can't show.
        if (encoder == "libx264") args.AddRange(["-preset", "veryfast", "-pix_fmt", "yuv420p"]);
        args.AddRange([
            // B-frames make ffmpeg shift every timestamp by the reorder delay, so the segment list
            // would run that far ahead of the frames.
            "-bf", "0",
            "-b:v", $"{station.BitrateKbps}k",
            "-g", (station.FrameRate * 2).ToString(CultureInfo.InvariantCulture),
            // A key frame at each boundary lets every segment close on time.
            "-force_key_frames", $"expr:gte(t,n_forced*{seconds})",
            "-an", "-f", "segment", "-segment_time", seconds, "-segment_format", "mp4",
            // Fragmented MP4 keeps the frames written so far playable if ffmpeg dies mid-segment.
            "-segment_format_options", "movflags=+frag_keyframe+empty_moov+default_base_moof",
            "-reset_timestamps", "1", "-segment_list", listPath, "-segment_list_type", "csv",
            Path.Combine(runDirectory, "seg-%05d.mp4")]);
        return args;
    }
}
