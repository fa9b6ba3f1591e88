/*
 * Writes call history rows to and reads them from the call_history table, opening and disposing
 * one connection from SqliteConnectionFactory per method call. Enum values are stored as integers,
 * and optional fields become SQL NULL. Both recent-call queries return the newest first and are
 * capped by a caller-supplied limit.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Telraria.Core.Database;
using Telraria.Core.Enums;
using Telraria.Core.Models;

namespace Telraria.Core.Services;

/// <summary>
/// Past calls kept in the local SQLite database; times are stored as Unix milliseconds.
/// </summary>
public sealed class CallHistoryService : ICallHistoryService
{
    private readonly SqliteConnectionFactory _factory;

    public CallHistoryService(SqliteConnectionFactory factory)
    {
        _factory = factory;
    }

    public async Task RecordAsync(CallHistoryEntry entry, CancellationToken cancellationToken = default)
    {
        await using var conn = await _factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText =
            "INSERT INTO call_history(call_id, direction, remote_party, display_name, started_at, answered_at, " +
            "ended_at, duration_seconds, outcome) VALUES ($callId, $direction, $remote, $name, $started, " +
            "$answered, $ended, $duration, $outcome);";
        // The Guid is stored as its string form and read back with Guid.Parse in GetRecentAsync.
        // Enums go in as integers, so reordering CallDirection or CallOutcome members would change
        // the meaning of rows already saved.
        cmd.Parameters.AddWithValue("$callId", entry.CallId.ToString());
        cmd.Parameters.AddWithValue("$direction", (int)entry.Direction);
        cmd.Parameters.AddWithValue("$remote", entry.RemoteParty);
        cmd.Parameters.AddWithValue("$name", (object?)entry.DisplayName ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$started", entry.StartedAt.ToUnixTimeMilliseconds());
        // A null AnsweredAt or EndedAt becomes null through ?., and ?? turns that into DBNull so
        // the column is written as SQL NULL. A StartedAt one second after the Unix epoch would be
        // stored as 1000.
        cmd.Parameters.AddWithValue("$answered", (object?)entry.AnsweredAt?.ToUnixTimeMilliseconds() ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$ended", (object?)entry.EndedAt?.ToUnixTimeMilliseconds() ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$duration", entry.DurationSeconds);
        cmd.Parameters.AddWithValue("$outcome", (int)entry.Outcome);
        await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<CallHistoryEntry>> GetRecentAsync(int limit = 100, CancellationToken cancellationToken = default)
    {
        await using var conn = await _factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // id DESC breaks ties between calls with the same started_at, putting the larger id first.
        // In SQLite a negative limit means no limit, and zero gives an empty list.
        cmd.CommandText =
            "SELECT id, call_id, direction, remote_party, display_name, started_at, answered_at, ended_at, " +
            "duration_seconds, outcome FROM call_history ORDER BY started_at DESC, id DESC LIMIT $limit;";
        cmd.Parameters.AddWithValue("$limit", limit);
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        var list = new List<CallHistoryEntry>();
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Reader ordinals follow the SELECT column order, so any change to the column list
            // must be mirrored here. Columns 4, 6 and 7 are checked for NULL because they hold the
            // optional fields written as DBNull.
            list.Add(new CallHistoryEntry(
                reader.GetInt64(0),
                Guid.Parse(reader.GetString(1)),
                (CallDirection)reader.GetInt32(2),
                reader.GetString(3),
                reader.IsDBNull(4) ? null : reader.GetString(4),
                DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64(5)),
                reader.IsDBNull(6) ? null : DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64(6)),
                reader.IsDBNull(7) ? null : DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64(7)),
                reader.GetInt32(8),
                (CallOutcome)reader.GetInt32(9)));
        }
        return list;
    }

    public async Task<IReadOnlyList<string>> GetRecentDestinationsAsync(int limit = 5, CancellationToken cancellationToken = default)
    {
        await using var conn = await _factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // Returns each outgoing remote_party once, ordered by its latest call. For example, calls
        // to A at time 100, to B at 200 and to A again at 300 yield A, then B. Grouping matches
        // exact strings, so the same number stored in two formats appears twice.
        cmd.CommandText =
            "SELECT remote_party FROM call_history WHERE direction = $outgoing GROUP BY remote_party " +
            "ORDER BY MAX(started_at) DESC, MAX(id) DESC LIMIT $limit;";
        cmd.Parameters.AddWithValue("$outgoing", (int)CallDirection.Outgoing);
        cmd.Parameters.AddWithValue("$limit", limit);
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        var list = new List<string>();
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            list.Add(reader.GetString(0));
        return list;
    }

    public async Task<int> ClearAsync(CancellationToken cancellationToken = default)
    {
        await using var conn = await _factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM call_history;";
        // Returns the number of rows deleted, which is zero when history was already empty.
        return await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }
}
