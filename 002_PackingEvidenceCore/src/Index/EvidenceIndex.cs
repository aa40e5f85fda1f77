using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Threading;
using PackingEvidence.Core.Model;
using Microsoft.Data.Sqlite;

namespace PackingEvidence.Core.Index;

/// <summary>SQLite evidence index: capture runs, video segments, packages and scan events.
/// Single connection, FULL synchronous, WAL. All public methods are thread-safe.
/// Answers the questions "what happened at package X" and "which video covers window W".</summary>
public sealed class EvidenceIndex : IDisposable
{
    /// <summary>
    /// The one connection shared by all threads; _gate serialises every use of it.
    /// </summary>
    private readonly SqliteConnection _db;
    /// <summary>
    /// Re-entrant lock, so a method that already holds it can call Exec, Insert, Scalar or Query on
    /// the same thread, as UpsertSegment, StartPackage and InTransaction's action do.
    /// </summary>
    private readonly Lock _gate = new();
    /// <summary>
    /// Non-null only while InTransaction runs, and only read or written under _gate; Cmd attaches
    /// it to every command so statements join the open transaction.
    /// </summary>
    private SqliteTransaction? _tx;

    /// <summary>
    /// Initialises the SQLitePCL native provider once, before any instance opens a connection.
    /// </summary>
    static EvidenceIndex() => SQLitePCL.Batteries_V2.Init();

    public EvidenceIndex(string path)
    {
        // Creates the parent folder of the database file if needed, since SQLite will not create
        // directories.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // Pooling is off, so disposing _db closes the underlying file handle rather than returning
        // it to a pool.
        var csb = new SqliteConnectionStringBuilder { DataSource = path, Pooling = false };
        _db = new SqliteConnection(csb.ToString());
        _db.Open();
        // WAL lets the read-only backup connection read while this connection writes.
        Exec("PRAGMA journal_mode=WAL;");
        // FULL syncs on every commit so committed evidence survives power loss, at the cost of
        // slower writes.
        Exec("PRAGMA synchronous=FULL;");
        // SQLite enforces foreign keys only when this is set on the connection; here it covers
        // segments.run_id referring to capture_runs.
        Exec("PRAGMA foreign_keys=ON;");
        // Waits up to 5000 ms for a lock held by another connection before failing with a busy
        // error.
        Exec("PRAGMA busy_timeout=5000;");
        CreateSchema();
    }

    private void CreateSchema()
    {
        // Every statement uses IF NOT EXISTS, so opening an existing file leaves its tables
        // untouched; a column added here will not appear in an older file. code_lookup holds the
        // NormalizeLookup form of code, which the code searches and attempt counts use.
        Exec("""
            CREATE TABLE IF NOT EXISTS capture_runs (
                id INTEGER PRIMARY KEY,
                station_id TEXT NOT NULL,
                started_ms INTEGER NOT NULL,
                ended_ms INTEGER,
                end_reason TEXT,
                directory TEXT NOT NULL
            );
            CREATE TABLE IF NOT EXISTS segments (
                id INTEGER PRIMARY KEY,
                run_id INTEGER NOT NULL REFERENCES capture_runs(id),
                station_id TEXT NOT NULL,
                seq INTEGER NOT NULL,
                path TEXT NOT NULL UNIQUE,
                start_ms INTEGER NOT NULL,
                end_ms INTEGER NOT NULL,
                size_bytes INTEGER NOT NULL,
                sha256 TEXT,
                state TEXT NOT NULL
            );
            CREATE INDEX IF NOT EXISTS ix_segments_station_time ON segments(station_id, start_ms, end_ms);
            CREATE TABLE IF NOT EXISTS packages (
                id INTEGER PRIMARY KEY,
                station_id TEXT NOT NULL,
                code TEXT NOT NULL,
                code_lookup TEXT NOT NULL,
                marketplace TEXT,
                mode TEXT NOT NULL,
                attempt INTEGER NOT NULL,
                start_ms INTEGER NOT NULL,
                end_ms INTEGER,
                state TEXT NOT NULL,
                finish_reason TEXT NOT NULL,
                operator TEXT,
                origin TEXT NOT NULL,
                held INTEGER NOT NULL DEFAULT 0,
                hold_reason TEXT,
                warnings TEXT
            );
            CREATE INDEX IF NOT EXISTS ix_packages_code ON packages(code_lookup);
            CREATE INDEX IF NOT EXISTS ix_packages_time ON packages(start_ms);
            CREATE TABLE IF NOT EXISTS scan_events (
                id INTEGER PRIMARY KEY,
                station_id TEXT NOT NULL,
                at_ms INTEGER NOT NULL,
                raw_value TEXT NOT NULL,
                origin TEXT NOT NULL,
                decision TEXT NOT NULL,
                package_id INTEGER,
                note TEXT
            );
            CREATE TABLE IF NOT EXISTS audit (
                id INTEGER PRIMARY KEY,
                at_ms INTEGER NOT NULL,
                actor TEXT NOT NULL,
                action TEXT NOT NULL,
                station_id TEXT,
                package_id INTEGER,
                details TEXT
            );
            CREATE INDEX IF NOT EXISTS ix_audit_package ON audit(package_id);
            """);
    }

