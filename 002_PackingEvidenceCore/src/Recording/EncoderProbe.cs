using System.Diagnostics;

namespace PackingEvidence.Core.Recording;

/// <summary>Picks the encoder of an unpinned station: the first offered GPU encoder that works, else libx264.</summary>
public static class EncoderProbe
{
    /// <summary>The hardware encoders the setup offers, H.264 first since every player and marketplace takes it.</summary>
    static readonly string[] Candidates = ["h264_qsv", "h264_nvenc", "h264_amf", "hevc_qsv"];
    static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(15);

    /// <summary>No pinned encoder: detection picks one.</summary>
    public static bool IsAuto(string? encoder) =>
        string.IsNullOrWhiteSpace(encoder) || encoder.Equals("auto", StringComparison.OrdinalIgnoreCase);

    public static async Task<string> DetectAsync(string ffmpegPath, Action<string> log, IReadOnlyCollection<string> excluded)
    {
        foreach (var encoder in Candidates.Where(c => !excluded.Contains(c, StringComparer.OrdinalIgnoreCase)))
        {
            if (await EncodesAsync(ffmpegPath, encoder))
            {
                log($"Encoder probe: {encoder} works");
                return encoder;
            }
            log($"Encoder probe: {encoder} is not usable here");
        }
        return "libx264";
    }

    /// <summary>
    /// A short test encode. That ffmpeg lists an encoder proves nothing: it is built with all of
    /// them, and only opening one shows whether the GPU and its driver are there.
    /// </summary>
    static async Task<bool> EncodesAsync(string ffmpegPath, string encoder)
    {
        var psi = new ProcessStartInfo(ffmpegPath)
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        foreach (var a in new[] { "-hide_banner", "-nostdin", "-loglevel", "error", "-f", "lavfi", "-i", "testsrc2=size=640x360:rate=15",
                     "-frames:v", "10", "-c:v", encoder, "-f", "null", "-" })
            psi.ArgumentList.Add(a);
        using var process = Process.Start(psi) ?? throw new InvalidOperationException("Could not start FFmpeg");
        // Both pipes are drained so a chatty failure can't fill one and stall the probe.
        var drained = Task.WhenAll(process.StandardOutput.ReadToEndAsync(), process.StandardError.ReadToEndAsync());
        using var timeout = new CancellationTokenSource(ProbeTimeout);
        try
        {
            await process.WaitForExitAsync(timeout.Token);
        }
        catch (OperationCanceledException)
        {
            process.Kill(entireProcessTree: true);
            return false;
        }
        await drained;
        return process.ExitCode == 0;
    }
}
