/*
 * Runs the UI view models and call-history recording against the program's real service container,
 * with each test building its own UiServices on a fresh temporary database and disposing it
 * through await using. Call tests register a far extension with PbxSession and drive both ends of
 * the call. Registration, signalling and database loads finish asynchronously, so the tests poll
 * with UiServices.Eventually rather than asserting at once. The "pbx" collection stops these tests
 * from running in parallel with other tests in that collection.
 */
using Microsoft.Extensions.DependencyInjection;
using Telraria.Core.Enums;
using Telraria.Core.Models;
using Telraria.Core.Services;
using Telraria.UI.Services;
using Telraria.UI.ViewModels;
using Xunit;

namespace Telraria.Tests;

/// <summary>
/// The view models and call-history recording on the program's own services: SQLite on a
/// temporary file and AccountManager on the stand-in PBX.
/// </summary>
[Collection("pbx")]
public sealed class ViewModelTests
{
    [Fact]
    public async Task Dialpad_DialsEnteredDigitsThroughDefaultSession_ThenOffersTheNumber()
    {
        await using var ui = new UiServices();
        // Resolving CallHistoryRecorder before any call is placed means it already exists while
        // the call runs, so the finished call can reach the history that is read back at the end.
        ui.Get<CallHistoryRecorder>();
        var mine = await ui.AccountAsync("1001");
        await using var far = await PbxSession.RegisteredAsync("1002");
        var dialpad = ui.Get<DialpadViewModel>();

        // Keys 1,0,0,2,9 followed by one delete leave "1002", the far extension; DialCommand then
        // places the call through the default session added by AccountAsync.
        foreach (var key in new[] { "1", "0", "0", "2", "9" }) dialpad.PressKeyCommand.Execute(key);
        dialpad.DeleteLastCommand.Execute(null);
        await dialpad.DialCommand.ExecuteAsync(null);

        // Each side sees the other extension as the remote party, which shows that the call really
        // went through the PBX.
        var incoming = await far.IncomingCall();
        Assert.Equal("1001", incoming.Call.RemoteParty);
        Assert.Equal("1002", mine.ActiveCall!.RemoteParty);
        await mine.HangupAsync();

        // A fresh view model from the container reads recent destinations from stored history.
        // LoadRecentAsync runs again on every poll because the entry is written some time after
        // hangup.
        var next = ui.Get<DialpadViewModel>();
        await UiServices.Eventually(async () => { await next.LoadRecentAsync(); return next.RecentDestinations.Count == 1; });
        Assert.Equal("1002", next.RecentDestinations[0]);
        // Picking a recent destination copies that number into EnteredDigits, ready to dial.
        next.PickRecentCommand.Execute("1002");
        Assert.Equal("1002", next.EnteredDigits);
    }

    [Fact]
    public async Task Dialpad_ShowsHintInsteadOfDialling()
    {
        await using var ui = new UiServices();
        var dialpad = ui.Get<DialpadViewModel>();

        // Digits that are only spaces count as empty, so dialling sets a hint instead of placing a
        // call.
        dialpad.EnteredDigits = "  ";
        await dialpad.DialCommand.ExecuteAsync(null);
        Assert.Equal("Digite um número", dialpad.Hint);

        // No account has been added here, so there is no default session and the hint changes to
        // say so.
        dialpad.EnteredDigits = "1002";
        await dialpad.DialCommand.ExecuteAsync(null);
        Assert.Equal("Nenhuma conta padrão configurada", dialpad.Hint);
        // ClearCommand resets both the digits and the hint, taking the hint back to null.
        dialpad.ClearCommand.Execute(null);
        Assert.Equal(("", null), (dialpad.EnteredDigits, dialpad.Hint));
    }

