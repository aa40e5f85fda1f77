/*
 * Tests the station workflow by driving StationController objects through StationTestHost with
 * scans and function keys. The workflow covers starting and stopping with confirmation, packages
 * started and finished by scans, marketplace rules, refused and ignored codes, undo, return mode,
 * holds, duplicate-code warnings, capturing a scan for search, and saving setup. Results are read
 * back from the index (packages, scans, audit) and from the message keys each station raised.
 * FfmpegPath names no program, so every station is not recording and raises warn.notRecording.
 */
using PackingEvidence.Core.Config;
using PackingEvidence.Core.Input;
using PackingEvidence.Core.Localization;
using PackingEvidence.Core.Model;
using PackingEvidence.Core.Stations;

namespace PackingEvidence.Core.Tests;

public sealed class StationWorkflowTests
{
    /// <summary>
    /// This is midnight of the host clock's day, so Day to Day + 1 covers every scan.
    /// </summary>
    private static readonly DateTimeOffset Day = new(2026, 3, 2, 0, 0, 0, TimeSpan.Zero);

    private static async Task<StationTestHost> Running(params string[] ids)
    {
        var t = await StationTestHost.StartAsync(ids);
        foreach (var id in ids) await t.Station(id).StartAsync("admin");
        return t;
    }

    /// <summary>
    /// Started holds the sessions as they were raised at start, so the package is read again from
    /// the index to see its later state.
    /// </summary>
    private static PackageSession Get(StationTestHost t, PackageSession p) => t.Host.Index.GetPackage(p.Id)!;

    private static string[] Audit(StationTestHost t, PackageSession p) =>
        t.Host.Index.GetAudit(p.Id).Select(a => a.Action).ToArray();

    [Fact]
    public async Task StartAndStop_OperatorStopIsConfirmed_AdminStopIsImmediate_AndDesiredRecordingIsSaved()
    {
        await using var t = await StationTestHost.StartAsync("S1", "S2");
        var s = t.Station("S1");
        // F1 starts the station, and its wish to record is saved to the settings file at once.
        t.Press("S1", VirtualKey.F1);
        Assert.Equal(StationState.Idle, s.State);
        Assert.True(AppConfig.Load(t.SettingsPath).Stations[0].DesiredRecording);
        t.Scan("S1", "PKG-0001");

        // F2 only asks for confirmation, and Escape cancels it while the package stays open.
        t.Press("S1", VirtualKey.F2);
        Assert.True(s.StopConfirmationPending);
        t.Press("S1", VirtualKey.Escape);
        Assert.False(s.StopConfirmationPending);
        Assert.Equal(StationState.Packing, s.State);

        t.Scan("S1", "@STOP");
        // A Return 20 ms after the scanned @STOP does not confirm the stop. Only the Return a
        // second later does.
        t.Press("S1", VirtualKey.Return, afterMs: 20);
        Assert.True(s.StopConfirmationPending);
        t.Press("S1", VirtualKey.Return);
        Assert.Equal(StationState.Stopped, s.State);
        Assert.Equal((PackageState.Finished, FinishReason.Stop), (Get(t, t.Started[0]).State, Get(t, t.Started[0]).FinishReason));
        Assert.False(AppConfig.Load(t.SettingsPath).Stations[0].DesiredRecording);
        // warn.notRecording comes with the package start because no ffmpeg can run.
        Assert.Equal(["msg.started", "msg.packageStarted", "warn.notRecording", "msg.confirmStop", "msg.stopCancelled", "msg.confirmStop"],
            t.Keys("S1").Take(6));

        await t.Station("S2").StartAsync("admin");
        t.Scan("S2", "PKG-0002");
        // An admin stop through RequestStopAsync with true ends the station at once, with no
        // confirmation step.
        await t.Station("S2").RequestStopAsync(true, "admin");
        Assert.Equal(StationState.Stopped, t.Station("S2").State);
        Assert.False(t.Station("S2").StopConfirmationPending);
        Assert.Equal(FinishReason.Stop, Get(t, t.Started[1]).FinishReason);
        Assert.Equal(["PackageStart", "PackageFinish"], Audit(t, t.Started[1]));
    }