    /// <summary>Runs the action within a single transaction (commit all / roll back all).</summary>
    public void InTransaction(Action action)
    {
        // The lock is held for the whole action, so other threads wait until commit or rollback
        // finishes.
        using (_gate.EnterScope())
        {
            // A nested call on the same thread runs inside the outer transaction; if it throws,
            // the exception reaches the outer call, which rolls back everything.
            if (_tx is not null)
            {
                // already in a transaction: just execute
                action();
                return;
            }

            // From here Cmd gives every command _tx; each statement the action runs commits or
            // rolls back together.
            _tx = _db.BeginTransaction();
            try
            {
                action();
                _tx.Commit();
            }
            catch
            {
                // Rethrows after rollback so the caller sees the original exception and no partial
                // writes remain.
                _tx.Rollback();
                throw;
            }
            finally
            {
                // _tx is cleared even if Rollback throws, so later commands do not attach a
                // finished transaction.
                _tx.Dispose();
                _tx = null;
            }
        }
    }

    public T InTransaction<T>(Func<T> func)
    {
        // The lambda writes into this local; if func throws, the exception propagates and no value
        // is returned.
        T? result = default;
        InTransaction(() => { result = func(); });
        return result!;
    }

    // ── capture runs ───────────────────────────────────────────────────────

    public long CreateRun(string stationId, DateTimeOffset startedUtc, string directory) =>
        Insert("INSERT INTO capture_runs(station_id, started_ms, directory) VALUES ($s, $t, $d)",
            ("$s", stationId), ("$t", Ms(startedUtc)), ("$d", directory));

    /// <summary>
    /// Overwrites the start time whether or not the run has ended.
    /// </summary>
    public void SetRunStart(long runId, DateTimeOffset startedUtc) =>
        Exec("UPDATE capture_runs SET started_ms=$t WHERE id=$id", ("$t", Ms(startedUtc)), ("$id", runId));

    /// <summary>
    /// The ended_ms IS NULL guard makes a second call a no-op, so the first end time and reason
    /// stay.
    /// </summary>
    public void EndRun(long runId, DateTimeOffset endedUtc, string reason) =>
        Exec("UPDATE capture_runs SET ended_ms=$t, end_reason=$r WHERE id=$id AND ended_ms IS NULL",
            ("$t", Ms(endedUtc)), ("$r", reason), ("$id", runId));

    /// <summary>
    /// Runs with no end time, oldest id first.
    /// </summary>
    public IReadOnlyList<CaptureRun> GetOpenRuns() =>
        Query("SELECT * FROM capture_runs WHERE ended_ms IS NULL ORDER BY id", ReadRun);

    public IReadOnlyList<CaptureRun> GetAllRuns() =>
        Query("SELECT * FROM capture_runs ORDER BY id", ReadRun);

    /// <summary>
    /// Returns null when no row has this id.
    /// </summary>
    public CaptureRun? GetRun(long id) =>
        Query("SELECT * FROM capture_runs WHERE id=$id", ReadRun, ("$id", id)).FirstOrDefault();

