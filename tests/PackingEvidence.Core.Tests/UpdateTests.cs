/*
 * Tests UpdateService against an in-memory HttpMessageHandler that answers by request path alone,
 * serving a signed manifest and the zip that manifest points to. Each test gets a temp folder, a
 * fresh key pair and a zip holding app/ExeName, and Dispose removes the folder. The tests cover
 * staging a newer verified release, refusing a bad signature, size or hash, keeping an already
 * staged build, reporting Current when nothing newer is published, turning away a second
 * concurrent check, and the ordering of version strings. A service built afresh on the same folder
 * with no release published shows what it finds already staged on disk.
 */
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using PackingEvidence.Core.Updates;

namespace PackingEvidence.Core.Tests;

public sealed class UpdateTests : IDisposable
{
    readonly string _dir = Path.Combine(Path.GetTempPath(), "pe-" + Guid.NewGuid().ToString("N"));
    readonly TestKeys _keys = new();
    readonly byte[] _zip = Zip();

    /// <summary>
    /// Requests are routed by their absolute path only, so the method and host play no part.
    /// </summary>
    sealed class Server(Func<string, Task<HttpResponseMessage>> serve) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
            => serve(request.RequestUri!.AbsolutePath);
    }

    static byte[] Zip()
    {
        var stream = new MemoryStream();
        // leaveOpen keeps the stream usable after the archive is disposed. Disposing the archive
        // finishes the zip, which is why ToArray comes after the using blocks.
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true))
        using (var exe = new StreamWriter(zip.CreateEntry("app/" + UpdateService.ExeName).Open()))
            exe.Write("new build");
        return stream.ToArray();
    }

    UpdateManifest Manifest(string version = "1.1.0") =>
        new(version, "stable", "pe.zip", "/files/pe.zip", _zip.Length, Convert.ToHexStringLower(SHA256.HashData(_zip)), "2030-01-01");

    static Task<HttpResponseMessage> Reply(HttpStatusCode code, HttpContent? content = null) =>
        Task.FromResult(new HttpResponseMessage(code) { Content = content ?? new ByteArrayContent([]) });

    /// <summary>A server publishing one release: its signed manifest and the zip at its path.</summary>
    UpdateService Service(UpdateManifest? manifest, byte[]? secret = null) => Service(path =>
        manifest != null && path == "/v1/latest/stable" ? Reply(HttpStatusCode.OK, new StringContent(manifest.Sign(secret ?? _keys.Secret)))
        : manifest != null && path == manifest.Path ? Reply(HttpStatusCode.OK, new ByteArrayContent(_zip))
        : Reply(HttpStatusCode.NotFound));

    UpdateService Service(Func<string, Task<HttpResponseMessage>> serve) =>
        new(_dir, "1.0.0", _ => { }, new Server(serve), new Uri("http://updates.test/"), _keys.Public);

    public void Dispose() { if (Directory.Exists(_dir)) Directory.Delete(_dir, true); }

    [Fact]
    public async Task NewerSignedRelease_IsDownloadedCheckedAndStaged_AndFoundReadyAgain()
    {
        using var service = Service(Manifest());
        Assert.True(await service.CheckNowAsync());
        Assert.Equal((UpdateState.Ready, "1.1.0"), (service.State, service.NewVersion));
        Assert.True(File.Exists(Path.Combine(service.ReadyFolder!, UpdateService.ExeName)));

        // With nothing published, the new instance finds the staged build on disk and reports it
        // Ready.
        using var restarted = Service(manifest: null);
        Assert.Equal((UpdateState.Ready, "1.1.0", service.ReadyFolder), (restarted.State, restarted.NewVersion, restarted.ReadyFolder));
    }

    [Theory]
    [InlineData("signature")]
    [InlineData("size")]
    [InlineData("hash")]
    public async Task BadSignatureSizeOrHash_StagesNothing(string fault)
    {
        var manifest = Manifest();
        // Each case spoils one check: a signature from a key the service does not trust, a size
        // one byte short, or a hash of all zeros.
        using var service = fault switch
        {
            "signature" => Service(manifest, new TestKeys().Secret),
            "size" => Service(manifest with { Size = manifest.Size - 1 }),
            _ => Service(manifest with { Sha256 = new string('0', 64) }),
        };
        Assert.False(await service.CheckNowAsync());
        Assert.Equal((UpdateState.Failed, null), (service.State, service.ReadyFolder));
        // Neither a zip file, including partial ones matched by *.zip*, nor any folder may be left
        // behind.
        Assert.Empty(Directory.Exists(_dir) ? Directory.GetFileSystemEntries(_dir, "*.zip*").Concat(Directory.GetDirectories(_dir)) : []);
        using var restarted = Service(manifest: null);
        Assert.NotEqual(UpdateState.Ready, restarted.State);
    }

    [Fact]
    public async Task AStagedBuild_StaysReady_AfterANewerDownloadFails()
    {
        using (var staged = Service(Manifest())) Assert.True(await staged.CheckNowAsync());
        // The newer 1.2.0 fails its hash, and the 1.1.0 staged earlier must stay Ready.
        using var service = Service(Manifest("1.2.0") with { Sha256 = new string('0', 64) });
        Assert.False(await service.CheckNowAsync());
        Assert.Equal((UpdateState.Ready, "1.1.0"), (service.State, service.NewVersion));
        Assert.True(File.Exists(Path.Combine(service.ReadyFolder!, UpdateService.ExeName)));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("1.0.0")]
    public async Task MissingOrNotNewerRelease_IsCurrent(string? published)
    {
        // Null publishes nothing (404), and 1.0.0 equals the running version, so neither counts as
        // newer.
        using var service = Service(published == null ? null : Manifest(published));
        Assert.False(await service.CheckNowAsync());
        Assert.Equal((UpdateState.Current, null), (service.State, service.ReadyFolder));
        // A check that finds nothing newer writes nothing to disk.
        Assert.False(Directory.Exists(_dir));
    }

    [Fact]
    public async Task ASecondCheckWhileOneRuns_ReturnsFalse()
    {
        var asked = new TaskCompletionSource();
        var answer = new TaskCompletionSource<HttpResponseMessage>();
        using var service = Service(_ => { asked.TrySetResult(); return answer.Task; });
        var first = service.CheckNowAsync();
        // The first check is now blocked on the response that this test releases later.
        await asked.Task.WaitAsync(TimeSpan.FromSeconds(30));

        // The second check must return false at once while the first is still running, and the
        // timeout keeps a hang from stalling the test.
        Assert.False(await service.CheckNowAsync().WaitAsync(TimeSpan.FromSeconds(30)));
        answer.SetResult(new HttpResponseMessage(HttpStatusCode.NotFound));
        Assert.False(await first);
        Assert.Equal(UpdateState.Current, service.State);
    }

    /// <summary>
    /// A pre-release sorts below its release, and dev.7 below dev.10 because the numbers compare as
    /// numbers. A missing patch counts as 0. A leading v and a +build suffix are ignored, so 1.10
    /// is above 1.9.9.
    /// </summary>
    [Theory]
    [InlineData("1.2.0-dev.7", "1.2.0", -1)]
    [InlineData("1.2.0-dev.7", "1.2.0-dev.10", -1)]
    [InlineData("1.3.0-dev.1", "1.2.0", 1)]
    [InlineData("1.2", "1.2.0", 0)]
    [InlineData("v1.10+abc123", "1.9.9", 1)]
    public void ReleaseVersions_Order(string a, string b, int sign) =>
        Assert.Equal(sign, Math.Sign(ReleaseVersion.Compare(a, b)));
}
