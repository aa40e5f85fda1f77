/*
 * Polls a signed update manifest, downloads the release archive it names, checks its size and
 * SHA-256, and extracts it into a folder named after the version, with a ready marker beside the
 * program. Start drives CheckNowAsync on a timer, and a semaphore tried with zero wait makes an
 * overlapping check return false at once rather than queue. State, NewVersion, ReadyFolder and
 * Error are the shared outputs, and Changed lets a UI follow them. On construction FindReady
 * adopts a build staged by an earlier run, and RemoveOthers tries to delete every other version
 * folder except ones holding a failure marker.
 */
namespace PackingEvidence.Core.Updates;

using System.IO.Compression;
using System.Net;
using System.Text.Json;
using PackingEvidence.Core.Licensing;

// Checks, downloads and stages updates from the update server, without ever blocking the operator.
//
// Whatever can fail is swallowed: offline, a captive portal, or a server that sends back something
// other than the JSON we asked for. When that happens the current version keeps running and the
// next check tries a few hours later.
public sealed class UpdateService : IDisposable
{
    public static readonly Uri DefaultServer = new("https://packing.example/");

    public const string ExeName = "PackingEvidence.exe";
    /// <summary>
    /// Written into an extracted version folder once its program is found; FindReady requires it
    /// before adopting that folder.
    /// </summary>
    public const string ReadyMarker = "ready.json";
    /// <summary>
    /// Appended to at the update root after a failed check; a version folder containing a file by
    /// this name is skipped by FindReady and left alone by RemoveOthers.
    /// </summary>
    public const string FailedMarker = "failed.txt";

    private static readonly TimeSpan FirstCheck = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan CheckEvery = TimeSpan.FromHours(6);