    /// <summary>
    /// Matches the directory string exactly as stored, with no path normalisation, so a different
    /// spelling of the same folder finds nothing.
    /// </summary>
    public CaptureRun? FindRunByDirectory(string directory) =>
        Query("SELECT * FROM capture_runs WHERE directory=$d", ReadRun, ("$d", directory)).FirstOrDefault();

    // ── video segments ─────────────────────────────────────────────────────

    /// <summary>Inserts or updates a segment (by path). Returns true if the segment is new.</summary>
    public bool UpsertSegment(long runId, string stationId, int seq, string path,
        DateTimeOffset start, DateTimeOffset end, long size, string? sha256, SegmentState state)
    {
        // Holding the lock across the lookup and the write stops two threads on this connection
        // from both inserting the same path.
        using var _ = _gate.EnterScope();
        // The path is the segment's identity; the UNIQUE constraint would reject a second row with
        // the same path.
        var existing = Scalar("SELECT id FROM segments WHERE path=$p", ("$p", path));
        if (existing is long id)
        {
            // run_id, station_id and seq of an existing row are never changed; COALESCE keeps the
            // stored hash when sha256 is null, so a later update without a hash does not erase it.
            Exec("UPDATE segments SET start_ms=$a, end_ms=$b, size_bytes=$z, sha256=COALESCE($h, sha256), state=$st WHERE id=$id",
                ("$a", Ms(start)), ("$b", Ms(end)), ("$z", size), ("$h", sha256), ("$st", state.ToString()), ("$id", id));
            return false;
        }

        Insert("""
            INSERT INTO segments(run_id, station_id, seq, path, start_ms, end_ms, size_bytes, sha256, state)
            VALUES ($r, $s, $q, $p, $a, $b, $z, $h, $st)
            """, ("$r", runId), ("$s", stationId), ("$q", seq), ("$p", path),
            ("$a", Ms(start)), ("$b", Ms(end)), ("$z", size), ("$h", sha256), ("$st", state.ToString()));
        // Reported as new only when a row was inserted.
        return true;
    }

    /// <summary>
    /// Half-open overlap test: with from=1000 and to=2000 ms, a segment 500–1000 is left out
    /// because its end is not after 1000, while 1999–2500 is included.
    /// </summary>
    public IReadOnlyList<VideoSegment> GetSegments(string stationId, DateTimeOffset from, DateTimeOffset to) =>
        Query("SELECT * FROM segments WHERE station_id=$s AND end_ms > $a AND start_ms < $b ORDER BY start_ms, seq",
            ReadSegment, ("$s", stationId), ("$a", Ms(from)), ("$b", Ms(to)));

    /// <summary>All segments of a capture run in any state, ordered by sequence number.</summary>
    public IReadOnlyList<VideoSegment> GetSegmentsForRun(long runId) =>
        Query("SELECT * FROM segments WHERE run_id=$r ORDER BY seq", ReadSegment, ("$r", runId));

    /// <summary>
    /// Only Complete or Recovered segments ending strictly before the cutoff are returned, across
    /// all stations.
    /// </summary>
    public IReadOnlyList<VideoSegment> GetLiveSegmentsEndingBefore(DateTimeOffset cutoff) =>
        Query("SELECT * FROM segments WHERE end_ms < $c AND state IN ('Complete','Recovered') ORDER BY start_ms",
            ReadSegment, ("$c", Ms(cutoff)));

    public IReadOnlyList<VideoSegment> GetLiveSegments() =>
        Query("SELECT * FROM segments WHERE state IN ('Complete','Recovered') ORDER BY start_ms", ReadSegment);

    /// <summary>
    /// Changes only the state; times, size and hash stay as they are.
    /// </summary>
    public void SetSegmentState(long id, SegmentState state) =>
        Exec("UPDATE segments SET state=$st WHERE id=$id", ("$st", state.ToString()), ("$id", id));

