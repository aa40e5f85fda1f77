using System.Diagnostics;
using System.Text.RegularExpressions;

namespace PackingEvidence.App.Services;

/// <summary>The DirectShow cameras ffmpeg can open, by the names the setup stores.</summary>
public static partial class CameraEnumerator
{
    public static async Task<IReadOnlyList<string>> ListAsync(string ffmpegPath)
    {
        var psi = new ProcessStartInfo(ffmpegPath)
        {
            UseShellExecute = false,
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            CreateNoWindow = true,
        };
        foreach (var arg in new[] { "-hide_banner", "-list_devices", "true", "-f", "dshow", "-i", "dummy" })
            psi.ArgumentList.Add(arg);
        using var process = Process.Start(psi) ?? throw new InvalidOperationException("Could not start " + ffmpegPath);
        var stdout = process.StandardOutput.ReadToEndAsync();
        // ffmpeg lists the devices on stderr and then fails on the "dummy" input, so the exit code
        // says nothing.
        var list = await process.StandardError.ReadToEndAsync();
        await stdout;
        await process.WaitForExitAsync();
        return VideoDevice().Matches(list).Select(m => m.Groups[1].Value).Distinct().ToList();
    }

    // [dshow @ 0000020b] "USB Camera" (video) -- a device with sound too lists both types.
    [GeneratedRegex("\"([^\"]+)\"\\s+\\([^)]*\\bvideo\\b[^)]*\\)")]
    private static partial Regex VideoDevice();
}