    [Fact]
    public async Task ScannedCodes_StartPackages_TheNextCodeFinishesOne_FinishEndsIt()
    {
        await using var t = await Running("S1");
        // Worked through for AB1001 on S1: the first rule is for S2, and the case-sensitive ^ab
        // does not match "AB". The S1 rule matches regardless of case and gives Shop. The later ^A
        // rule would also match, so the first matching rule wins. ZZ2002 matches none and gets no
        // marketplace.
        t.Host.Config.MarketplaceRules =
        [
            new() { StationId = "S2", Pattern = "^AB", Marketplace = "OtherStation" },
            new() { Pattern = "^ab", CaseSensitive = true, Marketplace = "CaseSensitive" },
            new() { StationId = "S1", Pattern = "^ab", Marketplace = "Shop" },
            new() { Pattern = "^A", Marketplace = "Later" },
        ];
        t.Scan("S1", "AB1001");
        t.Scan("S1", "ZZ2002");
        Assert.Equal(StationState.Packing, t.Station("S1").State);
        Assert.Equal("ZZ2002", t.Station("S1").ActivePackage!.Code);
        t.Press("S1", VirtualKey.F3);

        var (a, b) = (Get(t, t.Started[0]), Get(t, t.Started[1]));
        Assert.Equal(("Shop", PackageMode.Pack, CodeOrigin.Scanner), (a.Marketplace, a.Mode, a.Origin));
        Assert.Null(b.Marketplace);
        // The first package ends at the second one's start, with NextScan as its reason.
        Assert.Equal((PackageState.Finished, FinishReason.NextScan, b.StartUtc), (a.State, a.FinishReason, a.EndUtc!.Value));
        Assert.Equal((PackageState.Finished, FinishReason.Finish), (b.State, b.FinishReason));
        Assert.Equal(StationState.Idle, t.Station("S1").State);
        Assert.Null(t.Station("S1").ActivePackage);
        // Each scan the station started a package from is linked to that package, in scan order.
        Assert.Equal([a.Id, b.Id], t.Host.Index.GetScans("S1", Day, Day.AddDays(1))
            .Where(s => s.Decision == ScanDecision.Started).Select(s => s.PackageId!.Value));
        Assert.Equal(["PackageStart", "PackageFinish"], Audit(t, a));
        Assert.Contains(t.Messages, m => m.Message is { Level: MessageLevel.Success, Message.Key: "msg.finished" });
    }

    [Fact]
    public async Task RefusedTypedCodeAndStoppedScan_StartNothing_AndTellTheOperatorWhy()
    {
        await using var t = await StationTestHost.StartAsync("S1");
        // Scanned while the station is stopped, this code is logged as Ignored and starts nothing.
        t.Scan("S1", "AB1001");
        await t.Station("S1").StartAsync("admin");
        // After F4, X1 is logged with Manual origin and refused.
        t.Press("S1", VirtualKey.F4);
        t.Scan("S1", "X1");

        Assert.Empty(t.Started);
        Assert.Equal(StationState.Idle, t.Station("S1").State);
        Assert.Equal([(ScanDecision.Ignored, "AB1001", CodeOrigin.Scanner), (ScanDecision.Refused, "X1", CodeOrigin.Manual)],
            t.Host.Index.GetScans("S1", Day, Day.AddDays(1)).Select(s => (s.Decision, s.RawValue, s.Origin)));
        var errors = t.Messages.Select(m => m.Message).Where(m => m.Level == MessageLevel.Error).ToList();
        Assert.Equal(["msg.stoppedScan", "msg.refused"], errors.Select(m => m.Message.Key));
        // The error text names the code and F1, the key that starts the station.
        Assert.Equal(L.T("msg.stoppedScan", "AB1001", "F1"), errors[0].Text);
    }

    [Fact]
    public async Task Undo_UndoesThePackageJustStarted_AndReopensTheOneItsScanFinished()
    {
        await using var t = await Running("S1");
        t.Scan("S1", "AB1001");
        t.Scan("S1", "AB1002");
        t.Press("S1", VirtualKey.F5);

        var (a, b) = (Get(t, t.Started[0]), Get(t, t.Started[1]));
        // Undo marks the package just started as Undone. It then reopens the one its scan
        // finished, as Active with no end time or finish reason.
        Assert.Equal((PackageState.Undone, FinishReason.Undo), (b.State, b.FinishReason));
        Assert.Equal((PackageState.Active, FinishReason.None, (DateTimeOffset?)null), (a.State, a.FinishReason, a.EndUtc));
        Assert.Equal(a.Id, t.Station("S1").ActivePackage!.Id);
        Assert.Equal(StationState.Packing, t.Station("S1").State);
        Assert.Equal(["PackageStart", "PackageFinish", "Reopen"], Audit(t, a));

        // A second F5 finds nothing to undo and leaves the reopened package active.
        t.Press("S1", VirtualKey.F5);
        Assert.Equal(PackageState.Active, Get(t, a).State);
        Assert.Equal(["msg.undoneReopened", "msg.nothingToUndo"], t.Keys("S1")[^2..]);
    }

    [Fact]
    public async Task ReturnMode_MakesThePackagesStartedWhileOnReturns()
    {
        await using var t = await Running("S1");
        t.Scan("S1", "@RETURN");
        t.Scan("S1", "AB1001");
        // After F6 the next package starts in Pack mode again.
        t.Press("S1", VirtualKey.F6);
        t.Scan("S1", "AB1002");
        Assert.Equal([PackageMode.Return, PackageMode.Pack], t.Started.Select(p => p.Mode));
        Assert.Equal(["msg.returnOn", "msg.returnStarted"], t.Keys("S1")[1..3]);
    }