    /// <summary>
    /// MAX over no rows gives NULL, which Scalar turns into null, so a station with no segments
    /// yields null.
    /// </summary>
    public DateTimeOffset? GetLatestSegmentEnd(string stationId) =>
        Scalar("SELECT MAX(end_ms) FROM segments WHERE station_id=$s", ("$s", stationId)) is long ms
            ? FromMs(ms) : null;

    // ── packages ───────────────────────────────────────────────────────────

    public PackageSession StartPackage(string stationId, string code, string? marketplace,
        PackageMode mode, DateTimeOffset startUtc, string? op, CodeOrigin origin, string? warnings)
    {
        // The count and the insert run under one lock, so two StartPackage calls on this
        // connection cannot read the same count and get the same attempt number.
        using var _ = _gate.EnterScope();
        var lookup = NormalizeLookup(code);
        // attempt is one more than the number of earlier sessions with the same normalised code
        // and mode: after "abc " and "ABC" in one mode, a new "Abc" in that mode gets 3. Sessions
        // in another mode are not counted.
        int attempt = Convert.ToInt32(Scalar(
            "SELECT COUNT(*) FROM packages WHERE code_lookup=$c AND mode=$m",
            ("$c", lookup), ("$m", mode.ToString()))) + 1;

        // A new session always starts Active with finish reason None and no end time.
        var id = Insert("""
            INSERT INTO packages(station_id, code, code_lookup, marketplace, mode, attempt, start_ms, state, finish_reason, operator, origin, warnings)
            VALUES ($s, $c, $l, $mk, $m, $a, $t, 'Active', 'None', $op, $o, $w)
            """, ("$s", stationId), ("$c", code), ("$l", lookup), ("$mk", marketplace), ("$m", mode.ToString()),
            ("$a", attempt), ("$t", Ms(startUtc)), ("$op", op), ("$o", origin.ToString()), ("$w", warnings));

        // Re-reads the row so the result matches what the row readers produce for this session.
        return GetPackage(id)!;
    }

    /// <summary>
    /// Unconditional: it also overwrites a session that has already finished.
    /// </summary>
    public void FinishPackage(long id, DateTimeOffset endUtc, PackageState state, FinishReason reason) =>
        Exec("UPDATE packages SET end_ms=$t, state=$st, finish_reason=$r WHERE id=$id",
            ("$t", Ms(endUtc)), ("$st", state.ToString()), ("$r", reason.ToString()), ("$id", id));

    /// <summary>
    /// Clears the end time and sets the row back to Active with reason None; held and warnings are
    /// kept.
    /// </summary>
    public void ReopenPackage(long id) =>
        Exec("UPDATE packages SET end_ms=NULL, state='Active', finish_reason='None' WHERE id=$id", ("$id", id));

    public PackageSession? GetPackage(long id) =>
        Query("SELECT * FROM packages WHERE id=$id", ReadPackage, ("$id", id)).FirstOrDefault();

    /// <summary>
    /// If several sessions on the station are Active, the one with the highest id is returned.
    /// </summary>
    public PackageSession? GetActivePackage(string stationId) =>
        Query("SELECT * FROM packages WHERE station_id=$s AND state='Active' ORDER BY id DESC LIMIT 1",
            ReadPackage, ("$s", stationId)).FirstOrDefault();

    /// <summary>All active sessions across stations.</summary>
    public IReadOnlyList<PackageSession> GetActivePackages() =>
        Query("SELECT * FROM packages WHERE state='Active' ORDER BY id", ReadPackage);

    /// <summary>Active sessions across stations whose normalised code matches.</summary>
    public IReadOnlyList<PackageSession> GetActivePackagesWithCode(string code) =>
        Query("SELECT * FROM packages WHERE state='Active' AND code_lookup=$c",
            ReadPackage, ("$c", NormalizeLookup(code)));

    /// <summary>
    /// Newest first by id; count goes straight into LIMIT, where SQLite treats a negative value as
    /// no limit.
    /// </summary>
    public IReadOnlyList<PackageSession> GetRecentPackages(string stationId, int count) =>
        Query("SELECT * FROM packages WHERE station_id=$s ORDER BY id DESC LIMIT $n",
            ReadPackage, ("$s", stationId), ("$n", count));