    private readonly string _folder;
    private readonly Action<string> _log;
    private readonly HttpClient _http;
    private readonly Uri _server;
    private readonly byte[] _publicKey;
    private Timer? _timer;
    /// <summary>
    /// Single permit: CheckNowAsync takes it without waiting, so at most one check runs at a time.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public UpdateService(
        string folder,
        string? currentVersion,
        Action<string> log,
        HttpMessageHandler? handler = null,
        Uri? server = null,
        byte[]? publicKey = null)
    {
        _folder = folder;
        CurrentVersion = currentVersion;
        _log = log;
        _http = handler == null ? new HttpClient() : new HttpClient(handler);
        // A long timeout because the same client streams the whole release archive.
        _http.Timeout = TimeSpan.FromMinutes(30);
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("PackingEvidence/" + (currentVersion ?? "source"));
        _server = server ?? DefaultServer;
        _publicKey = publicKey ?? LicenseKeys.PublicKey;

        // A null version turns updates off: State stays Disabled, Start does nothing and FindReady
        // is not run.
        State = currentVersion == null ? UpdateState.Disabled : UpdateState.Checking;
        if (currentVersion != null)
        {
            FindReady();
        }
    }

    public string? CurrentVersion { get; }
    /// <summary>
    /// Selects which latest-release endpoint GetManifestAsync asks for.
    /// </summary>
    public string Channel => ReleaseVersion.Channel(CurrentVersion ?? "");
    public UpdateState State { get; private set; }
    public string? NewVersion { get; private set; }
    public string? ReadyFolder { get; private set; }
    public string? Error { get; private set; }

    public event Action? Changed;

    // One check at start-up, then every few hours. The timer callback only kicks off a task: a
    // running check is never started a second time.
    public void Start()
    {
        if (State == UpdateState.Disabled || _timer != null)
            return;
        _timer = new Timer(
            _ =>
            {
                // The task is discarded, which is why CheckNowAsync catches everything but
                // its caller's own cancellation; an HTTP timeout counts as a failure.
                _ = CheckNowAsync();
            },
            null,
            FirstCheck,
            CheckEvery);
    }

    public async Task<bool> CheckNowAsync(CancellationToken cancel = default)
    {
        // If another check holds the gate, this call returns false immediately instead of waiting.
        if (!await _gate.WaitAsync(0))
            return false;
        try
        {
            // A staged build stays Ready while a new check runs, so the UI keeps offering it.
            Set(State == UpdateState.Ready ? UpdateState.Ready : UpdateState.Checking);
            var json = await GetManifestAsync(cancel);
            // Null means the server answered 404 for this channel, which is treated as no release
            // rather than an error.
            if (json == null)
            {
                Set(State == UpdateState.Ready ? UpdateState.Ready : UpdateState.Current);
                return false;
            }
            UpdateManifest manifest;
            try
            {
                // A null result from Verify is turned into an exception so both kinds of bad
                // manifest share the catch below.
                manifest = UpdateManifest.Verify(json, _publicKey)
                    ?? throw new InvalidDataException("the manifest is malformed or its signature does not verify");
            }
            catch (Exception e) when (e is JsonException or FormatException or InvalidDataException or InvalidOperationException)
            {
                _log("Update: the server's manifest is no good: " + e.Message);
                // A bad manifest returns here without rethrowing, so no failure marker is written
                // for it.
                Set(UpdateState.Failed);
                Error = e.Message;
                return false;
            }
            // The server names its latest release, which is this build once it is installed;
            // staging that again would offer the running version as an update.
            if (!ReleaseVersion.IsNewer(manifest.Version, CurrentVersion!))
            {
                Set(State == UpdateState.Ready ? UpdateState.Ready : UpdateState.Current);
                return false;
            }

            // Ready carries the exact same version and commit already, so that is the case where
            // there is nothing to do.
            if (State == UpdateState.Ready && NewVersion != null &&
                string.Equals(NewVersion, manifest.Version, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(ReleaseVersion.Commit(NewVersion), manifest.Commit, StringComparison.OrdinalIgnoreCase))
            {
                Set(UpdateState.Ready);
                return false;
            }
            try
            {
                Set(UpdateState.Downloading);
                ReadyFolder = await DownloadAsync(manifest, cancel);
                NewVersion = manifest.Version;
                // State is assigned directly and Changed fires once, after ReadyFolder and
                // NewVersion are both updated, so listeners never see Ready with stale fields.
                State = UpdateState.Ready;
                Changed?.Invoke();
                return true;
            }
            catch (Exception e) when (e is not OperationCanceledException || !cancel.IsCancellationRequested)
            {
                // Logs the full exception with its stack, unlike the shorter message the outer
                // catch logs after the rethrow.
                _log("Update: the download failed: " + e);
                Error = e.Message;
                // A part-written file is worse than none: the next pass must start clean.
                foreach (var part in Directory.GetFiles(_folder, "*.zip.part"))
                {
                    try
                    {
                        File.Delete(part);
                    }
                    catch (IOException)
                    {
                    }
                }
                // Rethrown so the outer handler writes the failure marker and prunes folders.
                throw;
            }
        }
        catch (Exception e) when (e is not OperationCanceledException || !cancel.IsCancellationRequested)
        {
            // Any other failure, an HTTP error or timeout included, ends here; a cancellation
            // requested through the caller's token propagates out instead.
            _log("Update: " + e.Message);
            Error = e.Message;
            Directory.CreateDirectory(_folder);
            // Each failure appends a timestamped line at the update root, so the file accumulates
            // across checks.
            File.AppendAllText(Path.Combine(_folder, FailedMarker), DateTimeOffset.UtcNow + " " + e.Message + Environment.NewLine);
            // Keeps only the previously staged version, if any; with NewVersion null, every
            // deletable version folder goes.
            RemoveOthers(NewVersion);
            // An earlier staged build survives a failed check, so the state falls back to Ready
            // rather than Failed.
            Set(ReadyFolder != null ? UpdateState.Ready : UpdateState.Failed);
            return false;
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<string?> GetManifestAsync(CancellationToken cancel)
    {
        using var response = await _http.GetAsync(new Uri(_server, "v1/latest/" + Channel), cancel);
        // 404 maps to null; any other non-success status throws through EnsureSuccessStatusCode.
        if (response.StatusCode == HttpStatusCode.NotFound)
            return null;
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync(cancel);
    }

    private async Task<string> DownloadAsync(UpdateManifest manifest, CancellationToken cancel)
    {
        Directory.CreateDirectory(_folder);
        // The .zip.part name marks an unfinished transfer, which both cleanup passes delete.
        var zip = Path.Combine(_folder, manifest.Version + ".zip.part");
        // Leading slashes are trimmed so the manifest path resolves under the server base instead
        // of replacing its path; ResponseHeadersRead streams the body rather than buffering it
        // whole.
        using (var response = await _http.GetAsync(new Uri(_server, manifest.Path.TrimStart('/')), HttpCompletionOption.ResponseHeadersRead, cancel))
        {
            response.EnsureSuccessStatusCode();
            await using Stream body = await response.Content.ReadAsStreamAsync(cancel);
            await using var file = File.Create(zip);
            using var sha = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
            var buffer = new byte[64 * 1024];
            long total = 0;
            int read;
            while ((read = await body.ReadAsync(buffer, cancel)) > 0)
            {
                // Hash and file get the same bytes in the same order, so the digest covers exactly
                // what was written.
                sha.AppendData(buffer, 0, read);
                await file.WriteAsync(buffer.AsMemory(0, read), cancel);
                total += read;
                // Stops once more bytes than declared arrive: with a size of 1000 and a server
                // sending 1200, the loop breaks after the chunk crossing 1000, and the check below
                // rejects it.
                if (total > manifest.Size)
                    break;
            }
            // Size and SHA-256 must both match; the manifest digest is lower-cased so either hex
            // case compares equal.
            if (total != manifest.Size || Convert.ToHexStringLower(sha.GetHashAndReset()) != manifest.Sha256.ToLowerInvariant())
                throw new InvalidDataException("the download of " + manifest.Version + " does not match its manifest");
        }

        // Extract under the version's own name, not into a shared folder.
        var folder = Path.Combine(_folder, manifest.Version);
        // A leftover folder of the same version is wiped so extraction does not meet existing
        // files.
        if (Directory.Exists(folder))
            Directory.Delete(folder, true);
        ZipFile.ExtractToDirectory(zip, folder);
        File.Delete(zip);

        // The program may sit in a subfolder of the archive; the first match below is taken and
        // its directory becomes ReadyFolder.
        var exe = Directory.EnumerateFiles(folder, ExeName, SearchOption.AllDirectories).FirstOrDefault()
                  ?? throw new InvalidDataException(manifest.Version + " has no " + ExeName);
        // The marker records the version and the program directory that FindReady later reads
        // back.
        File.WriteAllText(Path.Combine(folder, ReadyMarker), JsonSerializer.Serialize(new { manifest.Version, Program = Path.GetDirectoryName(exe) }));
        RemoveOthers(manifest.Version);
        return Path.GetDirectoryName(exe)!;
    }

    // Picks up the newest build an earlier run already staged, and clears out the rest.
    private void FindReady()
    {
        try
        {
            if (!Directory.Exists(_folder))
                return;
            foreach (var folder in Directory.EnumerateDirectories(_folder))
            {
                var marker = Path.Combine(folder, ReadyMarker);
                var version = Path.GetFileName(folder);
                // A folder is a candidate only with a ready marker, no failure marker, and a name
                // newer than the running version.
                if (!File.Exists(marker) || File.Exists(Path.Combine(folder, FailedMarker)) || !ReleaseVersion.IsNewer(version, CurrentVersion))
                    continue;
                // The newest candidate wins: a later-enumerated folder replaces the one already
                // adopted only if its version is newer still.
                if (NewVersion != null && !ReleaseVersion.IsNewer(version, NewVersion))
                    continue;
                using var doc = JsonDocument.Parse(File.ReadAllText(marker));
                var program = doc.RootElement.GetProperty("Program").GetString();
                // Adopted only if the recorded program directory still contains the executable.
                if (program != null && File.Exists(Path.Combine(program, ExeName)))
                {
                    NewVersion = version;
                    ReadyFolder = program;
                    State = UpdateState.Ready;
                }
            }
            // Prunes everything but the adopted version, and runs even when none was adopted.
            RemoveOthers(NewVersion);
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException or KeyNotFoundException)
        {
            // A missing Program property or an unreadable marker is logged, and the state found so
            // far is kept.
            _log("Update: could not read " + _folder + ": " + e.Message);
        }
    }

    private void RemoveOthers(string? keep)
    {
        foreach (var folder in Directory.EnumerateDirectories(_folder))
        {
            var name = Path.GetFileName(folder);
            // Folders holding a failure marker are left in place.
            if (name == keep || File.Exists(Path.Combine(folder, FailedMarker)))
                continue;
            try
            {
                Directory.Delete(folder, true);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
            }
        }
        foreach (var part in Directory.GetFiles(_folder, "*.zip.part"))
        {
            try
            {
                File.Delete(part);
            }
            catch (IOException)
            {
            }
        }
    }

    /// <summary>
    /// Sets State and always notifies listeners; code that assigns State directly must invoke
    /// Changed itself.
    /// </summary>
    private void Set(UpdateState state)
    {
        State = state;
        Changed?.Invoke();
    }

    public void Dispose()
    {
        // Releases the timer and then the HTTP client.
        _timer?.Dispose();
        _http.Dispose();
    }
}
