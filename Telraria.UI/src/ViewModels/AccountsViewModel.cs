/*
 * Presents the account manager's accounts as rows that carry a registration status label, and
 * rebuilds the list whenever the manager reports an account or registration change. Both event
 * handlers post the same full Refresh through the dispatcher, which clears and refills the backing
 * collection exposed read-only as Items and updates IsEmpty. Commands either raise EditRequested
 * or call the manager to enable, set as default or remove an account, logging failures instead of
 * rethrowing. Dispose detaches the event handlers.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Telraria.Core.Enums;
using Telraria.Core.Events;
using Telraria.Core.Models;
using Telraria.Core.Services;
using Telraria.UI.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;

namespace Telraria.UI.ViewModels;

public sealed partial class AccountsViewModel : ObservableObject, IDisposable
{
    private readonly IAccountManager _manager;
    private readonly IUiDispatcher _dispatcher;
    private readonly ILogger<AccountsViewModel> _logger;

    private readonly ObservableCollection<AccountRowViewModel> _items = new();

    [ObservableProperty] private bool _isEmpty;

    /// <summary>Raised when the user wants to edit a specific account; null means "new account".</summary>
    public event EventHandler<AccountConfig?>? EditRequested;

    public AccountsViewModel(IAccountManager manager, IUiDispatcher dispatcher, ILogger<AccountsViewModel> logger)
    {
        _manager = manager;
        _dispatcher = dispatcher;
        _logger = logger;

        // Items wraps _items, so consumers see every change Refresh makes but cannot modify the
        // list themselves.
        Items = new ReadOnlyObservableCollection<AccountRowViewModel>(_items);
        _manager.AccountsChanged += OnChanged;
        _manager.RegistrationStatusChanged += OnRegistrationChanged;
        // Events only cover later changes, so the first fill happens here; subscribing first means
        // a change in between still triggers a refresh.
        Refresh();
    }

    public ReadOnlyObservableCollection<AccountRowViewModel> Items { get; }

    /// <summary>
    /// The event payloads are ignored and the whole list is rebuilt each time.
    /// </summary>
    private void OnChanged(object? sender, EventArgs e) => _dispatcher.Post(Refresh);
    private void OnRegistrationChanged(object? sender, AccountSourcedEventArgs<RegistrationStatusChangedEventArgs> e)
        => _dispatcher.Post(Refresh);

    private void Refresh()
    {
        // Rows are immutable snapshots, so rebuilding is how a new status reaches the UI.
        _items.Clear();
        foreach (var c in _manager.Accounts)
        {
            var session = _manager.GetSession(c.Id);
            // An account without a session counts as Unregistered, which the row shows as
            // Desconectado or Desabilitado depending on IsEnabled.
            var status = session?.Status ?? RegistrationStatus.Unregistered;
            _items.Add(new AccountRowViewModel(c, status));
        }
        IsEmpty = _items.Count == 0;
    }

    [RelayCommand]
    private void AddNew() => EditRequested?.Invoke(this, null);

    [RelayCommand]
    private void Edit(AccountRowViewModel? row)
    {
        if (row is null) return;
        EditRequested?.Invoke(this, row.Config);
    }

    [RelayCommand]
    private async Task ToggleEnabledAsync(AccountRowViewModel? row)
    {
        if (row is null) return;
        // This inverts the row's snapshot value, so a row built while enabled requests false; any
        // exception is logged and the command completes normally.
        try { await _manager.SetEnabledAsync(row.Config.Id, !row.Config.IsEnabled); }
        catch (Exception ex) { _logger.LogError(ex, "ToggleEnabled failed for {Id}", row.Config.Id); }
    }

    [RelayCommand]
    private async Task SetDefaultAsync(AccountRowViewModel? row)
    {
        if (row is null) return;
        try { await _manager.SetDefaultAsync(row.Config.Id); }
        catch (Exception ex) { _logger.LogError(ex, "SetDefault failed for {Id}", row.Config.Id); }
    }

    [RelayCommand]
    private async Task RemoveAsync(AccountRowViewModel? row)
    {
        if (row is null) return;
        try { await _manager.RemoveAccountAsync(row.Config.Id); }
        catch (Exception ex) { _logger.LogError(ex, "Remove failed for {Id}", row.Config.Id); }
    }

    /// <summary>
    /// Without unsubscribing, the manager keeps this instance alive and keeps posting refreshes to
    /// it.
    /// </summary>
    public void Dispose()
    {
        _manager.AccountsChanged -= OnChanged;
        _manager.RegistrationStatusChanged -= OnRegistrationChanged;
    }
}

/// <summary>
/// Holds one account and its status as they were when Refresh ran.
/// </summary>
public sealed class AccountRowViewModel
{
    public AccountRowViewModel(AccountConfig config, RegistrationStatus status)
    {
        Config = config;
        Status = status;
    }

    public AccountConfig Config { get; }
    public RegistrationStatus Status { get; }

    /// <summary>
    /// With a blank display name and username 201 this gives "Ramal 201"; otherwise it gives "Front
    /// desk (201)".
    /// </summary>
    public string DisplayLabel => string.IsNullOrWhiteSpace(Config.DisplayName)
        ? $"Ramal {Config.Username}"
        : $"{Config.DisplayName} ({Config.Username})";

    /// <summary>
    /// Unregistered is split by IsEnabled, and any status not listed shows a dash.
    /// </summary>
    public string StatusLabel => Status switch
    {
        RegistrationStatus.Registered => "Registrado",
        RegistrationStatus.Registering => "Conectando…",
        RegistrationStatus.Failed => "Falha no registro",
        RegistrationStatus.Unregistered when Config.IsEnabled => "Desconectado",
        RegistrationStatus.Unregistered => "Desabilitado",
        _ => "—"
    };
}
