/*
 * Records played games and per-session totals into a SQLite file without making the caller wait.
 * The constructor starts one background thread that opens the database, brings the schema up to
 * date, inserts a session row and then drains a bounded queue that LogGame fills from any thread.
 * Rows found waiting together are written in one transaction. Totals are summed on that thread as
 * rows are written, and they are stored on the session row once Dispose completes the queue and it
 * empties. A database or file failure ends the logging quietly, and later rows pile up until the
 * queue is full.
 */
using System.Collections.Concurrent;
using Microsoft.Data.Sqlite;
using System.Text.Json;

namespace Dalvidex.WinUI;

public sealed class ActivityLog : IDisposable {
    /// <summary>
    /// Highest user_version that EnsureSchema knows how to reach; raising it needs a matching
    /// upgrade step there.
    /// </summary>
    const int SchemaVersion = 2;

    const string SchemaSqlV1 = """
        CREATE TABLE IF NOT EXISTS sessions (
            id              INTEGER PRIMARY KEY,
            started_utc     TEXT    NOT NULL,
            ended_utc       TEXT,
            layout_id       TEXT,
            layout_name     TEXT    NOT NULL,
            rom_sha256      TEXT    NOT NULL,
            target_percent  INTEGER,
            games           INTEGER,
            staked_pence    INTEGER,
            won_pence       INTEGER,
            cash_in_pence   INTEGER,
            coins_accepted  INTEGER,
            coins_refused   INTEGER,
            coins_dispensed INTEGER
        );
        CREATE TABLE IF NOT EXISTS games (
            id              INTEGER PRIMARY KEY,
            session_id      INTEGER NOT NULL REFERENCES sessions(id),
            game_no         INTEGER NOT NULL,
            ts_utc          TEXT    NOT NULL,
            emulated_ms     INTEGER NOT NULL,
            stake_pence     INTEGER NOT NULL,
            win_pence       INTEGER NOT NULL,
            cash_in_pence   INTEGER NOT NULL,
            credit_pence    INTEGER NOT NULL,
            bank_pence      INTEGER NOT NULL,
            coins_accepted  INTEGER NOT NULL,
            coins_refused   INTEGER NOT NULL,
            coins_dispensed INTEGER NOT NULL,
            reel_positions  TEXT
        );
        CREATE INDEX IF NOT EXISTS ix_games_session ON games(session_id, game_no);
        """;

    /// <summary>
    /// Runs only on databases below version 2, because SQLite rejects ADD COLUMN for a column that
    /// already exists.
    /// </summary>
    const string SchemaSqlV2 = """
        ALTER TABLE sessions ADD COLUMN is_scratch INTEGER NOT NULL DEFAULT 0;
        """;

    /// <summary>
    /// Caps the rows waiting for the writer; once it is reached, LogGame drops new rows instead of
    /// waiting.
    /// </summary>
    public const int MaxQueuedGames = 1000;

    readonly Thread _writer;
    /// <summary>
    /// The FIFO queue keeps game rows in the order LogGame received them.
    /// </summary>
    readonly BlockingCollection<GameRow> _queue = new(new ConcurrentQueue<GameRow>(), MaxQueuedGames);
    readonly string _dbPath, _layoutId, _layoutName, _romSha256;
    readonly bool _isScratch;
    SqliteConnection? _conn;
    /// <summary>
    /// Id of this run's sessions row; it is set before any game is written and is used as
    /// session_id for every game row.
    /// </summary>
    long _sessionId;
    bool _ok; // startup configured successfully
    /// <summary>
    /// Only changed through Interlocked and read with Interlocked.Read, so the 64-bit count can't
    /// tear between the game thread and readers.
    /// </summary>
    long _droppedGames;

    public long DroppedGameCount => Interlocked.Read(ref _droppedGames);
    // running aggregates (writer-thread owned)
    long _games, _stakedPence, _wonPence, _cashInPence, _coinsAccepted, _coinsRefused, _coinsDispensed;
    /// <summary>
    /// Keeps target_percent to at most one update per session.
    /// </summary>
    bool _targetPercentRecorded;

