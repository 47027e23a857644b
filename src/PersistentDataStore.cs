/*
 * Keeps received messages and SMTP session records in a SQLite file so they survive restarts. The
 * constructor resolves the path, creates its folder and builds a shared-cache connection string,
 * then creates or upgrades the schema before any other call can run. Every public method that
 * touches the database opens its own short-lived connection inside a lock on one shared object, so
 * calls from different threads run one after another within an instance. Messages are capped by
 * count: loading and saving both delete the oldest rows beyond the given maximum. The IMAP UID of
 * a message is its autoincrement row id.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Smtp4DevLite;

internal sealed class PersistentDataStore
{
    /// <summary>
    /// Built once in the constructor and reused by every Open call; each connection is opened fresh
    /// and disposed by the caller's using.
    /// </summary>
    private readonly string _connectionString;
    /// <summary>
    /// Serializes all database work in this instance; separate instances or other processes opening
    /// the same file are not covered by it.
    /// </summary>
    private readonly object _sync = new();

    /// <summary>
    /// Per-machine folder under the common application data location, used when no path is passed
    /// to the constructor.
    /// </summary>
    public static string DefaultDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "brivivik", "SMTP4DevLite");
    public static string DefaultDatabasePath { get; } = Path.Combine(
        DefaultDirectory, "smtp4devlite.db");

    /// <summary>
    /// The parent folder is created first because ReadWriteCreate mode can create the database file
    /// but not missing directories. Initialize runs last, so a schema failure throws from the
    /// constructor and no half-built store is returned.
    /// </summary>
    public PersistentDataStore(string? databasePath = null)
    {
        var fullPath = databasePath ?? DefaultDatabasePath;
        // GetFullPath turns a bare file name such as "mail.db" into an absolute path, so
        // GetDirectoryName yields a real folder instead of an empty string that CreateDirectory
        // would reject.
        var directory = Path.GetDirectoryName(Path.GetFullPath(fullPath))!;
        Directory.CreateDirectory(directory);
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = fullPath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Shared
        }.ToString();
        Initialize();
    }

    /// <summary>
    /// Returns an opened connection that the caller must dispose; every caller holds _sync while
    /// using it.
    /// </summary>
    private SqliteConnection Open()
    {
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        return connection;
    }

    /// <summary>
    /// Runs once from the constructor. CREATE TABLE IF NOT EXISTS leaves an existing table
    /// untouched, so a messages table that already exists without imap_flags_json keeps that shape;
    /// EnsureColumn then adds the column with the same empty JSON array default.
    /// </summary>
    private void Initialize()
    {
        lock (_sync)
        {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
        PRAGMA journal_mode = WAL;
        PRAGMA foreign_keys = ON;
        CREATE TABLE IF NOT EXISTS messages (
            row_id INTEGER PRIMARY KEY AUTOINCREMENT,
            unique_id TEXT NOT NULL UNIQUE,
            received_at TEXT NOT NULL,
            sender TEXT NOT NULL,
            recipients_json TEXT NOT NULL,
            subject TEXT NOT NULL,
            raw_message TEXT NOT NULL,
            imap_flags_json TEXT NOT NULL DEFAULT '[]'
        );
        CREATE TABLE IF NOT EXISTS sessions (
            row_id INTEGER PRIMARY KEY AUTOINCREMENT,
            unique_id TEXT NOT NULL UNIQUE,
            started_at TEXT NOT NULL,
            client TEXT NOT NULL,
            secure INTEGER NOT NULL,
            message_count INTEGER NOT NULL,
            log_json TEXT NOT NULL
        );
        PRAGMA user_version = 1;
        """;
        command.ExecuteNonQuery();
        EnsureColumn(connection, "messages", "imap_flags_json", "TEXT NOT NULL DEFAULT '[]'");
        }
    }

    private static void EnsureColumn(SqliteConnection connection,
        string table, string column, string declaration)
    {
        using var find = connection.CreateCommand();
        find.CommandText = $"PRAGMA table_info({table});";
        using var reader = find.ExecuteReader();
        while (reader.Read())
            if (reader.GetString(1).Equals(column, StringComparison.OrdinalIgnoreCase))
                return;
        // Closes the table_info reader before the ALTER TABLE runs on the same connection, instead
        // of leaving it open until the using ends.
        reader.Close();
        using var add = connection.CreateCommand();
        add.CommandText = $"ALTER TABLE {table} ADD COLUMN {column} {declaration};";
        add.ExecuteNonQuery();
    }

    /// <summary>
    /// Trims first, so the returned array never holds more than max(1, maximum) messages, then
    /// reads rows oldest first by row_id. Timestamps are parsed with RoundtripKind so the kind
    /// written by the "O" format in SaveMessage comes back unchanged; a stored JSON null for
    /// recipients becomes an empty array.
    /// </summary>
    public ReceivedMessage[] LoadMessages(int maximum)
    {
        lock (_sync)
        {
        using var connection = Open();
        TrimMessages(connection, maximum);
        using var command = connection.CreateCommand();
        command.CommandText = """
        SELECT unique_id, received_at, sender, recipients_json, subject, raw_message
        FROM messages ORDER BY row_id;
        """;
        using var reader = command.ExecuteReader();
        var messages = new List<ReceivedMessage>();
        while (reader.Read())
        {
            var recipients = JsonSerializer.Deserialize<string[]>(
                reader.GetString(3)) ?? [];
            var receivedAt = DateTime.Parse(
                reader.GetString(1), CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind);
            // UniqueId is taken from the stored row, so later saves, deletes and IMAP lookups
            // address the same row.
            messages.Add(new ReceivedMessage(receivedAt, reader.GetString(2),
                recipients, reader.GetString(4), reader.GetString(5))
            { UniqueId = reader.GetString(0) });
        }
        return messages.ToArray();
        }
    }

    /// <summary>
    /// Upserts by unique_id: a new id inserts a row with a fresh row_id, an existing id updates its
    /// fields in place and keeps its row_id and imap_flags_json, which the update list leaves out.
    /// The trim runs in the same transaction, so the insert and the removal of old rows commit
    /// together; with maximum 3 and rows 1 to 3 present, inserting row 4 deletes row 1.
    /// </summary>
    public void SaveMessage(ReceivedMessage message, int maximum)
    {
        lock (_sync)
        {
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
        INSERT INTO messages(unique_id, received_at, sender, recipients_json, subject, raw_message)
        VALUES ($id, $received, $sender, $recipients, $subject, $raw)
        ON CONFLICT(unique_id) DO UPDATE SET
            received_at=excluded.received_at, sender=excluded.sender,
            recipients_json=excluded.recipients_json, subject=excluded.subject,
            raw_message=excluded.raw_message;
        """;
        command.Parameters.AddWithValue("$id", message.UniqueId);
        command.Parameters.AddWithValue("$received",
            message.ReceivedAt.ToString("O", CultureInfo.InvariantCulture));
        command.Parameters.AddWithValue("$sender", message.From);
        command.Parameters.AddWithValue("$recipients",
            JsonSerializer.Serialize(message.Recipients));
        command.Parameters.AddWithValue("$subject", message.Subject);
        command.Parameters.AddWithValue("$raw", message.RawMessage);
        command.ExecuteNonQuery();
        TrimMessages(connection, maximum, transaction);
        transaction.Commit();
        }
    }

    /// <summary>
    /// Duplicate ids are dropped with ordinal comparison, and an empty set returns before any
    /// connection is opened. All deletes share one transaction, so if a command throws before
    /// Commit, disposing the transaction rolls every delete back. Ids with no row are ignored by
    /// the DELETE.
    /// </summary>
    public void DeleteMessages(IEnumerable<string> ids)
    {
        var targets = ids.Distinct(StringComparer.Ordinal).ToArray();
        if (targets.Length == 0)
            return;
        lock (_sync)
        {
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        foreach (var id in targets)
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "DELETE FROM messages WHERE unique_id=$id;";
            command.Parameters.AddWithValue("$id", id);
            command.ExecuteNonQuery();
        }
        transaction.Commit();
        }
    }

    /// <summary>
    /// Removes every message row in one statement and leaves sessions untouched. AUTOINCREMENT
    /// keeps new row ids above the removed ones, so UIDs are not reused.
    /// </summary>
    public void ClearMessages()
    {
        lock (_sync)
        {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM messages;";
        command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Applies the cap without saving anything, on its own connection and outside any transaction.
    /// </summary>
    public void TrimMessages(int maximum)
    {
        lock (_sync)
        {
        using var connection = Open();
        TrimMessages(connection, maximum);
        }
    }

    /// <summary>
    /// Returns null when no row has this id. The UID is the row_id, which must fit a nonzero 32-bit
    /// unsigned value; a row id of 0 or above uint.MaxValue throws instead of being truncated. A
    /// stored JSON null for flags yields an empty array.
    /// </summary>
    public (uint Uid, string[] Flags)? LoadImapState(string id)
    {
        lock (_sync)
        using (var connection = Open())
        using (var command = connection.CreateCommand())
        {
            command.CommandText = """
            SELECT row_id, imap_flags_json FROM messages WHERE unique_id=$id;
            """;
            command.Parameters.AddWithValue("$id", id);
            using var result = command.ExecuteReader();
            if (!result.Read())
                return null;
            var uid = result.GetInt64(0);
            if (uid <= 0 || uid > uint.MaxValue)
                throw new InvalidOperationException(UiText.Get("IMAP UIDの範囲を超えました。"));
            return ((uint)uid, JsonSerializer.Deserialize<string[]>(
                result.GetString(1)) ?? []);
        }
    }

    /// <summary>
    /// Flags are sorted ordinally before serializing, so the same set always stores the same JSON
    /// text, with \Deleted placed before \Seen. An id with no row updates nothing and raises no
    /// error.
    /// </summary>
    public void SaveImapFlags(string id, IEnumerable<string> flags)
    {
        lock (_sync)
        {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "UPDATE messages SET imap_flags_json=$flags WHERE unique_id=$id;";
        command.Parameters.AddWithValue("$id", id);
        command.Parameters.AddWithValue("$flags",
            JsonSerializer.Serialize(flags.Order(StringComparer.Ordinal)));
        command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Keeps the newest rows by row_id and deletes the rest. The limit is clamped to at least 1, so
    /// zero or a negative maximum still leaves the most recent message; maximum 0 over rows 5 to 9
    /// keeps only row 9. A transaction, when given, must be the one active on this connection.
    /// </summary>
    private static void TrimMessages(SqliteConnection connection, int maximum,
        SqliteTransaction? transaction = null)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
        DELETE FROM messages WHERE row_id NOT IN (
            SELECT row_id FROM messages ORDER BY row_id DESC LIMIT $maximum
        );
        """;
        command.Parameters.AddWithValue("$maximum", Math.Max(1, maximum));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Reads all sessions oldest first, with no cap applied. secure is stored as 0 or 1 and any
    /// nonzero value maps to true. The log JSON is appended to the Log list the new session already
    /// holds, and a JSON null adds nothing.
    /// </summary>
    public SmtpSession[] LoadSessions()
    {
        lock (_sync)
        {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
        SELECT unique_id, started_at, client, secure, message_count, log_json
        FROM sessions ORDER BY row_id;
        """;
        using var reader = command.ExecuteReader();
        var sessions = new List<SmtpSession>();
        while (reader.Read())
        {
            var session = new SmtpSession
            {
                UniqueId = reader.GetString(0),
                StartedAt = DateTime.Parse(reader.GetString(1), CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind),
                Client = reader.GetString(2),
                Secure = reader.GetInt64(3) != 0,
                MessageCount = reader.GetInt32(4)
            };
            session.Log.AddRange(JsonSerializer.Deserialize<string[]>(
                reader.GetString(5)) ?? []);
            sessions.Add(session);
        }
        return sessions.ToArray();
        }
    }

    /// <summary>
    /// Upserts by unique_id like SaveMessage, replacing every stored field including the whole log,
    /// so saving a session again overwrites its previous record. It runs as a single statement
    /// without an explicit transaction and does not trim.
    /// </summary>
    public void SaveSession(SmtpSession session)
    {
        lock (_sync)
        {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
        INSERT INTO sessions(unique_id, started_at, client, secure, message_count, log_json)
        VALUES ($id, $started, $client, $secure, $count, $log)
        ON CONFLICT(unique_id) DO UPDATE SET
            started_at=excluded.started_at, client=excluded.client,
            secure=excluded.secure, message_count=excluded.message_count,
            log_json=excluded.log_json;
        """;
        command.Parameters.AddWithValue("$id", session.UniqueId);
        command.Parameters.AddWithValue("$started",
            session.StartedAt.ToString("O", CultureInfo.InvariantCulture));
        command.Parameters.AddWithValue("$client", session.Client);
        command.Parameters.AddWithValue("$secure", session.Secure ? 1 : 0);
        command.Parameters.AddWithValue("$count", session.MessageCount);
        command.Parameters.AddWithValue("$log", JsonSerializer.Serialize(session.Log));
        command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Removes one session row; an unknown id affects nothing.
    /// </summary>
    public void DeleteSession(string id)
    {
        lock (_sync)
        {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM sessions WHERE unique_id=$id;";
        command.Parameters.AddWithValue("$id", id);
        command.ExecuteNonQuery();
        }
    }
}