    /// <summary>
    /// Code comparison goes through NormalizeLookup, so case and surrounding whitespace do not
    /// matter.
    /// </summary>
    public IReadOnlyList<PackageSession> FindByCode(string code) =>
        Query("SELECT * FROM packages WHERE code_lookup=$c ORDER BY start_ms", ReadPackage, ("$c", NormalizeLookup(code)));

    public IReadOnlyList<PackageSession> Search(PackageQuery q)
    {
        // "1=1" lets every optional filter below be appended as " AND …" with no special first
        // case.
        string sql = "SELECT * FROM packages WHERE 1=1";
        var args = new List<(string, object?)>();
        if (!string.IsNullOrWhiteSpace(q.Code))
        {
            string lookup = NormalizeLookup(q.Code);
            if (q.Partial)
            {
                // Escaping keeps the code's % and _ literal: the code "a_b%" becomes lookup
                // "A_B%", then "A\_B\%", and the pattern is "%A\_B\%%".
                sql += " AND code_lookup LIKE $c ESCAPE '\\'";
                string esc = lookup.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");
                args.Add(("$c", "%" + esc + "%"));
            }
            else
            {
                sql += " AND code_lookup=$c";
                args.Add(("$c", lookup));
            }
        }
        // FromUtc is inclusive and ToUtc exclusive, both compared with the start time only.
        if (q.FromUtc is { } from) { sql += " AND start_ms >= $from"; args.Add(("$from", Ms(from))); }
        if (q.ToUtc is { } to) { sql += " AND start_ms < $to"; args.Add(("$to", Ms(to))); }
        if (!string.IsNullOrEmpty(q.StationId)) { sql += " AND station_id=$st"; args.Add(("$st", q.StationId)); }
        if (q.Mode is { } mode) { sql += " AND mode=$m"; args.Add(("$m", mode.ToString())); }
        if (q.HeldOnly) sql += " AND held=1";
        // Also matches Interrupted sessions that have no warning text.
        if (q.WarningsOnly) sql += " AND (warnings IS NOT NULL OR state IN ('Interrupted'))";
        // Newest start first, capped at q.Limit.
        sql += " ORDER BY start_ms DESC LIMIT $lim";
        args.Add(("$lim", q.Limit));
        return Query(sql, ReadPackage, args.ToArray());
    }

    /// <summary>
    /// Half-open range on start time: from is included, to is not.
    /// </summary>
    public IReadOnlyList<PackageSession> GetPackagesStartedBetween(DateTimeOffset from, DateTimeOffset to) =>
        Query("SELECT * FROM packages WHERE start_ms >= $a AND start_ms < $b ORDER BY start_ms",
            ReadPackage, ("$a", Ms(from)), ("$b", Ms(to)));

    public IReadOnlyList<PackageSession> GetHeldPackages() =>
        Query("SELECT * FROM packages WHERE held=1 ORDER BY start_ms", ReadPackage);

    /// <summary>Packages on the station that overlap the window.</summary>
    public IReadOnlyList<PackageSession> GetPackagesOverlapping(string stationId, DateTimeOffset from, DateTimeOffset to) =>
        Query("SELECT * FROM packages WHERE station_id=$s AND start_ms < $b AND (end_ms IS NULL OR end_ms > $a)",
            ReadPackage, ("$s", stationId), ("$a", Ms(from)), ("$b", Ms(to)));

    /// <summary>
    /// Sets the flag and replaces the reason; a null reason clears the stored one.
    /// </summary>
    public void SetHold(long id, bool held, string? reason) =>
        Exec("UPDATE packages SET held=$h, hold_reason=$r WHERE id=$id", ("$h", held ? 1 : 0), ("$r", reason), ("$id", id));

    /// <summary>
    /// Appends with "; ": null plus "x" gives "x", and adding "y" then gives "x; y".
    /// </summary>
    public void AddWarning(long id, string warning) =>
        Exec("UPDATE packages SET warnings = CASE WHEN warnings IS NULL THEN $w ELSE warnings || '; ' || $w END WHERE id=$id",
            ("$w", warning), ("$id", id));

