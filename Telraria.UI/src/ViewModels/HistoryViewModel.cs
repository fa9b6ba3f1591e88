/*
 * Loads recent call entries from the history service into an observable collection of row
 * wrappers. Per-row Dial and Save-as-contact commands become events carrying the entry's remote
 * party, for other code to act on. IsLoading is set for the length of every load, and IsEmpty is
 * set afterwards, including true when the load fails. ClearAsync asks the service to clear and
 * then reloads, so the list shows what the store holds whether or not the clear worked.
 * HistoryRowViewModel turns one entry into the text shown on its row.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Telraria.Core.Enums;
using Telraria.Core.Formatting;
using Telraria.Core.Models;
using Telraria.Core.Services;
using Microsoft.Extensions.Logging;

namespace Telraria.UI.ViewModels;

/// <summary>
/// The recent calls, newest first, with Dial and Save-as-contact per row and Clear for the whole
/// list.
/// </summary>
public sealed partial class HistoryViewModel : ObservableObject
{
    private readonly ICallHistoryService _history;
    private readonly ILogger<HistoryViewModel> _logger;

    private readonly ObservableCollection<HistoryRowViewModel> _items = new();

    [ObservableProperty] private bool _isEmpty;
    [ObservableProperty] private bool _isLoading;

    public ReadOnlyObservableCollection<HistoryRowViewModel> Items { get; }

    /// <summary>Both carry the entry's number.</summary>
    public event EventHandler<string>? DialRequested;
    public event EventHandler<string>? SaveAsContactRequested;

    public HistoryViewModel(ICallHistoryService history, ILogger<HistoryViewModel> logger)
    {
        _history = history;
        _logger = logger;
        Items = new ReadOnlyObservableCollection<HistoryRowViewModel>(_items);

        // LoadAsync catches and logs its own failures.
        _ = LoadAsync();
    }

    public async Task LoadAsync()
    {
        IsLoading = true;
        try
        {
            var rows = await _history.GetRecentAsync();
            // Rows are replaced only after the query returns, and each entry gets a new wrapper.
            _items.Clear();
            foreach (var entry in rows) _items.Add(new HistoryRowViewModel(entry));
            IsEmpty = _items.Count == 0;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load call history");
            IsEmpty = true;
        }
        finally
        {
            // In finally, so the flag drops after both a successful and a failed load.
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void Dial(HistoryRowViewModel? row)
    {
        // A null parameter is ignored and no event is raised.
        if (row is null) return;
        DialRequested?.Invoke(this, row.Entry.RemoteParty);
    }

    [RelayCommand]
    private void SaveAsContact(HistoryRowViewModel? row)
    {
        if (row is null) return;
        SaveAsContactRequested?.Invoke(this, row.Entry.RemoteParty);
    }

    [RelayCommand]
    private async Task ClearAsync()
    {
        try
        {
            await _history.ClearAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to clear call history");
        }
        // Reloads even after a failed clear, so the list shows whatever the store still holds.
        await LoadAsync();
    }
}

/// <summary>
/// Wraps one entry unchanged; every label is computed again on each read.
/// </summary>
public sealed class HistoryRowViewModel
{
    public HistoryRowViewModel(CallHistoryEntry entry)
    {
        Entry = entry;
    }

    public CallHistoryEntry Entry { get; }

    /// <summary>The contact name when one was matched, otherwise the formatted number.</summary>
    public string PartyLabel => string.IsNullOrWhiteSpace(Entry.DisplayName)
        ? PhoneFormatter.Format(Entry.RemoteParty)
        : Entry.DisplayName;

    /// <summary>
    /// The stored time is converted to this machine's zone. For example, 14:05 UTC shows as 11:05
    /// at UTC−3, formatted day/month/year.
    /// </summary>
    public string WhenLabel => Entry.StartedAt.ToLocalTime().ToString("dd/MM/yyyy HH:mm");

    /// <summary>
    /// Any value not listed shows a dash.
    /// </summary>
    public string OutcomeLabel => Entry.Outcome switch
    {
        CallOutcome.Answered => "Recebida",
        CallOutcome.Missed => "Perdida",
        CallOutcome.Rejected => "Recusada",
        CallOutcome.OutgoingAnswered => "Realizada",
        CallOutcome.OutgoingMissed => "Não atendida",
        CallOutcome.Failed => "Falhou",
        _ => "—"
    };

    /// <summary>For example 75 s reads "01:15".</summary>
    public string DurationLabel => TimeSpan.FromSeconds(Entry.DurationSeconds).ToString(@"mm\:ss");
}
