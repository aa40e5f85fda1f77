using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PackingEvidence.Core.Licensing;

/// <summary>
/// Knows whether this copy may be used: which trial it is on, whether any license codes it
/// was given still count, and what the status line of the window says.
///
/// The check is here and not left to the window so a tool built on Core cannot skip it.
/// </summary>
public sealed class LicenseService
{
    /// <summary>How long before a license ends the window starts warning.</summary>
    public const int WarnDays = 7;

    public LicenseService(string folder, Model.ISystemClock clock,
                          ReleaseLicense? release, byte[]? publicKey = null, byte[]? pc = null,
                          string? markPath = null)
    {
        // Saved codes and trial state live in license.json inside the given folder.
        _file = Path.Combine(folder, "license.json");
        _clock = clock;
        _release = release;
        _publicKey = publicKey ?? LicenseKeys.PublicKey;
        // Tests can pass their own key and identity; otherwise the built-in key and this machine
        // are used.
        _pc = pc ?? ThisPc();
        _markPath = markPath;
    }

    /// <summary>The code that identifies this computer in a license.</summary>
    public string PcId => LicenseCode.PcId(_pc);

    /// <summary>Every license code that was given to this copy, read or not.</summary>
    public IReadOnlyList<string> SavedCodes => Load().Codes;

    /// <summary>
    /// The license status. Cached for half a minute so looking in on it on every screen is
    /// cheap: checking a code is a signature check, and the trial counters are read from the
    /// registry and from files.
    /// </summary>
    public LicenseStatus Status(bool refresh = false)
    {
        lock (_lock)
        {
            var now = _clock.UtcNow;
            // A clock that now reads earlier than the cached time makes the cache stale, so a
            // clock set back is seen at once.
            if (!refresh && _cache is { } c && now - c.when < CacheFor && now >= c.when)
                return c.status;
            var result = Compute(now);
            _cache = (now, result);
            return result;
        }
    }

    /// <summary>
    /// Gives this copy a license code and returns the new status. Raises when this is a
    /// development build, or the code is damaged, was made for a different computer or
    /// release, or has run out -- and then the code is not saved.
    /// </summary>
    public LicenseStatus Redeem(string text)
    {
        // A development build has no release stamp to tie codes to, so none are accepted.
        if (_release == null)
            throw new LicenseException(Localization.L.T("license.err.dev"));
        var info = LicenseCode.Read(text, _pc, _publicKey);
        // A code that has run out is refused before anything is written, so the saved list never
        // gains it.
        if (info.Until is { } u && u <= _clock.UtcNow)
            throw new LicenseException(Localization.L.T("license.err.ended", Local(u)));

        // Codes are saved in normal form so the same code typed with other spacing or case is not
        // stored twice.
        var normal = LicenseCode.Normalize(text);
        lock (_lock)
        {
            var saved = Load();
            // Removing then appending keeps one copy of each code and moves a re-entered code to
            // the end.
            saved.Codes = [.. saved.Codes.Where(x => x != normal), normal];
            if (!Save(saved))
                throw new LicenseException(Localization.L.T("license.err.save", _file));
            _cache = null; // Other windows look right away, not a half minute later.
        }
        return Status(refresh: true);
    }