    [Fact]
    public async Task History_ListsRaisesDialAndSaveAsContact_Clears()
    {
        await using var ui = new UiServices();
        var history = ui.Get<ICallHistoryService>();
        var start = DateTimeOffset.UtcNow;
        // The two entries are one minute apart and the list shows the newest first. The outgoing
        // entry has a display name, so its label is that name; the incoming one has none and falls
        // back to its number.
        await history.RecordAsync(new CallHistoryEntry(0, Guid.NewGuid(), CallDirection.Incoming, "1002", null, start, null, start, 0, CallOutcome.Missed));
        await history.RecordAsync(new CallHistoryEntry(0, Guid.NewGuid(), CallDirection.Outgoing, "1003", "Carla", start.AddMinutes(1), null, start.AddMinutes(1), 0, CallOutcome.Failed));
        var vm = ui.Get<HistoryViewModel>();
        // The view model starts loading by itself once resolved, so the test waits for both rows
        // and for IsLoading to turn false.
        await UiServices.Eventually(() => vm.Items.Count == 2 && !vm.IsLoading);
        Assert.Equal(new[] { "Carla", "1002" }, vm.Items.Select(r => r.PartyLabel));
        Assert.Equal(new[] { "Falhou", "Perdida" }, vm.Items.Select(r => r.OutcomeLabel));

        var dialled = new List<string>();
        var saved = new List<string>();
        vm.DialRequested += (_, number) => dialled.Add(number);
        vm.SaveAsContactRequested += (_, number) => saved.Add(number);
        // These commands do not dial or save anything themselves; they raise events that carry the
        // row's number.
        vm.DialCommand.Execute(vm.Items[0]);
        vm.SaveAsContactCommand.Execute(vm.Items[1]);
        Assert.Equal(new[] { "1003" }, dialled);
        Assert.Equal(new[] { "1002" }, saved);

        // Clear empties both the visible list and the stored history.
        await vm.ClearCommand.ExecuteAsync(null);
        Assert.True(vm.IsEmpty);
        Assert.Empty(vm.Items);
        Assert.Empty(await history.GetRecentAsync());
    }

    [Fact]
    public async Task AccountEdit_AddsAndUpdatesThroughAccountManager()
    {
        await using var ui = new UiServices();
        var edit = ui.Get<AccountEditViewModel>();
        var saves = 0;
        edit.Saved += (_, _) => saves++;

        edit.BindToNew();
        (edit.Username, edit.Password, edit.DisplayName) = (" 1003 ", "senha1003", " Recepção ");
        await edit.SaveCommand.ExecuteAsync(null);
        var added = Assert.Single(ui.Accounts.Accounts);
        Assert.Equal(("1003", "Recepção", true, true), (added.Username, added.DisplayName, added.IsDefault, added.IsEnabled));
        Assert.Equal(RegistrationStatus.Registered, ui.Accounts.GetSession(added.Id)!.Status);

        // Editing loads the stored password into the form. Saving a wrong password updates the
        // same Id and re-registers, and that registration fails; Saved fires once per successful
        // save, giving 2.
        edit.BindToExisting(added);
        Assert.Equal(("Editar conta", "senha1003"), (edit.Title, edit.Password));
        (edit.Password, edit.DisplayName) = ("errada", "Balcão");
        await edit.SaveCommand.ExecuteAsync(null);
        var updated = Assert.Single(ui.Accounts.Accounts);
        Assert.Equal((added.Id, "Balcão", "errada"), (updated.Id, updated.DisplayName, updated.Password));
        Assert.Equal(RegistrationStatus.Failed, ui.Accounts.GetSession(added.Id)!.Status);
        Assert.Equal(2, saves);
    }

    [Fact]
    public async Task AccountEdit_MissingField_ShowsMessageAndSavesNothing()
    {
        await using var ui = new UiServices();
        var edit = ui.Get<AccountEditViewModel>();
        // Any Saved event here fails the test, because invalid input must not be stored.
        edit.Saved += (_, _) => Assert.Fail("Saved raised");
        edit.BindToNew();

        // The extension is checked before the password, so each save reports the first field that
        // is missing.
        edit.Password = "senha1003";
        await edit.SaveCommand.ExecuteAsync(null);
        Assert.Equal("Informe o ramal", edit.ErrorMessage);

        (edit.Username, edit.Password) = ("1003", "");
        await edit.SaveCommand.ExecuteAsync(null);
        Assert.Equal("Informe a senha", edit.ErrorMessage);
        Assert.Empty(ui.Accounts.Accounts);
    }

