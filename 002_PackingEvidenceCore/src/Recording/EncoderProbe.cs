namespace PackingEvidence.Core.Recording;

// Shell until "Recording and export" lands.
public static class EncoderProbe
{
    public static bool IsAuto(string? encoder) => throw new NotImplementedException();
    public static Task<string> DetectAsync(string ffmpegPath, Action<string> log, IReadOnlyCollection<string> excluded) => throw new NotImplementedException();
}
