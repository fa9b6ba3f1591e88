/*
 * Drives the main window by subscribing to the account manager's account, registration, call-state
 * and incoming-call events and posting each one to the UI thread through the dispatcher. There the
 * aggregate status, texts and shown content are recomputed. CurrentContent holds at most one child
 * view model, resolved from the service provider, and every switch disposes the previous one when
 * it is disposable. An incoming call opens a non-modal popup tracked with its account id. The
 * active-call view is tracked the same way, so events from one account do not tear down another
 * account's views.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Telraria.Core.Enums;
using Telraria.Core.Events;
using Telraria.Core.Models;
using Telraria.Core.Services;
using Telraria.UI.Services;
using Telraria.UI.Services.Audio;
using Telraria.UI.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Telraria.UI.ViewModels;

/// <summary>
/// Shell view model. Owns the navigation between the Dialpad / History / Contacts / Accounts / ActiveCall content areas
/// and exposes aggregate registration status across all configured accounts.
/// </summary>
public sealed partial class MainWindowViewModel : ObservableObject, IDisposable
{
    private readonly IAccountManager _accounts;
    private readonly IUiDispatcher _dispatcher;
    private readonly IServiceProvider _services;
    private readonly IExternalToolService _externalTools;
    private readonly RingbackTone _ringback;
    private readonly ILogger<MainWindowViewModel> _logger;

    /// <summary>
    /// Aggregate over enabled accounts that have a session, assigned only in RefreshFromManager.
    /// IsRegistered, CanConnect, CanDisconnect and HasAccounts derive from it or from the account
    /// list without generated notifications, so RefreshFromManager raises them by hand.
    /// </summary>
    [ObservableProperty]
    private RegistrationStatus _status;

    [ObservableProperty]
    private string _statusText = "Desconectado";

    /// <summary>Describes the current account(s) state.</summary>
    [ObservableProperty]
    private string _accountDescription = "Nenhum ramal configurado";

    /// <summary>
    /// Overwritten by every registration event, whichever account raised it.
    /// </summary>
    [ObservableProperty]
    private string? _lastErrorReason;

    [ObservableProperty]
    private object? _currentContent;

    /// <summary>
    /// The popup field and its account id are set and cleared together. A newer incoming call
    /// replaces both, so the earlier popup is no longer tracked here.
    /// </summary>
    private IncomingCallView? _incomingPopup;
    private Guid? _incomingAccountId;
    /// <summary>
    /// Set when an active-call view is created and never cleared, so it only means something while
    /// CurrentContent is an ActiveCallViewModel.
    /// </summary>
    private Guid? _activeCallAccountId;

    public bool IsRustDeskAvailable => _externalTools.IsRustDeskAvailable;

    public string ProductName => "Click Fone";

    public bool IsRegistered => Status == RegistrationStatus.Registered;

    /// <summary>
    /// Status is Unregistered or Failed here and Registered or Registering in CanDisconnect, so
    /// Connect and Disconnect are never enabled together. Example: accounts present and Status
    /// Failed gives true; Registering gives false.
    /// </summary>
    public bool CanConnect =>
        HasAccounts && Status is RegistrationStatus.Unregistered or RegistrationStatus.Failed;

    public bool CanDisconnect =>
        Status is RegistrationStatus.Registered or RegistrationStatus.Registering;

    /// <summary>
    /// Counts every account, disabled ones included.
    /// </summary>
    public bool HasAccounts => _accounts.Accounts.Count > 0;

    public MainWindowViewModel(
        IAccountManager accounts,
        IUiDispatcher dispatcher,
        IServiceProvider services,
        IExternalToolService externalTools,
        RingbackTone ringback,
        ILogger<MainWindowViewModel> logger)
    {
        _accounts = accounts;
        _dispatcher = dispatcher;
        _services = services;
        _externalTools = externalTools;
        _ringback = ringback;
        _logger = logger;

        // Each handler posts its work through _dispatcher rather than touching bound properties in
        // the raising context.
        _accounts.AccountsChanged += OnAccountsChanged;
        _accounts.RegistrationStatusChanged += OnRegistrationStatusChanged;
        _accounts.CallStateChanged += OnCallStateChanged;
        _accounts.IncomingCallReceived += OnIncomingCallReceived;

        // This first refresh runs directly rather than being posted, so Status, texts and content
        // are populated when construction returns.
        RefreshFromManager();
    }

    private void OnAccountsChanged(object? sender, EventArgs e)
    {
        _dispatcher.Post(RefreshFromManager);
    }

    private void OnIncomingCallReceived(object? sender, AccountSourcedEventArgs<IncomingCallEventArgs> e)
    {
        _dispatcher.Post(() =>
        {
            // The session is looked up when the posted action runs; if it no longer exists, no
            // popup is shown.
            var session = _accounts.GetSession(e.AccountId);
            if (session == null) return;
            var vm = _services.GetRequiredService<IncomingCallViewModel>();
            vm.BindTo(session, e.Args.Call);
            var popup = new IncomingCallView(vm);
            _incomingPopup = popup;
            _incomingAccountId = e.AccountId;
            // Tracking is cleared only if this popup is still the tracked one, so closing an older
            // popup does not forget a newer call's popup.
            popup.Closed += (_, _) =>
            {
                if (_incomingPopup == popup)
                {
                    _incomingPopup = null;
                    _incomingAccountId = null;
                }
            };
            popup.Show();
        });
    }

    [RelayCommand(CanExecute = nameof(CanConnect))]
    private async Task ConnectAsync()
    {
        // Only enabled accounts with a session that is neither Registered nor Registering are
        // registered, one after another. A failure is logged and the loop continues: with three
        // accounts where the second throws, the third is still attempted.
        foreach (var account in _accounts.Accounts)
        {
            var session = _accounts.GetSession(account.Id);
            if (session == null || !account.IsEnabled) continue;
            if (session.Status == RegistrationStatus.Registered ||
                session.Status == RegistrationStatus.Registering) continue;
            try
            {
                await session.RegisterAsync(BuildSipAccount(account));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Reconnect failed for {Username}", account.Username);
            }
        }
    }

    [RelayCommand(CanExecute = nameof(CanDisconnect))]
    [SuppressMessage("Style", "UseCancellationTokenWhereAvailable",
        Justification = "This relay command has no CancellationToken parameter to forward.")]
    private async Task DisconnectAsync()
    {
        // Unlike ConnectAsync, every account with a session is unregistered, disabled or already
        // unregistered ones included.
        foreach (var account in _accounts.Accounts)
        {
            var session = _accounts.GetSession(account.Id);
            if (session == null) continue;
            try
            {
                await session.UnregisterAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Disconnect failed for {Username}", account.Username);
            }
        }
    }

    [RelayCommand]
    private void ShowHistory()
    {
        // Re-selecting the shown view does nothing, so no second set of handlers is attached and
        // the view model is not rebuilt.
        if (CurrentContent is HistoryViewModel) return;
        var vm = _services.GetRequiredService<HistoryViewModel>();
        // Picking a number swaps in a new dialpad prefilled with it, disposing whatever is shown
        // at that moment.
        vm.DialRequested += (_, number) => _dispatcher.Post(() =>
        {
            var dialpad = BuildDialpad();
            dialpad.EnteredDigits = number;
            (CurrentContent as IDisposable)?.Dispose();
            CurrentContent = dialpad;
        });
        // OpenContactEditor shows a modal dialog, so this posted action does not finish until the
        // editor closes.
        vm.SaveAsContactRequested += (_, number) => _dispatcher.Post(() =>
            OpenContactEditor(null, number));
        (CurrentContent as IDisposable)?.Dispose();
        CurrentContent = vm;
    }

    [RelayCommand]
    private void ShowContacts()
    {
        if (CurrentContent is ContactsViewModel) return;
        var vm = _services.GetRequiredService<ContactsViewModel>();
        vm.DialRequested += (_, number) => _dispatcher.Post(() =>
        {
            var dialpad = BuildDialpad();
            dialpad.EnteredDigits = number;
            (CurrentContent as IDisposable)?.Dispose();
            CurrentContent = dialpad;
        });
        // The contact is passed as existing, so the editor binds to it rather than to a new
        // contact with a prefilled phone.
        vm.EditRequested += (_, contact) => _dispatcher.Post(() => OpenContactEditor(contact, null));
        (CurrentContent as IDisposable)?.Dispose();
        CurrentContent = vm;
    }

    [RelayCommand]
    private void ShowAccounts()
    {
        if (CurrentContent is AccountsViewModel) return;
        var vm = _services.GetRequiredService<AccountsViewModel>();
        vm.EditRequested += (_, cfg) => _dispatcher.Post(() => OpenAccountEditor(cfg));
        (CurrentContent as IDisposable)?.Dispose();
        CurrentContent = vm;
    }

    private void OpenContactEditor(Contact? existing = null, string? prefillPhone = null)
    {
        var vm = _services.GetRequiredService<ContactEditViewModel>();
        if (existing is not null) vm.BindToExisting(existing);
        else vm.BindToNew(prefillPhone);
        // Owner is null when there is no current application, and the dialog then has no owner
        // window.
        new ContactEditView(vm) { Owner = Application.Current?.MainWindow }.ShowDialog();
    }

    private void OpenAccountEditor(AccountConfig? existing)
    {
        var vm = _services.GetRequiredService<AccountEditViewModel>();
        // A null config from the accounts list opens the editor for a new account.
        if (existing is null) vm.BindToNew();
        else vm.BindToExisting(existing);
        new AccountEditView(vm) { Owner = Application.Current?.MainWindow }.ShowDialog();
    }

    [RelayCommand]
    private void LaunchRustDesk()
    {
        // A false return is only logged; nothing is shown to the user from here.
        if (!_externalTools.LaunchRustDesk())
        {
            _logger.LogWarning("Could not launch RustDesk (path not detected or exec failed)");
        }
    }

    /// <summary>Switches the content area back to the dialpad (used after a transient
    /// sub-view like history/contacts/accounts completes its interaction).</summary>
    [RelayCommand]
    private void ShowDialpad()
    {
        if (CurrentContent is DialpadViewModel) return;
        (CurrentContent as IDisposable)?.Dispose();
        CurrentContent = BuildDialpad();
    }

    /// <summary>Force a re-evaluation of the aggregate state (including HasAccounts) on the UI thread.</summary>
    public void NotifyAccountChanged() => _dispatcher.Post(RefreshFromManager);

    private void OnRegistrationStatusChanged(object? sender, AccountSourcedEventArgs<RegistrationStatusChangedEventArgs> e)
    {
        _dispatcher.Post(() =>
        {
            // The reason is stored before the refresh, so it reflects the account that raised this
            // event even when others are in another state.
            LastErrorReason = e.Args.Reason;
            RefreshFromManager();
        });
    }

    private void OnCallStateChanged(object? sender, AccountSourcedEventArgs<CallStateChangedEventArgs> e)
    {
        _dispatcher.Post(() =>
        {
            // A call missing from the event args falls back to the session's active call; if both
            // are null the call is treated as ended.
            var call = e.Args.Call ?? _accounts.GetSession(e.AccountId)?.ActiveCall;
            UpdateRingback(call);
            if (call == null || call.State == CallState.Ended)
            {
                CloseIncomingPopupOf(e.AccountId);
                // The call view of another account's live call stays.
                if (CurrentContent is ActiveCallViewModel && _activeCallAccountId != e.AccountId) return;
                (CurrentContent as IDisposable)?.Dispose();
                // After an ended call the content becomes a new dialpad only while the aggregate
                // is Registered; otherwise the content area is emptied.
                CurrentContent = Status == RegistrationStatus.Registered ? BuildDialpad() : null;
                return;
            }
            // An inbound call that reaches Active was answered, possibly from the popup
            // itself, so the popup is no longer needed.
            if (call.Direction == CallDirection.Incoming && call.State == CallState.Active)
                CloseIncomingPopupOf(e.AccountId);

            // An existing active-call view is updated in place instead of being rebuilt, so it
            // keeps its bindings for the whole call; another account's call leaves it as it is.
            if (CurrentContent is ActiveCallViewModel active)
            {
                if (_activeCallAccountId == e.AccountId) active.ApplyCallSnapshot(call);
            }
            else
            {
                var session = _accounts.GetSession(e.AccountId);
                // Without a session the current content is left as it is.
                if (session == null) return;
                var vm = _services.GetRequiredService<ActiveCallViewModel>();
                vm.BindTo(session, call);
                (CurrentContent as IDisposable)?.Dispose();
                CurrentContent = vm;
                _activeCallAccountId = e.AccountId;
            }
        });
    }

    /// <summary>
    /// Only the popup of the given account is closed; another account's ringing call keeps its
    /// popup.
    /// </summary>
    private void CloseIncomingPopupOf(Guid accountId)
    {
        // When no popup is tracked _incomingAccountId is null and cannot equal a real account id,
        // so nothing is closed.
        if (_incomingAccountId != accountId) return;
        _incomingPopup?.Close();
        _incomingPopup = null;
        _incomingAccountId = null;
    }

    private void RefreshFromManager()
    {
        var status = ComputeAggregateStatus();
        Status = status;
        // Any status outside the four listed ones shows a dash.
        StatusText = status switch
        {
            RegistrationStatus.Unregistered => "Desconectado",
            RegistrationStatus.Registering => "Conectando…",
            RegistrationStatus.Registered => "Registrado",
            RegistrationStatus.Failed => "Falha no registro",
            _ => "—"
        };
        AccountDescription = BuildAccountDescription();
        OnPropertyChanged(nameof(IsRegistered));
        OnPropertyChanged(nameof(CanConnect));
        OnPropertyChanged(nameof(CanDisconnect));
        OnPropertyChanged(nameof(HasAccounts));
        // The commands re-query CanConnect and CanDisconnect only when told, so this must follow
        // the Status assignment.
        ConnectCommand.NotifyCanExecuteChanged();
        DisconnectCommand.NotifyCanExecuteChanged();

        // Content is refreshed last so it sees the Status just assigned.
        RefreshContent();
    }

    private RegistrationStatus ComputeAggregateStatus()
    {
        // Disabled accounts and accounts without a session are ignored.
        var statuses = _accounts.Accounts
            .Where(a => a.IsEnabled)
            .Select(a => _accounts.GetSession(a.Id))
            .Where(s => s != null)
            .Select(s => s!.Status)
            .ToList();
        if (statuses.Count == 0) return RegistrationStatus.Unregistered;
        // Priority is Registered, then Registering, then Failed only when all are Failed. Example:
        // [Failed, Registered] gives Registered, [Failed, Failed] gives Failed, [Failed,
        // Unregistered] gives Unregistered.
        if (statuses.Any(s => s == RegistrationStatus.Registered)) return RegistrationStatus.Registered;
        if (statuses.Any(s => s == RegistrationStatus.Registering)) return RegistrationStatus.Registering;
        if (statuses.All(s => s == RegistrationStatus.Failed)) return RegistrationStatus.Failed;
        return RegistrationStatus.Unregistered;
    }

    private string BuildAccountDescription()
    {
        var enabled = _accounts.Accounts.Where(a => a.IsEnabled).ToList();
        if (enabled.Count == 0) return "Nenhuma conta configurada";
        var registered = enabled.Count(a => _accounts.GetSession(a.Id)?.Status == RegistrationStatus.Registered);
        // With a single enabled account its display name, or the username when that name is blank,
        // is shown whatever its registration state; the registered count is used only for two or
        // more accounts.
        if (enabled.Count == 1)
        {
            var only = enabled[0];
            return string.IsNullOrWhiteSpace(only.DisplayName)
                ? $"Ramal {only.Username}"
                : only.DisplayName;
        }
        return $"{registered} de {enabled.Count} contas registradas";
    }

    private void RefreshContent()
    {
        // Any aggregate other than Registered clears the content area, an active-call view
        // included.
        if (Status != RegistrationStatus.Registered)
        {
            (CurrentContent as IDisposable)?.Dispose();
            CurrentContent = null;
            return;
        }

        // Unlike the aggregate status, this checks every account, disabled ones included; a call
        // that has not ended on any of them leaves the current content untouched.
        var anyActive = _accounts.Accounts
            .Select(a => _accounts.GetSession(a.Id)?.ActiveCall)
            .Any(c => c != null && c.State != CallState.Ended);
        if (anyActive) return;

        // An existing dialpad is kept and only told to re-read external state, so the same
        // instance stays bound.
        if (CurrentContent is not DialpadViewModel)
        {
            (CurrentContent as IDisposable)?.Dispose();
            CurrentContent = BuildDialpad();
        }
        else
        {
            (CurrentContent as DialpadViewModel)?.NotifyExternalStateChanged();
        }
    }

    private DialpadViewModel BuildDialpad()
    {
        return _services.GetRequiredService<DialpadViewModel>();
    }

    private void UpdateRingback(Call? call)
    {
        // Ringback plays only for an outgoing call that is Initiating or Ringing; a null call, an
        // incoming call or any other state stops it.
        if (call?.Direction == CallDirection.Outgoing &&
            (call.State == CallState.Initiating || call.State == CallState.Ringing))
        {
            _ringback.Start();
        }
        else
        {
            _ringback.Stop();
        }
    }

    // Hands the account credentials to the SIP layer using the configured (or default) server.
    private SipAccount BuildSipAccount(AccountConfig cfg)
    {
        // The variable is read on each registration, and when it is unset the fixed default host
        // is used; port and transport are fixed.
        var server = Environment.GetEnvironmentVariable("TELRARIA_SIP_SERVER") ?? "pbx.example";
        return new SipAccount(server, 5060, cfg.Username, cfg.Password, SipTransport.Udp, cfg.DisplayName);
    }

    public void Dispose()
    {
        // Handlers are detached first so manager events post no new work; actions already posted
        // to the dispatcher can still run.
        _accounts.AccountsChanged -= OnAccountsChanged;
        _accounts.RegistrationStatusChanged -= OnRegistrationStatusChanged;
        _accounts.CallStateChanged -= OnCallStateChanged;
        _accounts.IncomingCallReceived -= OnIncomingCallReceived;
        _ringback.Stop();
        _incomingPopup?.Close();
        (CurrentContent as IDisposable)?.Dispose();
    }
}
