/*
 * Describes one station's recorded footage over a time window: which indexed video segments are
 * usable and where coverage is missing. Build takes segments from the index, keeps complete or
 * recovered ones whose file still exists, and computes gaps from those. PackageRange widens a
 * package session by the configured pre-roll and post-roll to give such a window. Covered and
 * ComputeGaps both walk segments in start order with a cursor, so overlapping time counts once.
 */
using PackingEvidence.Core.Config;
using PackingEvidence.Core.Index;
using PackingEvidence.Core.Model;

namespace PackingEvidence.Core.Evidence;

public sealed record FootageTimeline(
    string StationId,
    DateTimeOffset FromUtc,
    DateTimeOffset ToUtc,
    IReadOnlyList<VideoSegment> Segments,
    IReadOnlyList<FootageGap> Gaps)
{
    /// <summary>
    /// Gaps of 1.5 s or less are not reported, whether at the window's start, between segments or
    /// at its end.
    /// </summary>
    public static readonly TimeSpan GapTolerance = TimeSpan.FromSeconds(1.5);

    public bool HasFootage => Segments.Any(s => s.State is SegmentState.Complete or SegmentState.Recovered);

    /// <summary>
    /// False when there are no segments at all.
    /// </summary>
    public bool IsExpired => Segments.Count > 0
        && Segments.All(s => s.State == SegmentState.Expired);

    /// <summary>Étendue de la couverture disponible dans la fenêtre.</summary>
    public TimeSpan Covered => TimeSpan.FromTicks(Segments
        .Where(s => s.State is SegmentState.Complete or SegmentState.Recovered)
        .OrderBy(s => s.StartUtc)
        // Like the gap cursor, time already counted is not counted again when segments overlap.
        .Aggregate((Cursor: FromUtc, Ticks: 0L), (a, s) => Min(s.EndUtc, ToUtc) > Max(s.StartUtc, a.Cursor)
            ? (Min(s.EndUtc, ToUtc), a.Ticks + (Min(s.EndUtc, ToUtc) - Max(s.StartUtc, a.Cursor)).Ticks) : a).Ticks);

    public static FootageTimeline Build(EvidenceIndex index, string stationId, DateTimeOffset from, DateTimeOffset to)
    {
        var all = index.GetSegments(stationId, from, to);
        // Ne retenir que les fichiers encore présents sur disque (la rétention peut avoir
        // supprimé un segment encore indexé).
        var present = all.Where(s => s.State is SegmentState.Complete or SegmentState.Recovered && File.Exists(s.Path)).ToList();
        // If the index has segments but none are usable, the full list is kept so states such as
        // Expired stay visible. Gaps still come from the empty usable list, giving one gap over
        // the whole window.
        return new FootageTimeline(stationId, from, to, present.Count > 0 || all.Count == 0 ? present : all, ComputeGaps(present, from, to));
    }

    public static (DateTimeOffset From, DateTimeOffset To) PackageRange(PackageSession p, AppConfig config, DateTimeOffset now)
    {
        // An open session with no end is measured up to now.
        var end = p.EndUtc ?? now;
        return (p.StartUtc - TimeSpan.FromSeconds(config.PreRollSeconds),
                end + TimeSpan.FromSeconds(config.PostRollSeconds));
    }

    public static List<FootageGap> ComputeGaps(IReadOnlyList<VideoSegment> segments, DateTimeOffset from, DateTimeOffset to)
    {
        var gaps = new List<FootageGap>();
        var cursor = from;
        foreach (var s in segments.OrderBy(s => s.StartUtc))
        {
            // Example: with the cursor at 10:00:00, a segment starting at 10:00:05 adds a gap from
            // 10:00:00 to 10:00:05, while one starting at 10:00:01 adds none.
            if (s.StartUtc - cursor > GapTolerance) gaps.Add(new FootageGap(cursor, Min(s.StartUtc, to)));
            // The cursor only moves forward, so a segment nested inside an earlier one leaves it
            // unchanged.
            if (s.EndUtc > cursor) cursor = s.EndUtc;
            if (cursor >= to) break;
        }
        // If the cursor passed the end of the window, this difference is negative and no trailing
        // gap is added.
        if (to - cursor > GapTolerance) gaps.Add(new FootageGap(cursor, to));
        return gaps;
    }

    private static DateTimeOffset Min(DateTimeOffset a, DateTimeOffset b)
        => a < b ? a : b;
    private static DateTimeOffset Max(DateTimeOffset a, DateTimeOffset b)
        => a > b ? a : b;
}
