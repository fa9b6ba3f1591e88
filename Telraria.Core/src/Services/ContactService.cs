/*
 * Stores contacts in SQLite, opening a fresh connection from the injected factory for each
 * operation, and raises ContactsChanged after each add, update or delete. Every read goes through
 * QueryAsync, which binds parameters through a callback and maps the seven columns listed in
 * Columns onto Contact by position. Each write stores the number twice: as typed in phone, and
 * reduced to digits by Digits in phone_digits. SearchAsync and FindByPhoneAsync can then match on
 * digits regardless of spaces, dashes or a leading plus. Timestamps are UTC Unix milliseconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Telraria.Core.Database;
using Telraria.Core.Models;

namespace Telraria.Core.Services;

/// <summary>
/// Contacts kept in the local SQLite database. Numbers are also stored as bare digits, so a
/// caller's number matches however the contact's number was typed.
/// </summary>
public sealed class ContactService : IContactService
{
    /// <summary>
    /// The order here is fixed because QueryAsync reads columns 0 to 6 by position, so adding or
    /// reordering a name must be matched there.
    /// </summary>
    private const string Columns = "id, name, phone, email, notes, created_at, updated_at";

    private readonly SqliteConnectionFactory _factory;

    public ContactService(SqliteConnectionFactory factory)
    {
        _factory = factory;
    }

    /// <summary>
    /// Raised after the awaited command completes, so because of ConfigureAwait(false) handlers may
    /// run on a thread-pool thread; it is not raised when the command throws.
    /// </summary>
    public event EventHandler? ContactsChanged;

    /// <summary>
    /// COLLATE NOCASE sorts "alice" and "Bob" alphabetically rather than putting uppercase names
    /// first.
    /// </summary>
    public Task<IReadOnlyList<Contact>> GetAllAsync(CancellationToken cancellationToken = default)
        => QueryAsync($"SELECT {Columns} FROM contacts ORDER BY name COLLATE NOCASE;", _ => { }, cancellationToken);

    public Task<IReadOnlyList<Contact>> SearchAsync(string query, CancellationToken cancellationToken = default)
    {
        // The digits of the query, e.g. "(11) 98765" gives "1198765"; the result is empty when the
        // query has none, and the $digits <> '' guard then stops instr with an empty needle, which
        // SQLite treats as found, from matching every row.
        var digits = Digits(query);
        // A row matches on a case-insensitive substring of the name, a literal substring of the
        // stored phone, or a substring of its digits; SQLite's lower() folds only ASCII letters.
        return QueryAsync(
            $"SELECT {Columns} FROM contacts WHERE instr(lower(name), lower($q)) > 0 OR instr(phone, $q) > 0 " +
            "OR ($digits <> '' AND instr(phone_digits, $digits) > 0) ORDER BY name COLLATE NOCASE;",
            p =>
            {
                p.AddWithValue("$q", query);
                p.AddWithValue("$digits", digits);
            },
            cancellationToken);
    }

    public async Task<Contact?> FindByPhoneAsync(string phone, CancellationToken cancellationToken = default)
    {
        var digits = Digits(phone);
        // A number without digits never matches, so no query is run that would hit contacts whose
        // phone_digits is empty.
        if (digits.Length == 0) return null;
        // Matching is exact equality on digits, so "+55 11 9876" and "55119876" match each other
        // but "119876" does not; among duplicates the lowest id wins.
        var rows = await QueryAsync(
            $"SELECT {Columns} FROM contacts WHERE phone_digits = $digits ORDER BY id LIMIT 1;",
            p => p.AddWithValue("$digits", digits),
            cancellationToken).ConfigureAwait(false);
        return rows.FirstOrDefault();
    }

    public async Task<Contact?> GetByIdAsync(long id, CancellationToken cancellationToken = default)
    {
        var rows = await QueryAsync(
            $"SELECT {Columns} FROM contacts WHERE id = $id;",
            p => p.AddWithValue("$id", id),
            cancellationToken).ConfigureAwait(false);
        return rows.FirstOrDefault();
    }

    public async Task<long> AddAsync(string name, string phone, string? email, string? notes, CancellationToken cancellationToken = default)
    {
        // One timestamp fills both created_at and updated_at, so a new row has them equal.
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        await using var conn = await _factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // last_insert_rowid() runs on the same connection straight after the insert, so the scalar
        // it returns is this row's id.
        cmd.CommandText =
            "INSERT INTO contacts(name, phone, phone_digits, email, notes, created_at, updated_at) " +
            "VALUES ($name, $phone, $digits, $email, $notes, $now, $now); SELECT last_insert_rowid();";
        AddFields(cmd, name, phone, email, notes, now);
        var id = (long)(await cmd.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false))!;
        ContactsChanged?.Invoke(this, EventArgs.Empty);
        return id;
    }

    public async Task UpdateAsync(long id, string name, string phone, string? email, string? notes, CancellationToken cancellationToken = default)
    {
        await using (var conn = await _factory.OpenAsync(cancellationToken).ConfigureAwait(false))
        await using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText =
                "UPDATE contacts SET name = $name, phone = $phone, phone_digits = $digits, email = $email, " +
                "notes = $notes, updated_at = $now WHERE id = $id;";
            // AddFields also binds $digits from the new phone, so an edit keeps phone_digits in
            // step with phone.
            AddFields(cmd, name, phone, email, notes, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            cmd.Parameters.AddWithValue("$id", id);
            // An id with no row updates nothing and raises no error; ContactsChanged still fires.
            await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        ContactsChanged?.Invoke(this, EventArgs.Empty);
    }

    public async Task DeleteAsync(long id, CancellationToken cancellationToken = default)
    {
        await using (var conn = await _factory.OpenAsync(cancellationToken).ConfigureAwait(false))
        await using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "DELETE FROM contacts WHERE id = $id;";
            cmd.Parameters.AddWithValue("$id", id);
            await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        // This fires even when no row had that id.
        ContactsChanged?.Invoke(this, EventArgs.Empty);
    }

    private static void AddFields(SqliteCommand cmd, string name, string phone, string? email, string? notes, long now)
    {
        cmd.Parameters.AddWithValue("$name", name);
        cmd.Parameters.AddWithValue("$phone", phone);
        cmd.Parameters.AddWithValue("$digits", Digits(phone));
        // A null email or notes is stored as SQL NULL, which QueryAsync turns back into null
        // through IsDBNull.
        cmd.Parameters.AddWithValue("$email", (object?)email ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$notes", (object?)notes ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$now", now);
    }

    /// <summary>
    /// Keeps, in order, only the characters for which char.IsDigit is true, which includes
    /// non-ASCII decimal digits; null gives an empty string.
    /// </summary>
    private static string Digits(string? value) => new((value ?? string.Empty).Where(char.IsDigit).ToArray());

    /// <summary>
    /// The list is fully built before the reader, command and connection are disposed on return, so
    /// callers never hold an open reader.
    /// </summary>
    private async Task<IReadOnlyList<Contact>> QueryAsync(string sql, Action<SqliteParameterCollection> bind, CancellationToken cancellationToken)
    {
        await using var conn = await _factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        bind(cmd.Parameters);
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        var list = new List<Contact>();
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Name and phone are read as non-null strings, matching AddFields, which always binds
            // them; columns 5 and 6 are Unix milliseconds.
            list.Add(new Contact(
                reader.GetInt64(0),
                reader.GetString(1),
                reader.GetString(2),
                reader.IsDBNull(3) ? null : reader.GetString(3),
                reader.IsDBNull(4) ? null : reader.GetString(4),
                DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64(5)),
                DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64(6))));
        }
        return list;
    }
}
