using System.Globalization;

namespace PackingEvidence.Core.Recording;

/// <summary>
/// Parser for the ffmpeg <c>segment_list_type=csv</c> output:
/// <code>filename,start_seconds,end_seconds</code>, one segment per line.
/// </summary>
public static class SegmentList
{
    /// <summary>Parse one CSV line. Returns <c>null</c> for blank or malformed lines.</summary>
    public static SegmentListEntry? ParseLine(string line)
    {
        line = line.Trim();
        if (line.Length == 0) return null;

        // Quoted filename form: "name with space.mp4",start,end
        string file;
        string rest;
        if (line.StartsWith('\"'))
        {
            // A filename ends at the first quote followed by a comma. Doubled quotes inside it
            // become single quotes.
            int end = line.IndexOf("\",", 1, StringComparison.Ordinal);
            if (end < 0) return null;
            file = line.Substring(1, end - 1).Replace("\"\"", "\"");
            rest = line.Substring(end + 2);
        }
        else
        {
            int comma = line.IndexOf(',');
            if (comma < 0) return null;
            file = line.Substring(0, comma);
            rest = line.Substring(comma + 1);
        }

        string[] times = rest.Split(',');
        // Columns after the end time are ignored. A missing end time rejects the line.
        if (times.Length < 2) return null;
        // InvariantCulture keeps '.' as the decimal point, so "12.5" parses the same in every
        // locale.
        if (!double.TryParse(times[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double start)) return null;
        if (!double.TryParse(times[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double endSeconds)) return null;

        return new SegmentListEntry(file, start, endSeconds);
    }

    /// <summary>
    /// Read the whole list. The final line can be partial while ffmpeg is still writing,
    /// so a last line without a trailing newline, and any unparsable line, is skipped.
    /// </summary>
    public static List<SegmentListEntry> Read(string path)
    {
        var list = new List<SegmentListEntry>();
        if (!File.Exists(path)) return list;

        string text;
        // FileShare.ReadWrite lets this open succeed while the recorder still holds the list open
        // for writing, and Delete lets it be removed or rotated meanwhile.
        using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        using (var reader = new StreamReader(fs))
        {
            text = reader.ReadToEnd();
        }

        int lastNewline = text.LastIndexOf('\n');
        if (lastNewline < 0) return list;

        // Only text before the last '\n' is parsed, so a line still being appended is never seen.
        // Each piece may end in '\r' from CRLF lines; ParseLine's Trim removes it.
        foreach (string raw in text[..lastNewline].Split('\n'))
        {
            var entry = ParseLine(raw);
            if (entry is not null) list.Add(entry);
        }
        return list;
    }
}
