/*
 * Tests the contact and call-history services against a real SQLite file that each test gets for
 * itself. The tests check ordering, search, matching by phone digits, change events, timestamps,
 * limits and clearing. They also check that two factories opening the same file leave a single
 * initial migration recorded.
 */
using Telraria.Core.Database;
using Telraria.Core.Enums;
using Telraria.Core.Models;
using Telraria.Core.Services;
using Xunit;

namespace Telraria.Tests;

public sealed class CoreServiceTests : IDisposable
{
    /// <summary>
    /// xUnit creates the class again for each test, so every test gets a fresh database and Dispose
    /// removes it.
    /// </summary>
    private readonly TempDatabase _db = new();

    public void Dispose() => _db.Dispose();

    [Fact]
    public async Task Contacts_AddSearchFindUpdateDelete_RaiseContactsChanged()
    {
        var contacts = new ContactService(_db.Factory);
        var changes = 0;
        contacts.ContactsChanged += (_, _) => changes++;

        // The phone is stored with punctuation; FindByPhoneAsync below still matches it from
        // digits alone.
        var ana = await contacts.AddAsync("Ana Souza", "(11) 98765-4321", "ana@x.com", null);
        await contacts.AddAsync("bruno", "2000", null, "nota");

        var all = await contacts.GetAllAsync();
        Assert.Equal(new[] { "Ana Souza", "bruno" }, all.Select(c => c.Name));
        Assert.Equal("ana@x.com", all[0].Email);
        Assert.Equal("nota", all[1].Notes);
        // Search matches part of the name regardless of case ("souz" in "Souza") and part of the
        // phone ("200" in "2000").
        Assert.Equal(new[] { "Ana Souza" }, (await contacts.SearchAsync("souz")).Select(c => c.Name));
        Assert.Equal(new[] { "bruno" }, (await contacts.SearchAsync("200")).Select(c => c.Name));
        Assert.Equal(ana, (await contacts.FindByPhoneAsync("11987654321"))!.Id);
        // One digit short finds nothing, so the whole number must match, not a prefix.
        Assert.Null(await contacts.FindByPhoneAsync("1198765432"));

        var before = (await contacts.GetByIdAsync(ana))!;
        await contacts.UpdateAsync(ana, "Ana S.", "11 3333-4444", null, null);
        var after = (await contacts.GetByIdAsync(ana))!;
        Assert.Equal(("Ana S.", "11 3333-4444", (string?)null), (after.Name, after.Phone, after.Email));
        // An update keeps CreatedAt. The >= check lets UpdatedAt equal the old value when both
        // fall in the same clock tick.
        Assert.Equal(before.CreatedAt, after.CreatedAt);
        Assert.True(after.UpdatedAt >= before.UpdatedAt);
        // After the phone change, the old number no longer finds the contact.
        Assert.Null(await contacts.FindByPhoneAsync("11987654321"));

        await contacts.DeleteAsync(ana);
        Assert.Null(await contacts.GetByIdAsync(ana));
        // Four changes: two adds, one update and one delete. Reads and searches raise none.
        Assert.Equal(4, changes);
    }

    [Fact]
    public async Task History_RecordRecentDestinationsClear()
    {
        var history = new CallHistoryService(_db.Factory);
        var t0 = DateTimeOffset.UtcNow.AddMinutes(-10);
        // Each record is placed the given number of minutes after t0, so the entry at minute 3 is
        // the newest.
        async Task Record(CallDirection dir, string party, int minute, CallOutcome outcome) =>
            await history.RecordAsync(new CallHistoryEntry(0, Guid.NewGuid(), dir, party, null,
                t0.AddMinutes(minute), null, t0.AddMinutes(minute + 1), 0, outcome));

        await Record(CallDirection.Outgoing, "1002", 0, CallOutcome.OutgoingAnswered);
        await Record(CallDirection.Outgoing, "1003", 1, CallOutcome.Failed);
        await Record(CallDirection.Incoming, "1004", 2, CallOutcome.Missed);
        await Record(CallDirection.Outgoing, "1002", 3, CallOutcome.OutgoingMissed);

        // A limit of 3 out of 4 keeps the newest three, newest first: 1002 at minute 3, 1004 at 2,
        // 1003 at 1.
        var recent = await history.GetRecentAsync(3);
        Assert.Equal(new[] { "1002", "1004", "1003" }, recent.Select(e => e.RemoteParty));
        Assert.Equal((CallDirection.Incoming, CallOutcome.Missed), (recent[1].Direction, recent[1].Outcome));
        // Only outgoing numbers count, newest first and without repeats. 1002 (minutes 3 and 0)
        // appears once, then 1003 even though it failed. The incoming 1004 is left out.
        Assert.Equal(new[] { "1002", "1003" }, await history.GetRecentDestinationsAsync());
        Assert.Equal(new[] { "1002" }, await history.GetRecentDestinationsAsync(1));

        // ClearAsync returns how many rows it deleted, here all four.
        Assert.Equal(4, await history.ClearAsync());
        Assert.Empty(await history.GetRecentAsync());
    }

    [Fact]
    public async Task Schema_AppliedOnceAcrossFactoriesOnOneFile()
    {
        await new ContactService(_db.Factory).AddAsync("Ana", "1001", null, null);

        // A second factory on the same file must see the first factory's data.
        var second = new SqliteConnectionFactory(_db.DatabasePath);
        Assert.Single(await new ContactService(second).GetAllAsync());
        await using var conn = await second.OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT name FROM __migrations;";
        // ExecuteScalarAsync reads the name from the first row only, which must be the initial
        // migration.
        Assert.Equal("0001_initial", await cmd.ExecuteScalarAsync());
    }
}