    private LicenseStatus Compute(DateTimeOffset now)
    {
        // Every return below starts from this, so PcId is always in the status, even for Dev and
        // Damaged.
        var status = new LicenseStatus(LicenseState.Dev, PcId);
        if (_release == null)
            return status;
        var stamp = _release.Stamp;
        if (stamp == null || !_release.IsGenuine(_publicKey))
            return status with { State = LicenseState.Damaged };
        status = status with { Version = stamp.Version };

        // A build with no trial is free to use.
        if (stamp.TrialDays is not > 0)
            return status with { State = LicenseState.Free, Forever = true };

        // How far the clock has been seen to go, and when the trial started: from the saved
        // state and from the marks. The latest time seen and the earliest start count.
        var saved = Load();
        // The trial state lives in several places. The greatest last-seen time and the earliest
        // non-zero start are taken, so wiping or editing one place cannot move the trial back.
        var seen = ReadMarks("LastSeen").Append(saved.LastSeen).Max();
        var start = ReadMarks("TrialStart").Append(saved.TrialStart)
            .Where(t => t > 0).DefaultIfEmpty(now.ToUnixTimeSeconds()).Min();
        // The start is kept in every place, so removing one of them does not restart the trial.
        if (saved.TrialStart != start) { saved.TrialStart = start; Save(saved); }
        // Each call writes the start back to every mark, restoring any that were deleted.
        WriteMarks("TrialStart", start);

        // The clock may not be earlier than the build or the latest time seen, allowing for
        // drift between computers.
        var startedAt = DateTimeOffset.FromUnixTimeSeconds(stamp.BuiltAt);
        // In spite of its name, wentBack is true when the clock is fine: now is not more than
        // ClockSlack before the build time or the latest time seen.
        var wentBack = now >= startedAt - ClockSlack
                    && now >= DateTimeOffset.FromUnixTimeSeconds(Math.Max(seen, start)) - ClockSlack;
        // A write per start is not worth it for the clock going forward a little; ten minutes is.
        if (wentBack && now.ToUnixTimeSeconds() > seen + 600)
        {
            // LastSeen only moves forward, and at most once per ten minutes of clock time.
            saved.LastSeen = now.ToUnixTimeSeconds();
            Save(saved);
            WriteMarks("LastSeen", saved.LastSeen);
        }

        // The trial length comes from the signed release stamp, and that length was checked above
        // to be positive.
        var trialEnds = DateTimeOffset.FromUnixTimeSeconds(start).AddDays(stamp.TrialDays!.Value);
        var runsOutAt = trialEnds;
        var forever = false;
        foreach (var code in saved.Codes)
        {
            LicenseCodeInfo info;
            // Codes are checked again on every compute, so a code for another computer or a
            // damaged one left in the file never counts.
            try { info = LicenseCode.Read(code, _pc, _publicKey); }
            catch (LicenseException) { continue; } // someone else's or mangled: just not it.
            // One code without an end date makes the license forever, whatever the other codes
            // say.
            if (info.Until is not { } u) forever = true;
            else if (u > runsOutAt) runsOutAt = u; // The longest-running code wins.
        }

        // It is a trial only when no code outlasted the trial end. A code that ends earlier than
        // the trial does not change this.
        status = status with
        {
            ExpiresAt = forever ? null : runsOutAt,
            Forever = forever,
            Trial = !forever && runsOutAt == trialEnds,
            LastSeen = DateTimeOffset.FromUnixTimeSeconds(Math.Max(seen, stamp.BuiltAt)),
        };

        // A clock set back stops use even with a forever code, since this check comes first.
        if (!wentBack)
            return status with { State = LicenseState.Clock };
        if (forever)
            return status with { State = LicenseState.Ok };

        // DaysLeft rounds up, so 1.2 days left shows 2, and an hour left shows 1.
        var left = runsOutAt - now;
        if (left <= TimeSpan.Zero)
            return status with { State = LicenseState.Expired, DaysLeft = 0 };
        return status with
        {
            State = LicenseState.Ok,
            // Whole days: "how long before it runs out", counted the way the trial and the
            // license code say it.
            DaysLeft = (int)Math.Ceiling(left.TotalDays),
            Warn = left < TimeSpan.FromDays(WarnDays),
        };
    }

    /// <summary>A time in words, in local time, for the current language; empty for none.</summary>
    public static string Local(DateTimeOffset? at)
        => at is { } u
            ? u.ToLocalTime().ToString("d MMM yyyy HH:mm", System.Globalization.CultureInfo.GetCultureInfo(
                Localization.L.Language == "th" ? "th-TH" : "en-GB"))
            : "";

    // --- This computer ----------------------------------------------------------------

    /// <summary>The identity of this computer: the first bytes of a hash of its machine id.</summary>
    public static byte[] ThisPc()
        => SHA256.HashData(Encoding.UTF8.GetBytes("packing-evidence-pc\0" + MachineIdentity()))[..LicenseCode.PcIdBytes];

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    static Microsoft.Win32.RegistryKey RegistryKey64(Microsoft.Win32.RegistryHive hive)
        => Microsoft.Win32.RegistryKey.OpenBaseKey(hive, Microsoft.Win32.RegistryView.Registry64);

