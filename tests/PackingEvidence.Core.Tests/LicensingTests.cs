/*
 * Runs LicenseService and LicenseCode with TestKeys, a random PC ID and a TestClock moved by hand.
 * A release signed for a build ten days before T0 gives a fresh install a 14-day trial. The tests
 * cover redeeming codes for this PC and refusing other codes, a clock set back, a deleted
 * license.json, a tampered stamp, a development AppHost, and how code text is encoded and read
 * back. Each test gets its own temporary folder, and Dispose deletes it.
 */
using System.Security.Cryptography;
using PackingEvidence.Core.Licensing;
using PackingEvidence.Core.Localization;
using PackingEvidence.Core.Model;
using PackingEvidence.Core.Updates;

namespace PackingEvidence.Core.Tests;

public sealed class LicensingTests : IDisposable
{
    static readonly DateTimeOffset T0 = new(2030, 1, 10, 9, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets a folder of its own.
    /// </summary>
    readonly string _dir = Path.Combine(Path.GetTempPath(), "pe-" + Guid.NewGuid().ToString("N"));
    readonly TestKeys _keys = new();
    readonly byte[] _pc = RandomNumberGenerator.GetBytes(LicenseCode.PcIdBytes);
    readonly TestClock _clock = new(T0);


    /// <summary>
    /// The stamp is signed with the secret key; its 14 matches the trial length seen in the first
    /// test.
    /// </summary>
    ReleaseLicense Release() =>
        ReleaseLicense.Create(_keys.Secret, new BuildStamp("b1", T0.AddDays(-10).ToUnixTimeSeconds(), 14, "1.0.0"));

    /// <summary>
    /// Every call builds a new service on the same data and marks folders, so a later instance sees
    /// what an earlier one saved.
    /// </summary>
    LicenseService Service(ReleaseLicense? release = null) =>
        new(Path.Combine(_dir, "data"), _clock, release ?? Release(), _keys.Public, _pc, Path.Combine(_dir, "marks"));

    public void Dispose() { if (Directory.Exists(_dir)) Directory.Delete(_dir, true); }

    [Fact]
    public void FreshInstallIsOnTrial_UntilItRunsOutAndLocks()
    {
        var fresh = Service().Status();
        Assert.Equal((LicenseState.Ok, true, 14, false), (fresh.State, fresh.Trial, fresh.DaysLeft, fresh.Locked));

        // On day 14 the trial has run out: the state is Expired and the service locks.
        _clock.UtcNow = T0.AddDays(14);
        var ended = Service().Status();
        Assert.Equal((LicenseState.Expired, true, true), (ended.State, ended.Trial, ended.Locked));
    }

    [Fact]
    public void ACodeForThisPc_ExtendsOrMakesForever_AndUnlocks()
    {
        var service = Service();
        // The first Status call begins the trial at T0; at day 20 it has ended and locks.
        service.Status();
        _clock.UtcNow = T0.AddDays(20);
        Assert.True(service.Status().Locked);

        // The code is made from the PC ID the user sends, as the licence maker reads it.
        var pc = LicenseCode.ParsePcId(service.PcId);
        var until = T0.AddDays(50);
        // The code ends at T0 + 50 and the clock reads T0 + 20, so 30 days are left.
        var extended = service.Redeem(LicenseCode.Make(_keys.Secret, pc, until));
        Assert.Equal((LicenseState.Ok, false, until, 30, false),
            (extended.State, extended.Trial, extended.ExpiresAt, extended.DaysLeft, extended.Locked));

        // A null end date makes a code that never ends; lower case with spaces in place of dashes
        // is still read.
        var forever = service.Redeem(LicenseCode.Make(_keys.Secret, pc, null).ToLowerInvariant().Replace('-', ' '));
        Assert.Equal((LicenseState.Ok, true, false), (forever.State, forever.Forever, forever.Locked));
        // A new service reads both redeemed codes back from disk.
        Assert.Equal(2, Service().SavedCodes.Count);
    }

    [Fact]
    public void CodesForAnotherPc_Mangled_OrEnded_AreRefusedAndNotSaved()
    {
        var service = Service();
        var code = LicenseCode.Make(_keys.Secret, _pc, T0.AddDays(30));
        var ended = T0.AddDays(-1);
        // The three codes are for another PC, cut short by six characters, and ended a day before
        // T0; the ended message shows the end in local time.
        foreach (var (text, message) in new[]
        {
            (LicenseCode.Make(_keys.Secret, RandomNumberGenerator.GetBytes(LicenseCode.PcIdBytes), T0.AddDays(30)), L.T("license.err.otherPc")),
            (code[..^6], L.T("license.err.incomplete")),
            (LicenseCode.Make(_keys.Secret, _pc, ended), L.T("license.err.ended", LicenseService.Local(ended))),
        })
            Assert.Equal(message, Assert.Throws<LicenseException>(() => service.Redeem(text)).Message);

        Assert.Empty(service.SavedCodes);
        Assert.Equal(LicenseState.Ok, service.Status().State);
    }

    [Fact]
    public void ClockSetBackPastTheSlack_GivesClock()
    {
        var service = Service();
        service.Status();
        // One day back is within the slack and stays Ok; three days back gives Clock and locks.
        _clock.UtcNow = T0.AddDays(-1);
        Assert.Equal(LicenseState.Ok, service.Status().State);

        _clock.UtcNow = T0.AddDays(-3);
        var status = service.Status();
        Assert.Equal((LicenseState.Clock, true), (status.State, status.Locked));
    }

    [Fact]
    public void DeletingLicenseJson_DoesNotRestartTheTrial()
    {
        Service().Status();
        File.Delete(Path.Combine(_dir, "data", "license.json"));
        _clock.UtcNow = T0.AddDays(5);
        // 9 is 14 minus 5: the trial start is still known after license.json is deleted.
        Assert.Equal(9, Service().Status().DaysLeft);
    }

    [Fact]
    public void DamagedStamp_GivesDamaged()
    {
        var release = Release();
        // The stamp text is altered but its signature is not, which gives Damaged.
        var status = Service(release with { StampJson = release.StampJson.Replace("\"b1\"", "\"b2\"") }).Status();
        Assert.Equal((LicenseState.Damaged, true), (status.State, status.Locked));
    }

    [Fact]
    public async Task DevelopmentBuild_ShowsDev_RefusesCodes_AndDoesNotUpdate()
    {
        // A host built only from a settings path reports Dev here, refuses even a valid forever
        // code and has updates Disabled.
        await using var host = new AppHost(Path.Combine(_dir, "settings.json"));
        Assert.Equal((LicenseState.Dev, false), (host.License.Status().State, host.License.Status().Locked));
        var code = LicenseCode.Make(_keys.Secret, LicenseCode.ParsePcId(host.License.PcId), null);
        Assert.Equal(L.T("license.err.dev"), Assert.Throws<LicenseException>(() => host.License.Redeem(code)).Message);
        Assert.Equal(UpdateState.Disabled, host.Updates.State);
    }

    [Fact]
    public void CodeText_KeepsLeadingZeros_ReadsMisreadLettersAndSpacing_RefusesForeignCharacters()
    {
        // Ten bytes are 80 bits, which come out as 16 characters of 5 bits each; the 16 leading
        // zero bits fill the first three characters.
        byte[] data = [0, 0, 0x12, 0x34, 0x56, 0x78, 0x9A, 0xBC, 0xDE, 0xF0];
        var text = LicenseCode.Encode(data);
        Assert.Equal(16, text.Length);
        Assert.StartsWith("000", text);

        var typed = " " + string.Join(" - ", LicenseCode.Group(text).Split('-')).Replace('0', 'o').Replace('1', 'I').ToLowerInvariant();
        Assert.Equal(data, LicenseCode.Decode(typed));
        Assert.Equal(data, LicenseCode.Decode(text.Replace('1', 'L')));
        // U is not a code character, so the text is refused.
        Assert.Equal(L.T("license.err.notCode"), Assert.Throws<LicenseException>(() => LicenseCode.Decode(text[..^1] + "U")).Message);
    }
}