    public ActivityLog(string dbPath, string layoutId, string layoutName,
                       string romSha256, bool isScratch) {
        // layoutId is not checked and may be null, in which case it is stored as NULL.
        ArgumentException.ThrowIfNullOrWhiteSpace(dbPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(layoutName);
        ArgumentException.ThrowIfNullOrWhiteSpace(romSha256);
        _dbPath = dbPath;
        _layoutId = layoutId;
        _layoutName = layoutName;
        _romSha256 = romSha256;
        _isScratch = isScratch;
        // A background thread does not keep the process alive if Dispose is never called.
        _writer = new Thread(WriterLoop) {
            IsBackground = true,
            Name = "dalvidex-activity-log",
        };
        _writer.Start();
    }

    /// <summary>
    /// Safe to call from any thread; it returns at once whether the row is queued, dropped or
    /// refused.
    /// </summary>
    public void LogGame(in GameRow row) {
        try {
            // non-blocking bounded add: a drop counts as a lost row, never a
            // gameplay stall
            if (!_queue.TryAdd(row)) Interlocked.Increment(ref _droppedGames);
        } catch (InvalidOperationException) {
        } // queue already completing
    }

    public void Dispose() {
        try {
            _queue.CompleteAdding();
        } // lets the writer drain buffered rows and exit
        catch (InvalidOperationException) {
        } // queue already completing/disposed
        try {
            // Waits at most three seconds, so rows still queued after that may never be written.
            if (_writer.IsAlive) _writer.Join(TimeSpan.FromSeconds(3));
        } catch (ThreadStateException) {
        }
        if (!_writer.IsAlive) _queue.Dispose();
    }

    void WriterLoop() {
        try {
            _conn = new SqliteConnection(new SqliteConnectionStringBuilder {
                DataSource = _dbPath,
                Mode = SqliteOpenMode.ReadWriteCreate,
            }.ToString());
            _conn.Open();
            // WAL lets other connections read while this one commits, and NORMAL syncs less often
            // per commit.
            Exec("PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL;");
            EnsureSchema();
            // The session row is inserted before any game, so every game row has a sessions id to
            // point at.
            _sessionId = InsertSession();
            _ok = true;

            while (!_queue.IsCompleted) {
                // A timeout of -1 blocks until a row arrives; the call returns false only once
                // adding is complete and the queue is empty.
                if (!_queue.TryTake(out var first, -1)) break; // completed
                using var tx = _conn.BeginTransaction();
                // For example, if five rows queued up during the last commit, this row and the
                // four behind it share one transaction and one commit.
                InsertGame(tx, first);
                // batch whatever else is already waiting into the same txn
                while (_queue.TryTake(out var more))
                    InsertGame(tx, more);
                tx.Commit();
            }
            // Reached only when the loop ends normally; after a database fault the session row
            // keeps a null end time and null totals.
            FinalizeSession();
        } catch (Exception ex) when (ex is SqliteException or IOException or UnauthorizedAccessException) {
            // fault-isolated: the log is lost, the gameplay session is not
        } finally {
            try {
                _conn?.Dispose();
            } catch (
                SqliteException) { // finalizing the aggregate is best-effort; a locked/faulted DB must not
                // turn session cleanup into an unhandled thread/process-exit fault
            }
            _conn = null;
        }
    }

    /// <summary>
    /// Totals grow per written row, so FinalizeSession can store them without a SUM query over
    /// games.
    /// </summary>
    void InsertGame(SqliteTransaction tx, in GameRow r) {
        _games++;
        _stakedPence += r.StakePence;
        _wonPence += r.WinPence;
        _cashInPence += r.CashInPence;
        _coinsAccepted += r.CoinsAccepted;
        _coinsRefused += r.CoinsRefused;
        _coinsDispensed += r.CoinsDispensed;

        using var cmd = _conn!.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText =
            "INSERT INTO games (session_id, game_no, ts_utc, emulated_ms, " +
            "stake_pence, win_pence, cash_in_pence, credit_pence, bank_pence, " +
            "coins_accepted, coins_refused, coins_dispensed, reel_positions) " +
            "VALUES ($s,$g,$ts,$ms,$stake,$win,$cin,$credit,$bank,$ca,$cr,$cd,$reels);";
        cmd.Parameters.AddWithValue("$s", _sessionId);
        cmd.Parameters.AddWithValue("$g", r.GameNo);
        // This is the time the writer handles the row, which can lag the game's end when the queue
        // is backed up.
        cmd.Parameters.AddWithValue("$ts", DateTime.UtcNow.ToString("O"));
        cmd.Parameters.AddWithValue("$ms", r.EmulatedMs);
        cmd.Parameters.AddWithValue("$stake", r.StakePence);
        cmd.Parameters.AddWithValue("$win", r.WinPence);
        cmd.Parameters.AddWithValue("$cin", r.CashInPence);
        cmd.Parameters.AddWithValue("$credit", r.CreditPence);
        cmd.Parameters.AddWithValue("$bank", r.BankPence);
        cmd.Parameters.AddWithValue("$ca", r.CoinsAccepted);
        cmd.Parameters.AddWithValue("$cr", r.CoinsRefused);
        cmd.Parameters.AddWithValue("$cd", r.CoinsDispensed);
        cmd.Parameters.AddWithValue("$reels", (object?)r.ReelPositions ?? DBNull.Value);
        cmd.ExecuteNonQuery();

        // observed % is constant within a session: lock it once from the
        // first game that reflects an applied setting
        if (!_targetPercentRecorded && r.TargetPercent is { } p) {
            // The flag is set first, so a later row with a different percent never overwrites the
            // stored value.
            _targetPercentRecorded = true;
            using var u = _conn.CreateCommand();
            u.Transaction = tx;
            u.CommandText =
                "UPDATE sessions SET target_percent=$p WHERE id=$id;";
            u.Parameters.AddWithValue("$p", p);
            u.Parameters.AddWithValue("$id", _sessionId);
            u.ExecuteNonQuery();
        }
    }

    long InsertSession() {
        using var cmd = _conn!.CreateCommand();
        cmd.CommandText =
            "INSERT INTO sessions (started_utc, layout_id, layout_name, " +
            "rom_sha256, is_scratch) VALUES ($t,$lid,$lname,$rom,$scratch); " +
            "SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("$t", DateTime.UtcNow.ToString("O"));
        cmd.Parameters.AddWithValue("$lid", (object?)_layoutId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$lname", _layoutName);
        cmd.Parameters.AddWithValue("$rom", _romSha256);
        cmd.Parameters.AddWithValue("$scratch", _isScratch ? 1 : 0);
        // ExecuteScalar returns the result of the trailing SELECT, which is the new row's id as a
        // long.
        return (long)(cmd.ExecuteScalar() ?? 0L);
    }

    void FinalizeSession() {
        // Skips the update unless startup reached the point where the session row exists.
        if (!_ok || _conn is null) return;
        using var cmd = _conn.CreateCommand();
        cmd.CommandText =
            "UPDATE sessions SET ended_utc=$e, games=$g, staked_pence=$staked, " +
            "won_pence=$won, cash_in_pence=$cin, coins_accepted=$ca, " +
            "coins_refused=$cr, coins_dispensed=$cd WHERE id=$id;";
        cmd.Parameters.AddWithValue("$e", DateTime.UtcNow.ToString("O"));
        cmd.Parameters.AddWithValue("$g", _games);
        cmd.Parameters.AddWithValue("$staked", _stakedPence);
        cmd.Parameters.AddWithValue("$won", _wonPence);
        cmd.Parameters.AddWithValue("$cin", _cashInPence);
        cmd.Parameters.AddWithValue("$ca", _coinsAccepted);
        cmd.Parameters.AddWithValue("$cr", _coinsRefused);
        cmd.Parameters.AddWithValue("$cd", _coinsDispensed);
        cmd.Parameters.AddWithValue("$id", _sessionId);
        cmd.ExecuteNonQuery();
    }

    void Exec(string sql) {
        using var cmd = _conn!.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    object? ExecScalar(string sql) {
        using var cmd = _conn!.CreateCommand();
        cmd.CommandText = sql;
        return cmd.ExecuteScalar();
    }

    /// <summary>Create or upgrade the schema to <see cref="SchemaVersion"/>.
    /// Additive changes use a <c>user_version</c> guard so the upgrade is
    /// idempotent rather than recording a schema forever inconsistent.</summary>
    void EnsureSchema() {
        // A new file reports 0, so it gets V1, then V2, then version 2; a version-1 file gets only
        // V2.
        var version = Convert.ToInt64(ExecScalar("PRAGMA user_version;"));
        if (version < 1) Exec(SchemaSqlV1);
        if (version < 2) Exec(SchemaSqlV2);
        if (version < SchemaVersion) Exec($"PRAGMA user_version = {SchemaVersion};");
    }

    /// <summary>One resolved per-game row, captured at game end.
    /// <para><c>TargetPercent</c> is the observed payback % for this game;
    /// the first non-null value in a session is persisted to
    /// <c>sessions.target_percent</c>.</para>
    /// <para><c>ReelPositions</c> is a preformatted string sampled at
    /// game end, stored as TEXT; null when no reel state is recorded.</para></summary>
    public readonly record struct GameRow(int GameNo, long EmulatedMs, int StakePence, int WinPence,
        int CashInPence, int CreditPence, int BankPence,
        long CoinsAccepted, long CoinsRefused, long CoinsDispensed,
        string ReelPositions, int? TargetPercent);
}
