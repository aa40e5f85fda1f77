using PackingEvidence.Core.Config;

namespace PackingEvidence.Core.Recording;

// Shell until "Recording and export" lands.
public static class FfmpegCommandBuilder
{
    public static bool IsHardwareEncoder(string encoder) => throw new NotImplementedException();
    public static string EscapeDrawtextLiteral(string text) => throw new NotImplementedException();
    public static string EscapeFilterPath(string path) => throw new NotImplementedException();

    /// <summary>The ffmpeg input arguments for the station's camera (lavfi test source or DirectShow).</summary>
    public static IReadOnlyList<string> CameraInputArgs(StationConfig station) => throw new NotImplementedException();
}
