/*
 * Persists matches, MMR readings, handled-replay keys and settings in a SQLite file, opening a
 * fresh connection for every call and disposing it before returning. The constructor creates the
 * four tables if they are missing, so the store can be built over a new or an existing database
 * path. Each match is stored as a JSON payload keyed by its GUID, with its sync state also kept in
 * a separate column; state changes update only that column, and the queries filter on it. Every
 * Task-returning method runs its SQL synchronously, returns a completed task and ignores the
 * cancellation token.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using RlCompanion.Desktop.Application.Ports;
using RlCompanion.Desktop.Domain;

namespace RlCompanion.Desktop.Infrastructure.Storage;

/// <summary>
/// SQLite implementation of <see cref="ILocalStore"/>.
/// </summary>
public sealed class SqliteLocalStore : ILocalStore, IDisposable
{
    /// <summary>
    /// Web defaults write camelCase property names and read them case-insensitively, so payloads
    /// must be read back with these same options.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly string _connectionString;

    public SqliteLocalStore(string databasePath)
    {
        // The path is inserted verbatim into the connection string, and Open builds every
        // connection from this string.
        _connectionString = $"Data Source={databasePath}";
        using SqliteConnection connection = Open();
        using SqliteCommand command = connection.CreateCommand();
        // IF NOT EXISTS lets the constructor run again on an existing file without losing data.
        // The mmr_readings key (playlist, captured_at, source) means a second reading with the
        // same playlist, time and source counts as a duplicate.
        command.CommandText =
            """
            CREATE TABLE IF NOT EXISTS matches (
                match_guid TEXT PRIMARY KEY,
                payload TEXT NOT NULL,
                sync_state TEXT NOT NULL
            );
            CREATE TABLE IF NOT EXISTS mmr_readings (
                playlist TEXT NOT NULL,
                mmr REAL NOT NULL,
                captured_at TEXT NOT NULL,
                source TEXT NOT NULL,
                PRIMARY KEY (playlist, captured_at, source)
            );
            CREATE TABLE IF NOT EXISTS handled_replays (
                key TEXT PRIMARY KEY
            );
            CREATE TABLE IF NOT EXISTS settings (
                key TEXT PRIMARY KEY,
                value TEXT NOT NULL
            );
            """;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns an already opened connection that the caller owns; each caller disposes it with
    /// using, so it goes back to the pool after every call.
    /// </summary>
    private SqliteConnection Open()
    {
        SqliteConnection connection = new(_connectionString);
        connection.Open();
        return connection;
    }

    public Task SaveMatchAsync(LocalMatch match, CancellationToken cancellationToken)
    {
        using SqliteConnection connection = Open();
        using SqliteCommand command = connection.CreateCommand();
        // On a GUID conflict only the payload is replaced and sync_state keeps its current value,
        // so re-saving a match already marked Synced or Rejected does not return it to Pending.
        // $state only takes effect on the first insert.
        command.CommandText =
            """
            INSERT INTO matches (match_guid, payload, sync_state)
            VALUES ($guid, $payload, $state)
            ON CONFLICT(match_guid) DO UPDATE SET payload = $payload
            """;
        command.Parameters.AddWithValue("$guid", match.MatchGuid);
        // The match's SyncState at this moment is frozen into the JSON; later state changes touch
        // only the column.
        command.Parameters.AddWithValue("$payload", JsonSerializer.Serialize(match, JsonOptions));
        command.Parameters.AddWithValue("$state", match.SyncState.ToString());
        command.ExecuteNonQuery();
        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<LocalMatch>> GetPendingMatchesAsync(CancellationToken cancellationToken)
    {
        List<LocalMatch> result = new();
        using SqliteConnection connection = Open();
        using SqliteCommand command = connection.CreateCommand();
        // The filter uses the column, but the returned matches carry the SyncState from their
        // payload, which is the value at their last save.
        command.CommandText = "SELECT payload FROM matches WHERE sync_state = 'Pending'";
        using SqliteDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            // A payload that is the JSON literal null deserializes to null and is skipped;
            // malformed JSON throws instead.
            LocalMatch? match = JsonSerializer.Deserialize<LocalMatch>(reader.GetString(0), JsonOptions);
            if (match is not null)
            {
                result.Add(match);
            }
        }
        return Task.FromResult<IReadOnlyList<LocalMatch>>(result);
    }

    public Task<IReadOnlyList<LocalMatch>> GetMatchesAwaitingMmrAsync(string playlist, CancellationToken cancellationToken)
    {
        List<LocalMatch> result = new();
        using SqliteConnection connection = Open();
        using SqliteCommand command = connection.CreateCommand();
        // Only Rejected is excluded in SQL, because playlist and MmrAfter exist only inside the
        // JSON payload and are checked per row after deserializing.
        command.CommandText = "SELECT payload, sync_state FROM matches WHERE sync_state <> 'Rejected'";
        using SqliteDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            LocalMatch? match = JsonSerializer.Deserialize<LocalMatch>(reader.GetString(0), JsonOptions);
            // For example, a row from another playlist, or one whose MmrAfter is already set, is
            // skipped before its state is read.
            if (match is null || match.Playlist != playlist || match.MmrAfter is not null)
            {
                continue;
            }
            // The JSON payload freezes the SyncState as it was when saved; once marked Synced
            // (through SetMatchSyncState) only the column's updated value can be trusted.
            match.SyncState = Enum.Parse<SyncState>(reader.GetString(1));
            result.Add(match);
        }
        return Task.FromResult<IReadOnlyList<LocalMatch>>(result);
    }

    public Task SetMatchSyncStateAsync(string matchGuid, SyncState state, CancellationToken cancellationToken)
    {
        using SqliteConnection connection = Open();
        using SqliteCommand command = connection.CreateCommand();
        // If no row has this GUID, zero rows change and no error is raised; the payload itself
        // stays untouched.
        command.CommandText = "UPDATE matches SET sync_state = $state WHERE match_guid = $guid";
        command.Parameters.AddWithValue("$state", state.ToString());
        command.Parameters.AddWithValue("$guid", matchGuid);
        command.ExecuteNonQuery();
        return Task.CompletedTask;
    }

    public Task SaveMmrReadingAsync(MmrReading reading, CancellationToken cancellationToken)
    {
        using SqliteConnection connection = Open();
        using SqliteCommand command = connection.CreateCommand();
        // OR IGNORE drops a reading whose key already exists, so the first stored mmr value for
        // that playlist, time and source is kept.
        command.CommandText =
            """
            INSERT OR IGNORE INTO mmr_readings (playlist, mmr, captured_at, source)
            VALUES ($playlist, $mmr, $capturedAt, $source)
            """;
        command.Parameters.AddWithValue("$playlist", reading.Playlist);
        command.Parameters.AddWithValue("$mmr", reading.Mmr);
        // The "O" round-trip format keeps the full precision and the offset, so the text parses
        // back to the same DateTimeOffset. Because ORDER BY compares these strings as text, text
        // order matches time order only among readings stored with the same offset.
        command.Parameters.AddWithValue("$capturedAt", reading.CapturedAt.ToString("O", CultureInfo.InvariantCulture));
        // The enum member's name is stored, and Enum.Parse reads it back, so a stored name that no
        // longer matches a member throws on read.
        command.Parameters.AddWithValue("$source", reading.Source.ToString());
        command.ExecuteNonQuery();
        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<MmrReading>> GetMmrReadingsAsync(string playlist, CancellationToken cancellationToken)
    {
        List<MmrReading> result = new();
        using SqliteConnection connection = Open();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText =
            """
            SELECT mmr, captured_at, source FROM mmr_readings
            WHERE playlist = $playlist ORDER BY captured_at
            """;
        // The playlist in each result comes from this parameter rather than being read back from
        // the row.
        command.Parameters.AddWithValue("$playlist", playlist);
        using SqliteDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            result.Add(new MmrReading(
                playlist,
                reader.GetDouble(0),
                DateTimeOffset.Parse(reader.GetString(1), CultureInfo.InvariantCulture),
                Enum.Parse<MmrSource>(reader.GetString(2))));
        }
        return Task.FromResult<IReadOnlyList<MmrReading>>(result);
    }

    public Task<bool> IsReplayHandledAsync(string key, CancellationToken cancellationToken)
    {
        using SqliteConnection connection = Open();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "SELECT 1 FROM handled_replays WHERE key = $key";
        command.Parameters.AddWithValue("$key", key);
        // ExecuteScalar gives null when no row matches, so any returned row means the key has been
        // handled.
        return Task.FromResult(command.ExecuteScalar() is not null);
    }

    public Task MarkReplayHandledAsync(string key, CancellationToken cancellationToken)
    {
        using SqliteConnection connection = Open();
        using SqliteCommand command = connection.CreateCommand();
        // Marking a key that is already present is a no-op.
        command.CommandText = "INSERT OR IGNORE INTO handled_replays (key) VALUES ($key)";
        command.Parameters.AddWithValue("$key", key);
        command.ExecuteNonQuery();
        return Task.CompletedTask;
    }

    public Task<PlayerId?> GetLinkedAccountAsync(CancellationToken cancellationToken)
    {
        // The JSON value is kept in the settings table under the key "linked_account".
        string? json = GetSetting("linked_account");
        if (json is null)
        {
            return Task.FromResult<PlayerId?>(null);
        }
        // The stored text is read back as a PlayerId with the same options it was written with in
        // SetLinkedAccountAsync.
        PlayerId? account = JsonSerializer.Deserialize<PlayerId>(json, JsonOptions);
        return Task.FromResult(account);
    }

    public Task SetLinkedAccountAsync(PlayerId? account, CancellationToken cancellationToken)
    {
        // A null account deletes the row, so GetLinkedAccountAsync then finds no setting and
        // returns null.
        if (account is null)
        {
            using SqliteConnection removeConnection = Open();
            using SqliteCommand removeCommand = removeConnection.CreateCommand();
            removeCommand.CommandText = "DELETE FROM settings WHERE key = 'linked_account'";
            removeCommand.ExecuteNonQuery();
            return Task.CompletedTask;
        }

        // Value unwraps the nullable so that the PlayerId itself, not a wrapper, is serialized.
        SetSetting("linked_account", JsonSerializer.Serialize(account.Value, JsonOptions));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Reads a setting from the <c>settings</c> table. Returns <c>null</c> if the key does not exist.
    /// </summary>
    public string? GetSetting(string key)
    {
        using SqliteConnection connection = Open();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "SELECT value FROM settings WHERE key = $key";
        command.Parameters.AddWithValue("$key", key);
        // The value column is NOT NULL, so a null result here only means the key is absent.
        return command.ExecuteScalar() as string;
    }

    /// <summary>Stores a setting in the <c>settings</c> table (upsert).</summary>
    public void SetSetting(string key, string value)
    {
        using SqliteConnection connection = Open();
        using SqliteCommand command = connection.CreateCommand();
        // An existing key has its value replaced in place, so each key holds at most one value.
        command.CommandText =
            """
            INSERT INTO settings (key, value) VALUES ($key, $value)
            ON CONFLICT(key) DO UPDATE SET value = $value
            """;
        command.Parameters.AddWithValue("$key", key);
        command.Parameters.AddWithValue("$value", value);
        command.ExecuteNonQuery();
    }

    /// <summary>Deletes a setting from the <c>settings</c> table. Does not fail if it is missing.</summary>
    public void RemoveSetting(string key)
    {
        using SqliteConnection connection = Open();
        using SqliteCommand command = connection.CreateCommand();
        // A missing key simply deletes zero rows.
        command.CommandText = "DELETE FROM settings WHERE key = $key";
        command.Parameters.AddWithValue("$key", key);
        command.ExecuteNonQuery();
    }

    public void Dispose()
    {
        using SqliteConnection connection = new(_connectionString);
        // ClearPool releases the pooled connections that share this connection string, which would
        // otherwise keep the database file open after disposal. This connection is never opened;
        // it only identifies the pool.
        SqliteConnection.ClearPool(connection);
    }
}
