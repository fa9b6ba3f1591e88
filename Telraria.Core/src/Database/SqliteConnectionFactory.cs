/*
 * Opens SQLite connections to one database file and brings its schema up to date before the first
 * connection is handed out. The first OpenAsync runs EnsureInitializedAsync, which switches on WAL
 * journaling and creates the __migrations ledger. It then runs, in ordinal name order, each
 * embedded .sql resource under Migrations that the ledger does not yet list. The _initialized flag
 * and a one-slot semaphore limit that setup to a single successful run per factory instance, even
 * with concurrent callers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace Telraria.Core.Database;

public sealed class SqliteConnectionFactory
{
    private readonly string _connectionString;
    private bool _initialized;
    private readonly SemaphoreSlim _initGate = new(1, 1);

    /// <summary>
    /// A null path falls back to DefaultDatabasePath. Missing parent folders are created here
    /// because SQLite can create the file but not its directories; a bare file name has no
    /// directory part, so nothing is created for it.
    /// </summary>
    public SqliteConnectionFactory(string? databasePath = null)
    {
        var path = databasePath ?? DefaultDatabasePath();
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);

        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Shared,
        };
        _connectionString = builder.ToString();
    }

    /// <summary>
    /// Each call returns a new open connection that the caller owns and must dispose.
    /// </summary>
    public async Task<SqliteConnection> OpenAsync(CancellationToken cancellationToken = default)
    {
        await EnsureInitializedAsync(cancellationToken).ConfigureAwait(false);
        var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        return connection;
    }

    private async Task EnsureInitializedAsync(CancellationToken cancellationToken)
    {
        if (_initialized)
            return;

        await _initGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The flag is checked again under the gate so that callers queued behind the first
            // setup return without rerunning it.
            if (_initialized)
                return;

            await using var conn = new SqliteConnection(_connectionString);
            await conn.OpenAsync(cancellationToken).ConfigureAwait(false);

            await using (var pragma = conn.CreateCommand())
            {
                // WAL mode is stored in the database file, so it also holds for connections opened
                // later.
                pragma.CommandText = "PRAGMA journal_mode=WAL; PRAGMA foreign_keys=ON;";
                await pragma.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }

            await using (var pragma = conn.CreateCommand())
            {
                pragma.CommandText = "CREATE TABLE IF NOT EXISTS __migrations (\n    name TEXT PRIMARY KEY,\n    applied_at INTEGER NOT NULL\n);";
                await pragma.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }

            foreach (var (name, sql) in EnumerateMigrations())
            {
                // Each pending migration commits together with its ledger row. If its script
                // throws, the uncommitted transaction is disposed and both roll back, _initialized
                // stays false, and the next OpenAsync resumes from that migration.
                if (await IsApplied(conn, name, cancellationToken).ConfigureAwait(false))
                    continue;

                await using var tx = (SqliteTransaction)await conn.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
                await using (var cmd = conn.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = sql;
                    await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                }

                await using (var record = conn.CreateCommand())
                {
                    record.Transaction = tx;
                    record.CommandText = "INSERT INTO __migrations(name, applied_at) VALUES ($name, $ts);";
                    record.Parameters.AddWithValue("$name", name);
                    record.Parameters.AddWithValue("$ts", DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                    await record.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                }

                await tx.CommitAsync(cancellationToken).ConfigureAwait(false);
            }

            _initialized = true;
        }
        finally
        {
            // Released in finally so that a failed migration cannot leave the gate held. A
            // cancelled WaitAsync throws before the try, so nothing is released that was not
            // acquired.
            _initGate.Release();
        }
    }

    private static async Task<bool> IsApplied(SqliteConnection conn, string name, CancellationToken ct)
    {
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT 1 FROM __migrations WHERE name = $name LIMIT 1;";
        cmd.Parameters.AddWithValue("$name", name);
        var result = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
        // ExecuteScalarAsync gives null when no row matches, so any non-null value means the
        // migration is already recorded.
        return result is not null;
    }

    private static IEnumerable<(string Name, string Sql)> EnumerateMigrations()
    {
        var asm = typeof(SqliteConnectionFactory).Assembly;
        // Ordinal sorting needs zero-padded numbers: "0002_x" runs before "0010_y", but unpadded
        // "10_y" would run before "2_x" because '1' sorts before '2'.
        var resources = asm.GetManifestResourceNames()
            .Where(n => n.Contains(".Migrations.") && n.EndsWith(".sql", StringComparison.Ordinal))
            .OrderBy(n => n, StringComparer.Ordinal);

        foreach (var resource in resources)
        {
            // Resource names look like "Telraria.Core.Database.Migrations.0001_initial.sql".
            // We record the file stem without extension ("0001_initial") as the migration identifier.
            using var stream = asm.GetManifestResourceStream(resource);
            if (stream is null)
                continue;
            using var reader = new StreamReader(stream);
            var sql = reader.ReadToEnd();
            // Stems must not contain dots, because only the segment between the last two dots is
            // recorded.
            var name = resource.Split('.')[^2]; // e.g., "0001_initial"
            yield return (name, sql);
        }
    }

    public static string DefaultDatabasePath()
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        return Path.Combine(appData, "Telraria", "telraria.db");
    }
}