    /// <summary>
    /// What uniquely names this computer. Windows: the MachineGuid in the registry. Otherwise,
    /// or when that cannot be read: the machine-id file or its D-Bus copy. Failing those: the
    /// host name.
    /// </summary>
    static string MachineIdentity()
    {
        // The 64-bit registry view is read so a 32-bit process sees the same MachineGuid as a
        // 64-bit one.
        if (OperatingSystem.IsWindows())
        {
            try
            {
                using var key = RegistryKey64(Microsoft.Win32.RegistryHive.LocalMachine)
                    .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                if (key?.GetValue("MachineGuid") is string guid && guid.Length > 0)
                    return guid;
            }
            catch (Exception) { }    // Not readable: fall through to the files and the host name.
        }

        // These are the machine-id file and its D-Bus copy, tried in that order.
        foreach (var path in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
        {
            try
            {
                if (File.ReadAllText(path).Trim() is { Length: > 0 } id)
                    return id;
            }
            catch (Exception) { }    // A machine without one of them: the host name below.
        }
        // The prefix keeps a host name from matching a machine id of the same text.
        return "host:" + Environment.MachineName;
    }

    // --- The trial marks ----------------------------------------------------------------

    /// <summary>
    /// The time counters: per-user state (HKCU) on Windows, files elsewhere.
    /// </summary>
    const string RegistryKey = @"Software\Packing Evidence";

    private readonly string _file;
    private readonly Model.ISystemClock _clock;
    private readonly ReleaseLicense? _release;
    private readonly byte[] _publicKey;
    private readonly byte[] _pc;
    private readonly string? _markPath;
    private (DateTimeOffset when, LicenseStatus status)? _cache;
    private readonly Lock _lock = new();
    /// <summary>
    /// All failures are swallowed; a missing or unreadable mark just gives fewer values, and none
    /// means no mark.
    /// </summary>
    private List<long> ReadMarks(string name)
    {
        var seen = new List<long>();
        try
        {
            // With a given mark folder the registry is skipped on every system, so files stand in
            // for it.
            if (_markPath == null && OperatingSystem.IsWindows())
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegistryKey))
                    if (long.TryParse(key?.GetValue(name) as string, out var t)) seen.Add(t);
        }
        catch (Exception) { }
        foreach (var path in MarkFiles(name))
            try
            {
                if (long.TryParse(File.ReadAllText(path).Trim(), out var t)) seen.Add(t);
            }
            catch (Exception) { }
        return seen;
    }

    /// <summary>
    /// The invariant text is read back by long.TryParse. Unchanged values are not rewritten, so
    /// repeat calls do not write again.
    /// </summary>
    private void WriteMarks(string name, long seconds)
    {
        var text = seconds.ToString(System.Globalization.CultureInfo.InvariantCulture);
        try
        {
            if (_markPath == null && OperatingSystem.IsWindows())
                using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RegistryKey))
                    if (key.GetValue(name) as string != text) key.SetValue(name, text);
        }
        catch (Exception) { }
        foreach (var path in MarkFiles(name))
            try
            {
                if (!File.Exists(path) || File.ReadAllText(path).Trim() != text)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    File.WriteAllText(path, text);
                }
            }
            catch (Exception) { }
    }

    /// <summary>
    /// Off Windows a second file sits next to license.json in place of the registry copy.
    /// </summary>
    private IEnumerable<string> MarkFiles(string name)
    {
        if (_markPath != null)
        {
            // A given folder for the marks, every system alike.
            yield return Path.Combine(_markPath, "local-" + name);
            yield return Path.Combine(_markPath, "registry-" + name);
            yield break;
        }
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PackingEvidence", "." + name.ToLowerInvariant());
        if (!OperatingSystem.IsWindows())
            yield return Path.Combine(Path.GetDirectoryName(_file)!, "." + name.ToLowerInvariant());
    }

    /// <summary>
    /// A missing or unreadable file counts as a fresh state: no codes and no trial start.
    /// </summary>
    private Saved Load()
    {
        try { return JsonSerializer.Deserialize<Saved>(File.ReadAllText(_file)) ?? new Saved(); }
        catch (Exception) { return new Saved(); }
    }

    /// <summary>
    /// Writing to a temporary file and then moving it over keeps license.json from being left half
    /// written.
    /// </summary>
    private bool Save(Saved saved)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
            var tmp = _file + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(saved));
            File.Move(tmp, _file, overwrite: true);
            return true;
        }
        catch (Exception) { return false; }
    }

    /// <summary>The state saved in license.json.</summary>
    private sealed class Saved
    {
        public long LastSeen { get; set; }
        public long TrialStart { get; set; }
        public List<string> Codes { get; set; } = [];
    }

    /// <summary>By how far the clock is allowed to have gone back: drift between computers, and that is all.</summary>
    static readonly TimeSpan ClockSlack = TimeSpan.FromDays(2);

    /// <summary>How long a computed status is reused.</summary>
    static readonly TimeSpan CacheFor = TimeSpan.FromSeconds(30);
}

/// <summary>
/// The public Ed25519 key codes are checked against inside this program.
/// </summary>
public static class LicenseKeys
{
    /// <summary>
    /// The key license codes are checked with. Only the public key is in a build; the
    /// private key signs codes and never goes into a build at all.
    /// </summary>
    public static readonly byte[] PublicKey =
        Convert.FromHexString("ce22ff96f1a1b029f4ca3c47ef85ba4525ded532f5b41fe59f57833ed4d324ea");
}
