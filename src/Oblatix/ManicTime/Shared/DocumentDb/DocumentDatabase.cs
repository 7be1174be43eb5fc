/*
 * Stores JSON documents in one SQLite table keyed by (collection, id), along with the time of the
 * last save. A second table holds one counter per collection. Open must run before any other call:
 * it sets the connection string and creates the tables. Close clears the connection string and the
 * pools, after which every call throws. Each operation opens and disposes its own connection, so
 * no connection is shared between calls.
 */
using System.Runtime.CompilerServices;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Oblatix.ManicTime.Shared.DocumentDb;

public record DocumentQuery
{
    public static readonly DocumentQuery All = new();
}

public record DocumentMetadata(string Id, DateTime? UpdatedUtcTime);

/// <summary>
/// Named collections of JSON documents with their metadata, in one SQLite file.
/// </summary>
public class DocumentDatabase
{
    /// <summary>
    /// Camel-case names and omitted nulls keep the stored JSON compact. On reading, a property that
    /// was omitted keeps its default.
    /// </summary>
    private static readonly JsonSerializerSettings JsonSettings = new()
    {
        ContractResolver = new CamelCasePropertyNamesContractResolver(),
        NullValueHandling = NullValueHandling.Ignore,
        // Defaults of a document's properties may be shared instances: never fill them in place.
        ObjectCreationHandling = ObjectCreationHandling.Replace,
    };

    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// This is null until Open and again after Close; Connect throws while it is null.
    /// </summary>
    private string? _connectionString;

    public DocumentDatabase(TimeProvider timeProvider)
    {
        _timeProvider = timeProvider;
    }

    public void Open(string filePath)
    {
        _connectionString = new SqliteConnectionStringBuilder { DataSource = filePath }.ToString();
        using var connection = Connect();
        // The WAL journal lets readers proceed while a writer writes. The tables are created only
        // if absent, so reopening an existing file keeps its data.
        Execute(connection, """
            PRAGMA journal_mode = WAL;
            CREATE TABLE IF NOT EXISTS documents (collection TEXT NOT NULL, id TEXT NOT NULL, json TEXT NOT NULL, updatedUtcTime TEXT NOT NULL, PRIMARY KEY (collection, id));
            CREATE TABLE IF NOT EXISTS sequences (collection TEXT PRIMARY KEY, value INTEGER NOT NULL);
            """);
    }

    public void Close()
    {
        _connectionString = null;
        // Pooled connections keep the file open; clearing the pools releases it.
        SqliteConnection.ClearAllPools();
    }

    public async IAsyncEnumerable<DocumentMetadata> GetMetadataAsync(string collection, DocumentQuery query, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        await using var connection = Connect();
        await using var reader = await Command(connection, "SELECT id, updatedUtcTime FROM documents WHERE collection = $collection", ("$collection", collection))
            .ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // The time is stored without a kind, so SpecifyKind marks it as UTC, matching how
            // SaveAsync writes it.
            yield return new DocumentMetadata(reader.GetString(0), DateTime.SpecifyKind(reader.GetDateTime(1), DateTimeKind.Utc));
        }
    }

    public async Task<T[]> GetAllAsync<T>(string collection, CancellationToken cancellationToken)
    {
        await using var connection = Connect();
        // Numeric ids sort by value. Non-numeric ids cast to 0 and then sort by text, so ids "10",
        // "2", "a" come back as "a", "2", "10".
        await using var reader = await Command(connection, "SELECT json FROM documents WHERE collection = $collection ORDER BY CAST(id AS INTEGER), id", ("$collection", collection))
            .ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        var result = new List<T>();
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Each row is deserialized with the same settings used to save it.
            result.Add(JsonConvert.DeserializeObject<T>(reader.GetString(0), JsonSettings)!);
        }
        return result.ToArray();
    }

    public async Task<T?> GetAsync<T>(string collection, string id, CancellationToken cancellationToken)
    {
        await using var connection = Connect();
        var json = (string?)await Command(connection, "SELECT json FROM documents WHERE collection = $collection AND id = $id", ("$collection", collection), ("$id", id))
            .ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        // A missing document gives default, which is null for reference types.
        return json == null ? default : JsonConvert.DeserializeObject<T>(json, JsonSettings);
    }

    public async Task SaveAsync<T>(string collection, string id, T document, CancellationToken cancellationToken)
    {
        await using var connection = Connect();
        // This is an upsert: a new id inserts a row, while an existing id replaces the JSON and
        // the time, so the last save wins.
        await Command(connection, """
                INSERT INTO documents (collection, id, json, updatedUtcTime) VALUES ($collection, $id, $json, $time)
                ON CONFLICT (collection, id) DO UPDATE SET json = excluded.json, updatedUtcTime = excluded.updatedUtcTime
                """,
                ("$collection", collection), ("$id", id), ("$json", JsonConvert.SerializeObject(document, JsonSettings)), ("$time", _timeProvider.GetUtcNow().UtcDateTime))
            .ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<bool> DeleteAsync(string collection, string id, CancellationToken cancellationToken)
    {
        await using var connection = Connect();
        // Returns true only when a row was removed; a missing id gives false rather than an error.
        return await Command(connection, "DELETE FROM documents WHERE collection = $collection AND id = $id", ("$collection", collection), ("$id", id))
            .ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) > 0;
    }

    /// <summary>
    /// Gives the next number of a collection's id sequence, starting at 1.
    /// </summary>
    public async Task<int> NextIdAsync(string collection, CancellationToken cancellationToken)
    {
        await using var connection = Connect();
        // The first call inserts 1. Each later call increments the value in the same statement,
        // and RETURNING hands back the new value, so successive calls give 1, 2, 3.
        var value = await Command(connection, """
                INSERT INTO sequences (collection, value) VALUES ($collection, 1)
                ON CONFLICT (collection) DO UPDATE SET value = value + 1 RETURNING value
                """, ("$collection", collection))
            .ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        // The scalar comes back as a 64-bit integer; Convert narrows it and throws once the value
        // passes int.MaxValue.
        return Convert.ToInt32(value);
    }

    private SqliteConnection Connect()
    {
        // The connection is returned already open, and the caller disposes it.
        var connection = new SqliteConnection(_connectionString ?? throw new InvalidOperationException("The document database is not open."));
        connection.Open();
        return connection;
    }

    private static void Execute(SqliteConnection connection, string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Values are bound as named parameters rather than spliced into the SQL text.
    /// </summary>
    private static SqliteCommand Command(SqliteConnection connection, string sql, params (string Name, object Value)[] parameters)
    {
        var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
        {
            command.Parameters.AddWithValue(name, value);
        }
        return command;
    }
}