    // ── scan events ────────────────────────────────────────────────────────

    public long AddScan(string stationId, DateTimeOffset at, string raw, CodeOrigin origin,
        ScanDecision decision, long? packageId, string? note) =>
        Insert("INSERT INTO scan_events(station_id, at_ms, raw_value, origin, decision, package_id, note) VALUES ($s,$t,$r,$o,$d,$p,$n)",
            ("$s", stationId), ("$t", Ms(at)), ("$r", raw), ("$o", origin.ToString()),
            ("$d", decision.ToString()), ("$p", packageId), ("$n", note));

    /// <summary>
    /// Both ends are inclusive, unlike the half-open windows used for segments and packages.
    /// </summary>
    public IReadOnlyList<ScanEvent> GetScans(string stationId, DateTimeOffset from, DateTimeOffset to) =>
        Query("SELECT * FROM scan_events WHERE station_id=$s AND at_ms >= $a AND at_ms <= $b ORDER BY at_ms",
            ReadScan, ("$s", stationId), ("$a", Ms(from)), ("$b", Ms(to)));

    // ── audit ──────────────────────────────────────────────────────────────

    public long AddAudit(DateTimeOffset at, string actor, string action, string? stationId, long? packageId, string? details) =>
        Insert("INSERT INTO audit(at_ms, actor, action, station_id, package_id, details) VALUES ($t,$a,$x,$s,$p,$d)",
            ("$t", Ms(at)), ("$a", actor), ("$x", action), ("$s", stationId), ("$p", packageId), ("$d", details));

    /// <summary>
    /// at_ms ties are broken by id, so entries with the same timestamp keep their insert order.
    /// </summary>
    public IReadOnlyList<AuditEntry> GetAudit(long packageId) =>
        Query("SELECT * FROM audit WHERE package_id=$p ORDER BY at_ms, id", ReadAudit, ("$p", packageId));

    // ── backup ─────────────────────────────────────────────────────────────