    [Fact]
    public async Task ContactEdit_SavesNewAndExisting_EmptyNameShowsMessage()
    {
        await using var ui = new UiServices();
        var contacts = ui.Get<IContactService>();
        var edit = ui.Get<ContactEditViewModel>();

        // A phone number without a name is rejected and nothing is written.
        edit.BindToNew();
        edit.Phone = "1002";
        await edit.SaveCommand.ExecuteAsync(null);
        Assert.Equal("Informe o nome", edit.ErrorMessage);
        Assert.Empty(await contacts.GetAllAsync());

        // Passing a number prefills Phone. The name is trimmed, and an e-mail made only of spaces
        // is stored as null.
        edit.BindToNew("1002");
        (edit.Name, edit.Email) = (" Ana ", "  ");
        await edit.SaveCommand.ExecuteAsync(null);
        var added = Assert.Single(await contacts.GetAllAsync());
        Assert.Equal(("Ana", "1002", null), (added.Name, added.Phone, added.Email));

        // Binding to an existing contact makes the save update that record by its Id rather than
        // add a new one.
        edit.BindToExisting(added);
        edit.Name = "Ana Souza";
        await edit.SaveCommand.ExecuteAsync(null);
        Assert.Equal("Ana Souza", (await contacts.GetByIdAsync(added.Id))!.Name);
    }

