/*
 * Tests package search, holds and the daily report at two levels. One test goes end to end with
 * StationTestHost, scanning codes through the key router and querying the index as the admin
 * window does. The others work directly on an EvidenceIndex in a temp folder, or on hand-built
 * PackageSession records given to ReportService.Summarize and WriteCsv. Together they check
 * partial code matching, where wildcard characters are taken literally, the date, station and
 * warning filters, the leaving out of undone packages, and CSV quoting and formula defusing. Temp
 * files and folders are deleted in finally blocks.
 */
using System.Text;
using PackingEvidence.Core.Index;
using PackingEvidence.Core.Input;
using PackingEvidence.Core.Maintenance;
using PackingEvidence.Core.Model;

namespace PackingEvidence.Core.Tests;

public sealed class SearchReportTests
{
    /// <summary>
    /// This is the same instant StationTestHost's clock starts at, so an hour either side covers
    /// every package the host test scans.
    /// </summary>
    private static readonly DateTimeOffset T0 = new(2026, 3, 2, 9, 0, 0, TimeSpan.Zero);

    [Fact]
    public async Task SearchHoldAndDailyReport_WorkOnScannedPackages_AsTheAdminWindowCallsThem()
    {
        await using var t = await StationTestHost.StartAsync("S1", "S2");
        await t.Station("S1").StartAsync("admin");
        await t.Station("S2").StartAsync("admin");
        t.Scan("S1", "AB1001");
        t.Scan("S1", "AB1002");
        // @RETURN puts S2 into return mode, so CD1003 and CD1004 start as returns. The F5 that
        // follows undoes CD1004.
        t.Scan("S2", "@RETURN");
        t.Scan("S2", "CD1003");
        t.Scan("S2", "CD1004");
        t.Press("S2", VirtualKey.F5);
        t.Press("S1", VirtualKey.F3);
        var index = t.Host.Index;

        // Without Partial, the leading space and lower case still find AB1001 alone, and not
        // AB1002.
        Assert.Equal(["AB1001"], index.Search(new PackageQuery { Code = " ab1001" }).Select(p => p.Code));
        // Started[1] is AB1002, the second package started in the scan order above.
        index.SetHold(t.Started[1].Id, true, "claim");
        Assert.Equal(["AB1002"], index.Search(new PackageQuery { HeldOnly = true }).Select(p => p.Code));
        // Newest comes first, and the undone CD1004 is still found by search.
        Assert.Equal(["CD1004", "CD1003"], index.Search(new PackageQuery { Mode = PackageMode.Return }).Select(p => p.Code));

        var day = index.GetPackagesStartedBetween(T0.AddHours(-1), T0.AddHours(1));
        // S2 counts one return because CD1004 was undone. S1's two packs are AB1001, finished by
        // the next scan, and AB1002, finished by F3.
        Assert.Equal([("S1", 2, 0), ("S2", 0, 1)],
            ReportService.Summarize(day).Select(s => (s.StationId, s.Packs, s.Returns)));
        var csv = Path.Combine(Path.GetTempPath(), "pe-report-" + Guid.NewGuid().ToString("N") + ".csv");
        try
        {
            ReportService.WriteCsv(csv, day);
            var lines = File.ReadAllLines(csv);
            // The four packages started in the hour give a header line and one row each.
            Assert.Equal(5, lines.Length);
            // The held package's row carries Yes.
            Assert.Contains(lines, l => l.Contains(",AB1002,") && l.Contains(",Yes,"));
        }
        finally { File.Delete(csv); }
    }