    /// <summary>Online copy of the database into another file via the SQLite backup API.</summary>
    public void BackupTo(string destinationPath)
    {
        // Parent folder of the copy is created first, as in the constructor.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destinationPath))!);
        // A separate read-only connection to the same file; it does not take _gate, so it runs
        // alongside other calls and sees only committed data.
        using var src = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = _db.DataSource,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false
        }.ToString());
        src.Open();
        using var dst = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = destinationPath,
            Pooling = false
        }.ToString());
        dst.Open();
        // Copies every page of the source into the destination file, replacing the destination's
        // contents.
        src.BackupDatabase(dst);
    }

    public void Dispose()
    {
        // Waits for any running command or transaction to finish before closing the connection.
        using var _ = _gate.EnterScope();
        _db.Dispose();
    }

    // ── utilities ──────────────────────────────────────────────────────────

    /// <summary>Normalised barcode key: case-insensitive, trimmed.</summary>
    public static string NormalizeLookup(string code) => code.Trim().ToUpperInvariant();

    /// <summary>
    /// Any precision below one millisecond is dropped; FromMs returns values with a zero UTC
    /// offset.
    /// </summary>
    internal static long Ms(DateTimeOffset t) => t.ToUnixTimeMilliseconds();
    internal static DateTimeOffset FromMs(long ms) => DateTimeOffset.FromUnixTimeMilliseconds(ms);

    /// <summary>
    /// Maps a NULL column to null; any other value must already be a long.
    /// </summary>
    private static DateTimeOffset? FromMsNullable(object? v) => v is DBNull or null ? null : FromMs((long)v);

    private SqliteCommand Cmd(string sql, (string, object?)[] args)
    {
        var cmd = _db.CreateCommand();
        cmd.CommandText = sql;
        // Microsoft.Data.Sqlite rejects a command without its transaction while one is open on the
        // connection, so _tx is always attached.
        cmd.Transaction = _tx;
        foreach (var (name, value) in args)
            cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return cmd;
    }

    private void Exec(string sql, params (string, object?)[] args)
    {
        using var _ = _gate.EnterScope();
        using var cmd = Cmd(sql, args);
        cmd.ExecuteNonQuery();
    }

    private long Insert(string sql, params (string, object?)[] args)
    {
        using var _ = _gate.EnterScope();
        // The appended SELECT runs on the same connection right after the INSERT; ExecuteScalar
        // returns its value, the new row id, because the INSERT yields no rows.
        using var cmd = Cmd(sql + "; SELECT last_insert_rowid();", args);
        return (long)cmd.ExecuteScalar()!;
    }

    private object? Scalar(string sql, params (string, object?)[] args)
    {
        using var _ = _gate.EnterScope();
        using var cmd = Cmd(sql, args);
        var result = cmd.ExecuteScalar();
        // SQL NULL becomes null so callers can use type patterns such as "is long".
        return result is DBNull ? null : result;
    }

    private List<T> Query<T>(string sql, Func<SqliteDataReader, T> read, params (string, object?)[] args)
    {
        using var _ = _gate.EnterScope();
        using var cmd = Cmd(sql, args);
        // All rows are read into a list before the lock is released, so the reader never outlives
        // the lock.
        using var r = cmd.ExecuteReader();
        var list = new List<T>();
        while (r.Read())
            list.Add(read(r));
        return list;
    }

    // ── row mapping ────────────────────────────────────────────────────────

    private static string? Str(SqliteDataReader r, string col) => r[col] is DBNull ? null : (string)r[col];

    private static CaptureRun ReadRun(SqliteDataReader r) => new(
        (long)r["id"], (string)r["station_id"], FromMs((long)r["started_ms"]), FromMsNullable(r["ended_ms"]),
        Str(r, "end_reason"), (string)r["directory"]);

    /// <summary>
    /// SQLite hands back integers as long, so seq needs Convert.ToInt32; Enum.Parse throws if the
    /// stored state is not a SegmentState name.
    /// </summary>
    private static VideoSegment ReadSegment(SqliteDataReader r) => new(
        (long)r["id"], (long)r["run_id"], (string)r["station_id"], Convert.ToInt32(r["seq"]), (string)r["path"],
        FromMs((long)r["start_ms"]), FromMs((long)r["end_ms"]), (long)r["size_bytes"], Str(r, "sha256"),
        Enum.Parse<SegmentState>((string)r["state"]));

    /// <summary>
    /// held is stored as 0 or 1 and read back as a long compared with zero; every enum column must
    /// hold the name written by ToString or Enum.Parse throws.
    /// </summary>
    private static PackageSession ReadPackage(SqliteDataReader r) => new(
        (long)r["id"], (string)r["station_id"], (string)r["code"], Str(r, "marketplace"),
        Enum.Parse<PackageMode>((string)r["mode"]), Convert.ToInt32(r["attempt"]),
        FromMs((long)r["start_ms"]), FromMsNullable(r["end_ms"]),
        Enum.Parse<PackageState>((string)r["state"]), Enum.Parse<FinishReason>((string)r["finish_reason"]),
        Str(r, "operator"), Enum.Parse<CodeOrigin>((string)r["origin"]),
        (long)r["held"] != 0, Str(r, "hold_reason"), Str(r, "warnings"));

    /// <summary>
    /// package_id has no foreign key and may be NULL, which maps to null.
    /// </summary>
    private static ScanEvent ReadScan(SqliteDataReader r) => new(
        (long)r["id"], (string)r["station_id"], FromMs((long)r["at_ms"]), (string)r["raw_value"],
        Enum.Parse<CodeOrigin>((string)r["origin"]), Enum.Parse<ScanDecision>((string)r["decision"]),
        r["package_id"] is DBNull ? null : (long)r["package_id"], Str(r, "note"));

    /// <summary>
    /// station_id and package_id may be NULL, and are read as null here.
    /// </summary>
    private static AuditEntry ReadAudit(SqliteDataReader r) => new(
        (long)r["id"], FromMs((long)r["at_ms"]), (string)r["actor"], (string)r["action"],
        Str(r, "station_id"), r["package_id"] is DBNull ? null : (long)r["package_id"], Str(r, "details"));
}