    [Fact]
    public async Task Contacts_SearchesAndDeletes()
    {
        await using var ui = new UiServices();
        var contacts = ui.Get<IContactService>();
        await contacts.AddAsync("Ana", "1002", null, null);
        await contacts.AddAsync("Bruno", "1003", null, null);
        var vm = ui.Get<ContactsViewModel>();
        await UiServices.Eventually(() => vm.Items.Count == 2 && !vm.IsLoading);

        // Setting SearchQuery reloads the list with a filter; "Bru" matches only one of the two
        // contacts.
        vm.SearchQuery = "Bru";
        await UiServices.Eventually(() => vm.Items.Count == 1 && !vm.IsLoading);
        var bruno = vm.Items[0];
        Assert.Equal("Bruno", bruno.Name);

        // After the delete the list reloads under the same filter, and the remaining contact does
        // not match it, so the view ends up empty even though that contact is still stored.
        await vm.DeleteCommand.ExecuteAsync(bruno);
        await UiServices.Eventually(() => vm.IsEmpty && !vm.IsLoading);
        Assert.Equal(new[] { "Ana" }, (await contacts.GetAllAsync()).Select(c => c.Name));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task IncomingCall_AnswerOrRejectReachesTheSession(bool answer)
    {
        await using var ui = new UiServices();
        // The caller's number matches this contact, so the popup shows the contact's name and
        // takes initials from the first letter of each of its two words.
        await ui.Get<IContactService>().AddAsync("Bruno Lima", "1002", null, null);
        await ui.AccountAsync("1001");
        var popups = new List<(ISipService Session, Call Call)>();
        // The manager-level event gives the account's session and the call, the same pair that
        // BindTo needs.
        ui.Accounts.IncomingCallReceived += (_, e) => popups.Add((ui.Accounts.GetSession(e.AccountId)!, e.Args.Call));
        await using var far = await PbxSession.RegisteredAsync("1002");

        await far.Sip.CallAsync("1001");
        await UiServices.Eventually(() => popups.Count == 1);
        var vm = ui.Get<IncomingCallViewModel>();
        var closed = false;
        vm.Closed += (_, _) => closed = true;
        vm.BindTo(popups[0].Session, popups[0].Call);
        // The name is looked up asynchronously after BindTo, so the test waits before checking it.
        await UiServices.Eventually(() => vm.RemotePartyDisplay == "Bruno Lima");
        Assert.Equal("BL", vm.Initials);

        if (answer)
        {
            // Answering makes the far side reach Active; the far side then hangs up so the call
            // ends.
            await vm.AnswerCommand.ExecuteAsync(null);
            await far.CallReaches(CallState.Active);
            await far.Sip.HangupAsync();
        }
        else
        {
            // Rejecting sends 603 Decline, and the far side sees that as the reason the call
            // ended.
            await vm.RejectCommand.ExecuteAsync(null);
            Assert.Equal("603 Decline", (await far.CallReaches(CallState.Ended)).Reason);
        }
        // Closed fires after either answering or rejecting.
        Assert.True(closed);
        vm.Dispose();
    }

    [Theory]
    [InlineData(CallDirection.Incoming, "answer", CallOutcome.Answered)]
    [InlineData(CallDirection.Incoming, "reject", CallOutcome.Rejected)]
    [InlineData(CallDirection.Incoming, "cancel", CallOutcome.Missed)]
    [InlineData(CallDirection.Outgoing, "answer", CallOutcome.OutgoingAnswered)]
    [InlineData(CallDirection.Outgoing, "reject", CallOutcome.Failed)]
    [InlineData(CallDirection.Outgoing, "cancel", CallOutcome.OutgoingMissed)]
    public async Task FinishedCall_IsRecordedOnceWithItsOutcome(CallDirection direction, string ending, CallOutcome expected)
    {
        await using var ui = new UiServices();
        ui.Get<CallHistoryRecorder>();
        await ui.Get<IContactService>().AddAsync("Bruno", "1002", null, null);
        var mine = await ui.AccountAsync("1001");
        await using var far = await PbxSession.RegisteredAsync("1002");
        // The cast gives both tuple arms the type ISipService, so caller and callee can swap roles
        // with the direction.
        var (caller, callee) = direction == CallDirection.Incoming ? ((ISipService)far.Sip, mine) : (mine, far.Sip);

        await caller.CallAsync(direction == CallDirection.Incoming ? "1001" : "1002");
        // Both sides must be ringing before any ending starts; "cancel" means the caller hangs up
        // while the call is still ringing.
        await UiServices.Eventually(() => callee.ActiveCall?.State == CallState.Ringing && caller.ActiveCall?.State == CallState.Ringing);
        switch (ending)
        {
            case "answer":
                await callee.AnswerAsync();
                await UiServices.Eventually(() => caller.ActiveCall?.State == CallState.Active);
                // Waiting 1.1 s pushes an answered call's duration to at least one second, which
                // the duration assertion depends on.
                await Task.Delay(1100);
                await caller.HangupAsync();
                break;
            case "reject":
                await callee.RejectAsync();
                break;
            default:
                await caller.HangupAsync();
                break;
        }

        var history = ui.Get<ICallHistoryService>();
        await UiServices.Eventually(async () => (await history.GetRecentAsync()).Count > 0);
        // The extra 200 ms gives a second, duplicate record time to show up before Assert.Single
        // checks that only one exists.
        await Task.Delay(200);
        var entry = Assert.Single(await history.GetRecentAsync());
        // The display name comes from the matching contact, whichever side placed the call.
        Assert.Equal((direction, "1002", "Bruno", expected), (entry.Direction, entry.RemoteParty, entry.DisplayName, entry.Outcome));
        Assert.Equal(ending == "answer", entry.DurationSeconds >= 1);
        Assert.NotNull(entry.EndedAt);
    }

    [Fact]
    public async Task MainWindow_ShowsRegistrationFailureReason_AndNavigatesTheContentViews()
    {
        await using var ui = new UiServices();
        // Not taken from the container, which would dispose it: its Dispose closes windows.
        var main = ActivatorUtilities.CreateInstance<MainWindowViewModel>(ui.Provider);

        // Because the dispatcher runs posted actions inline, the failed registration and its
        // reason already show on the main window when AddAccountAsync returns.
        await ui.Accounts.AddAccountAsync("1003", "errada", "", true, true);
        Assert.Equal(("Falha no registro", "403 Forbidden", "Ramal 1003"), (main.StatusText, main.LastErrorReason, main.AccountDescription));

        // Each navigation command replaces CurrentContent with the view model for that section.
        main.ShowHistoryCommand.Execute(null);
        Assert.IsType<HistoryViewModel>(main.CurrentContent);
        main.ShowContactsCommand.Execute(null);
        Assert.IsType<ContactsViewModel>(main.CurrentContent);
        main.ShowAccountsCommand.Execute(null);
        Assert.IsType<AccountsViewModel>(main.CurrentContent);
        main.ShowDialpadCommand.Execute(null);
        Assert.IsType<DialpadViewModel>(main.CurrentContent);
    }
}
