namespace PackingEvidence.Core.Recording;

// Shell until "Recording and export" lands; IsAuto is real.
public static class EncoderProbe
{
    /// <summary>No pinned encoder: detection picks one.</summary>
    public static bool IsAuto(string? encoder) =>
        string.IsNullOrWhiteSpace(encoder) || encoder.Equals("auto", StringComparison.OrdinalIgnoreCase);

    public static Task<string> DetectAsync(string ffmpegPath, Action<string> log, IReadOnlyCollection<string> excluded) => throw new NotImplementedException();
}