    [Fact]
    public async Task Hold_TogglesTheOpenPackage_ThenTheLastOne_WithAudit()
    {
        await using var t = await Running("S1");
        t.Scan("S1", "AB1001");
        t.Press("S1", VirtualKey.F7);
        Assert.True(t.Station("S1").ActivePackage!.Held);
        t.Press("S1", VirtualKey.F7);
        t.Press("S1", VirtualKey.F3);
        // With no package open, F7 puts the hold on the last finished package.
        t.Press("S1", VirtualKey.F7);

        Assert.True(Get(t, t.Started[0]).Held);
        Assert.Equal(["PackageStart", "Hold", "ReleaseHold", "PackageFinish", "Hold"], Audit(t, t.Started[0]));
        Assert.Equal(["msg.held", "msg.holdReleased", "msg.finished", "msg.held"], t.Keys("S1")[^4..]);
    }

    [Fact]
    public async Task Warnings_PackedBefore_OpenOnAnotherStation_AndNotRecording_AreStoredInEnglish()
    {
        await using var t = await Running("S1", "S2");
        t.Scan("S1", "AB1001");
        t.Press("S1", VirtualKey.F3);
        t.Scan("S1", "ab1001 ");
        t.Scan("S2", "AB1001");

        // Warnings are stored with the English texts whatever the display language.
        string packed = L.En("warn.packedBefore", 1, "S1"), off = L.En("warn.notRecording");
        Assert.Equal(off, Get(t, t.Started[0]).Warnings);
        // Worked through: the re-scan "ab1001 " matches the finished AB1001 once on S1. When S2
        // later opens the same code, the still-open S1 package gains openElsewhere naming S2,
        // after its own two warnings.
        Assert.Equal($"{packed}; {off}; {L.En("warn.openElsewhere", "S2")}", Get(t, t.Started[1]).Warnings);
        // S2's package counts one earlier pack at S1. The open S1 package is reported as open
        // elsewhere, not as packed before, and that warning comes ahead of notRecording.
        Assert.Equal($"{packed}; {L.En("warn.openElsewhere", "S1")}; {off}", Get(t, t.Started[2]).Warnings);
        Assert.Equal(["warn.packedBefore", "warn.openElsewhere", "warn.notRecording"], t.Messages
            .Where(m => m.Station == "S2" && m.Message.Level == MessageLevel.Warning).Select(m => m.Message.Message.Key));
    }

    [Fact]
    public async Task ScanToSearch_CapturesTheNextScan_AndStartsNoPackage()
    {
        await using var t = await Running("S1");
        string? captured = null;
        // The capture takes only the next scan. The scan after it starts a package as usual.
        t.Host.Router.CaptureNextScan = code => captured = code;
        t.Scan("S1", "AB1001");
        Assert.Equal("AB1001", captured);
        Assert.Empty(t.Started);
        t.Scan("S1", "AB1002");
        Assert.Equal(["AB1002"], t.Started.Select(p => p.Code));
    }

    [Fact]
    public async Task SetupSave_IsRefusedWhileRecording_ThenRebuildsStationsAndBindings()
    {
        await using var t = await Running("S1");
        var edited = t.Host.CloneConfig();
        edited.Stations[0].InputDevices = ["dev-new"];
        edited.AcceptCodePattern = "^Z";
        // Applying the config is refused while S1 is running, and the old binding and pattern stay
        // in force.
        await Assert.ThrowsAsync<InvalidOperationException>(() => t.Host.ApplyConfigAsync(edited));
        Assert.True(t.Host.Router.IsBound("dev-S1"));
        Assert.NotEqual("^Z", t.Host.Config.AcceptCodePattern);

        await t.Station("S1").RequestStopAsync(true, "admin");
        await t.Host.ApplyConfigAsync(edited);
        Assert.Equal("^Z", AppConfig.Load(t.SettingsPath).AcceptCodePattern);
        // The clone was taken while recording; the stop since then is what is saved.
        Assert.False(AppConfig.Load(t.SettingsPath).Stations[0].DesiredRecording);
        // After the apply, the old device is unbound and the stations use the edited devices.
        Assert.False(t.Host.Router.IsBound("dev-S1"));
        await t.Station("S1").StartAsync("admin");
        t.Scan("S1", "AB1001", device: "dev-new");
        // On the new device AB1001 fails the ^Z accept pattern and starts nothing, while ZB1001
        // starts a package.
        t.Scan("S1", "ZB1001", device: "dev-new");
        Assert.Equal(["ZB1001"], t.Started.Select(p => p.Code));
    }
}