    [Fact]
    public void Search_MatchesPartly_TakingLikeCharactersLiterally_AndAppliesDateStationAndWarningFilters()
    {
        var dir = Path.Combine(Path.GetTempPath(), "pe-search-" + Guid.NewGuid().ToString("N"));
        try
        {
            using var index = new EvidenceIndex(Path.Combine(dir, "evidence.db"));
            PackageSession Add(string station, string code, PackageMode mode, int minutes, string? warnings = null) =>
                index.StartPackage(station, code, null, mode, T0.AddMinutes(minutes), "operator", CodeOrigin.Scanner, warnings);
            Add("S1", "A_1", PackageMode.Pack, 0);
            Add("S1", "AB1", PackageMode.Pack, 60);
            // This code holds a percent sign and a trailing backslash, so it can check that both
            // are matched literally.
            Add("S2", "XA%1\\", PackageMode.Return, 120, "warned");
            index.FinishPackage(Add("S2", "ZZ9", PackageMode.Pack, 180).Id, T0.AddMinutes(200), PackageState.Interrupted, FinishReason.Recovery);

            // The codes are sorted ordinally, so the checks do not depend on the order Search
            // returns.
            string Codes(PackageQuery q) => string.Join(" ", index.Search(q).Select(p => p.Code).Order(StringComparer.Ordinal));
            // The underscore matches only a real underscore, not any single character as it would
            // in a SQL LIKE pattern.
            Assert.Equal("A_1", Codes(new() { Code = "_", Partial = true }));
            Assert.Equal("XA%1\\", Codes(new() { Code = "%", Partial = true }));
            Assert.Equal("XA%1\\", Codes(new() { Code = "1\\", Partial = true }));
            // A partial match ignores case: "a" finds every code with an A, but not ZZ9.
            Assert.Equal("AB1 A_1 XA%1\\", Codes(new() { Code = "a", Partial = true }));
            // The range includes the package at 60 minutes and leaves out the one at 180, so the
            // lower bound is inclusive and the upper bound exclusive.
            Assert.Equal("AB1 XA%1\\", Codes(new() { FromUtc = T0.AddMinutes(60), ToUtc = T0.AddMinutes(180) }));
            Assert.Equal("XA%1\\ ZZ9", Codes(new() { StationId = "S2" }));
            // ZZ9 was added without warning text yet is matched, so this filter also takes in its
            // interrupted finish.
            Assert.Equal("XA%1\\ ZZ9", Codes(new() { WarningsOnly = true }));
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void Report_LeavesUndonePackagesOut_AndTheCsvQuotesAndDefusesFormulas()
    {
        // Every session starts at T0 and ends the given number of seconds later, which sets the
        // length the average is taken from.
        PackageSession P(string station, string code, PackageMode mode, PackageState state, int seconds,
            string? market = null, string? op = null, string? warnings = null) =>
            new(0, station, code, market, mode, 1, T0, T0.AddSeconds(seconds), state, FinishReason.Finish,
                op, CodeOrigin.Scanner, false, null, warnings);
        var packages = new[]
        {
            P("S1", "=1+2", PackageMode.Pack, PackageState.Finished, 10, "Shop, \"EU\"", "@op", "w"),
            P("S1", "-5,6", PackageMode.Pack, PackageState.Interrupted, 30),
            P("S1", "AB3", PackageMode.Return, PackageState.Finished, 99),
            P("S1", "UNDONE", PackageMode.Pack, PackageState.Undone, 500),
        };

        var s = Assert.Single(ReportService.Summarize(packages));
        // Worked through: there are two packs, =1+2 (finished) and -5,6 (interrupted), and UNDONE
        // is left out. There is one return, one package with warnings and one interrupted. The
        // average is (10 + 30) / 2 = 20 s, so neither the 99 s return nor the 500 s undone package
        // enters it.
        Assert.Equal((2, 1, 1, 1, TimeSpan.FromSeconds(20)), (s.Packs, s.Returns, s.WithWarnings, s.Interrupted, s.AverageLength));

        var csv = Path.Combine(Path.GetTempPath(), "pe-csv-" + Guid.NewGuid().ToString("N") + ".csv");
        try
        {
            ReportService.WriteCsv(csv, packages);
            // The file begins with the UTF-8 byte order mark.
            Assert.Equal(Encoding.UTF8.Preamble.ToArray(), File.ReadAllBytes(csv)[..3]);
            var lines = File.ReadAllLines(csv);
            // A leading = gets an apostrophe before it. A field holding a comma and quotes is
            // quoted, with its inner quotes doubled.
            Assert.Contains(",'=1+2,\"Shop, \"\"EU\"\"\",", lines[1]);
            Assert.Contains(",'@op,", lines[1]);
            // A leading minus is defused too, and the comma makes the field quoted as well.
            Assert.Contains(",\"'-5,6\",", lines[2]);
        }
        finally { File.Delete(csv); }
    }
}
