namespace PackingEvidence.Core.Config;

public static class DefaultPaths
{
    /// <summary>ProgramData on Windows, so every user of the packing PC sees the same evidence.</summary>
    public static string DataRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PackingEvidence");

    public static string ConfigPath => Path.Combine(DataRoot, "settings.json");
}
