/*
 * Orders version strings made of a dotted numeric release, an optional '-' suffix and optional '+'
 * build metadata, and sorts them into a dev or stable channel. Compare parses both sides, compares
 * release numbers position by position, then breaks ties on the development number, where a
 * version with no suffix outranks any suffixed one.
 */
namespace PackingEvidence.Core.Updates;

/// <summary>Version vocabulary shared by development and release tooling.</summary>
public static class ReleaseVersion
{
    /// <summary>
    /// Only looks for "-dev." anywhere in the string; "1.2.0-dev.7" is dev and "1.2.0-rc.1" is
    /// stable.
    /// </summary>
    public static string Channel(string version) =>
        version.Contains("-dev.", StringComparison.Ordinal) ? "dev" : "stable";

    /// <summary>The build metadata after '+', or null when the version has none.</summary>
    public static string? Commit(string version) =>
        version.IndexOf('+', StringComparison.Ordinal) is var plus and >= 0 ? version[(plus + 1)..] : null;

    public static bool IsNewer(string candidate, string current) =>
        Compare(candidate, current) > 0;

    public static int Compare(string a, string b)
    {
        var left = Parse(a);
        var right = Parse(b);
        // Missing positions count as 0, so "1.2" equals "1.2.0".
        for (var i = 0; i < Math.Max(left.Release.Length, right.Release.Length); i++)
        {
            var x = i < left.Release.Length ? left.Release[i] : 0;
            var y = i < right.Release.Length ? right.Release[i] : 0;
            var comparison = x.CompareTo(y);
            if (comparison is not 0) return comparison;
        }
        // No suffix maps to long.MaxValue, so "1.2.0" is newer than "1.2.0-dev.99", and "-dev.3"
        // is newer than "-dev.2".
        var leftRank = left.Development ?? long.MaxValue;
        var rightRank = right.Development ?? long.MaxValue;
        return leftRank.CompareTo(rightRank);
    }

    private static (long[] Release, long? Development) Parse(string version)
    {
        // Only leading 'v' characters are removed, so "v1.4.0" parses like "1.4.0".
        var trimmed = version.Trim().TrimStart('v');
        // Build metadata after '+' names a commit and takes no part in ordering.
        var plus = trimmed.IndexOf('+', StringComparison.Ordinal);
        if (plus >= 0) trimmed = trimmed[..plus];
        long? development = null;
        var dash = trimmed.IndexOf('-', StringComparison.Ordinal);
        if (dash >= 0)
        {
            var suffix = trimmed[(dash + 1)..];
            // Any suffix not of the form dev.N, such as "rc.1", gets 0 and so ranks below every
            // dev build of the same release.
            development = suffix.StartsWith("dev.", StringComparison.Ordinal)
                && long.TryParse(suffix[4..], out var n) ? n : 0;
            trimmed = trimmed[..dash];
        }
        // Non-numeric parts become 0, so "1.x.3" compares as 1.0.3.
        var numbers = trimmed.Split('.').Select(part =>
            long.TryParse(part, out var n) ? n : 0).ToArray();
        return (numbers, development);
    }
}
