/*
 * Holds the number being dialled in EnteredDigits. Key presses, delete, clear and picks from the
 * recent list change it, and Dial hands it to the default account's session. Hint carries at most
 * one status or error message, and most edits clear it. The recent list is read from call history
 * once at construction and again on each LoadRecentAsync call. The view sees it through a
 * read-only wrapper over the same collection.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Telraria.Core.Services;
using Telraria.UI.Services.Audio;
using Microsoft.Extensions.Logging;

namespace Telraria.UI.ViewModels;

/// <summary>
/// Number entry: keys with their DTMF tone, delete and clear, the latest dialled numbers to pick
/// from, and Dial through the default account's session.
/// </summary>
public sealed partial class DialpadViewModel : ObservableObject
{
    private readonly IAccountManager _accounts;
    private readonly ICallHistoryService _history;
    private readonly IDtmfTonePlayer _dtmf;
    private readonly ILogger<DialpadViewModel> _logger;

    /// <summary>
    /// Changed only by LoadRecentAsync. RecentDestinations wraps it, so the view sees every change
    /// but cannot edit it.
    /// </summary>
    private readonly ObservableCollection<string> _recentDestinations = new();

    [ObservableProperty] private string _enteredDigits = string.Empty;
    [ObservableProperty] private string? _hint;

    public ReadOnlyObservableCollection<string> RecentDestinations { get; }

    public DialpadViewModel(
        IAccountManager accounts,
        ICallHistoryService history,
        IDtmfTonePlayer dtmf,
        ILogger<DialpadViewModel> logger)
    {
        _accounts = accounts;
        _history = history;
        _dtmf = dtmf;
        _logger = logger;
        RecentDestinations = new ReadOnlyObservableCollection<string>(_recentDestinations);

        // LoadRecentAsync catches and logs its own failures.
        _ = LoadRecentAsync();
    }

    public async Task LoadRecentAsync()
    {
        try
        {
            var rows = await _history.GetRecentDestinationsAsync();
            // Cleared only after the query returns, so a failed load keeps the previous list.
            _recentDestinations.Clear();
            foreach (var number in rows) _recentDestinations.Add(number);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load recent destinations");
        }
    }

    /// <summary>Registration changed somewhere, so a hint about the default account may be stale.</summary>
    public void NotifyExternalStateChanged() => Hint = null;

    [RelayCommand]
    private void PressKey(string key)
    {
        if (string.IsNullOrEmpty(key)) return;
        // Only the first character counts, so a parameter of "12" plays and appends just '1'.
        _dtmf.Play(key[0]);
        EnteredDigits += key[0];
        Hint = null;
    }

    [RelayCommand]
    private void DeleteLast()
    {
        // The range ..^1 drops the last character. With nothing entered, nothing happens.
        if (EnteredDigits.Length > 0) EnteredDigits = EnteredDigits[..^1];
    }

    [RelayCommand]
    private void Clear()
    {
        EnteredDigits = string.Empty;
        Hint = null;
    }

    [RelayCommand]
    private void PickRecent(string number)
    {
        if (string.IsNullOrEmpty(number)) return;
        EnteredDigits = number;
        Hint = null;
    }

    [RelayCommand]
    private async Task DialAsync()
    {
        // Only the copy is trimmed; EnteredDigits itself is left as typed. A string of only spaces
        // counts as empty.
        var number = EnteredDigits.Trim();
        if (number.Length == 0)
        {
            Hint = "Digite um número";
            return;
        }
        // Read at dial time, so the current default account is used even if it changed after the
        // view opened.
        var session = _accounts.DefaultSession;
        if (session is null)
        {
            Hint = "Nenhuma conta padrão configurada";
            return;
        }

        // Clears any earlier failure before the call starts.
        Hint = null;
        try
        {
            await session.CallAsync(number);
        }
        catch (Exception ex)
        {
            // EnteredDigits stays as it was, so the same number can be dialled again.
            _logger.LogError(ex, "Call to {Number} failed", number);
            Hint = $"Falha: {ex.Message}";
        }
    }
}
