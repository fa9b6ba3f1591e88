/*
 * Backs the in-call panel. BindTo attaches the view model to a SIP session and a call, subscribes
 * to consultation events, shows the formatted number at once, starts a one-second elapsed timer
 * and launches a contact lookup. The lookup's result is posted to the UI dispatcher and applied
 * only if the same call is still bound. The commands forward mute, hold, hangup, DTMF and transfer
 * actions to the session and log failures. The displayed state flags change only through
 * ApplyCallSnapshot, so callers must feed it fresh snapshots. Dispose stops the timer and
 * unsubscribes from the session.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using Telraria.Core.Enums;
using Telraria.Core.Events;
using Telraria.Core.Formatting;
using Telraria.Core.Models;
using Telraria.Core.Services;
using Telraria.UI.Services;
using Telraria.UI.Services.Audio;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;

namespace Telraria.UI.ViewModels;

/// <summary>
/// Drives the in-call panel: displays remote party, elapsed timer, mute/hold/hangup actions.
/// 
/// Populates the remote party display with the matched Contact.Name when the
/// caller's number is in the local directory; uses the raw formatted phone otherwise.
/// </summary>
public sealed partial class ActiveCallViewModel : ObservableObject, IDisposable
{
    private readonly IContactService _contacts;
    private readonly IUiDispatcher _dispatcher;
    private readonly IDtmfTonePlayer _dtmf;
    private readonly ILogger<ActiveCallViewModel> _logger;
    /// <summary>
    /// Ticks every second at background priority. Each tick calls UpdateElapsed with no snapshot,
    /// so it reads the session's ActiveCall.
    /// </summary>
    private readonly DispatcherTimer _timer;
    private ISipService? _sipService;
    /// <summary>
    /// Id of the call this panel is bound to. ResolveContactAsync compares against it to discard
    /// lookups for a call that is no longer shown.
    /// </summary>
    private Guid _callId;

    [ObservableProperty] private string _remotePartyDisplay = string.Empty;
    [ObservableProperty] private string? _remotePartySubLine;          // only set when contact resolved
    [ObservableProperty] private string _initials = "?";
    [ObservableProperty] private string _stateText = string.Empty;
    [ObservableProperty] private string _elapsedText = "00:00";
    [ObservableProperty] private bool _isMuted;
    [ObservableProperty] private bool _isOnHold;
    [ObservableProperty] private bool _isDialpadVisible;
    [ObservableProperty] private bool _isConnecting;

    // Transfer / consultation state
    [ObservableProperty] private bool _isTransferring;
    [ObservableProperty] private string _transferDestination = string.Empty;
    [ObservableProperty] private string? _transferHint;
    [ObservableProperty] private bool _isConsulting;
    [ObservableProperty] private string _consultationPartyDisplay = string.Empty;
    [ObservableProperty] private string _consultationStateText = string.Empty;
    /// <summary>
    /// Enables CompleteTransferCommand. Setting it does not refresh the command by itself, so every
    /// assignment is followed by an explicit NotifyCanExecuteChanged.
    /// </summary>
    [ObservableProperty] private bool _canCompleteTransfer;

    public ActiveCallViewModel(
        IContactService contacts,
        IUiDispatcher dispatcher,
        IDtmfTonePlayer dtmf,
        ILogger<ActiveCallViewModel> logger)
    {
        _contacts = contacts;
        _dispatcher = dispatcher;
        _dtmf = dtmf;
        _logger = logger;
        _timer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromSeconds(1),
        };
        _timer.Tick += (_, _) => UpdateElapsed();
    }

    /// <summary>
    /// The event may arrive on any thread, so all work is posted to the UI dispatcher. A null call
    /// means there is no consultation: every consultation field is cleared and the transfer panel
    /// is closed.
    /// </summary>
    private void OnConsultationStateChanged(object? sender, CallStateChangedEventArgs e)
    {
        _dispatcher.Post(() =>
        {
            var call = e.Call;
            // An Ended call still updates the texts below and shows "Encerrada", but it no longer
            // counts as consulting.
            IsConsulting = call is not null && call.State != CallState.Ended;

            if (call is null)
            {
                ConsultationPartyDisplay = string.Empty;
                ConsultationStateText = string.Empty;
                CanCompleteTransfer = false;
                IsTransferring = false;
                CompleteTransferCommand.NotifyCanExecuteChanged();
                return;
            }

            ConsultationPartyDisplay = PhoneFormatter.Format(call.RemoteParty);
            ConsultationStateText = call.State switch
            {
                CallState.Initiating => "Chamando…",
                CallState.Ringing => "Tocando…",
                CallState.Active => "Em consulta — fale com a pessoa",
                CallState.OnHold => "Em espera",
                CallState.Ended => "Encerrada",
                _ => string.Empty,
            };
            // Only an Active consultation can be completed. For example, while it is Ringing the
            // button stays disabled until the callee answers.
            CanCompleteTransfer = call.State == CallState.Active;
            CompleteTransferCommand.NotifyCanExecuteChanged();
        });
    }

    public void BindTo(ISipService session, Call call)
    {
        // Unsubscribe from the previous session before rebinding. Otherwise the panel would react
        // to events from two sessions, or receive duplicate events from the same one.
        if (_sipService is not null)
        {
            _sipService.ConsultationStateChanged -= OnConsultationStateChanged;
        }

        _sipService = session;
        _sipService.ConsultationStateChanged += OnConsultationStateChanged;
        _callId = call.Id;

        // Reset the secondary line so a contact name from the previously bound call does not
        // linger under the new number.
        RemotePartyDisplay = PhoneFormatter.Format(call.RemoteParty);
        RemotePartySubLine = null;
        Initials = ExtractInitials(call.RemoteParty);
        ApplyCallSnapshot(call);
        _timer.Start();
        // The lookup is not awaited. Any exception is caught and logged inside
        // ResolveContactAsync, so discarding the task does not lose it unobserved.
        _ = ResolveContactAsync(call.RemoteParty, call.Id);
    }

    private async Task ResolveContactAsync(string remoteParty, Guid callId)
    {
        try
        {
            var contact = await _contacts.FindByPhoneAsync(remoteParty);
            // With no match, the formatted number set by BindTo stays as the display.
            if (contact is null) return;

            _dispatcher.Post(() =>
            {
                // A lookup that finishes after the panel was rebound to another call is dropped.
                if (_callId != callId) return;
                RemotePartyDisplay = contact.Name;
                // Show the formatted number as a secondary line (small, low-contrast).
                RemotePartySubLine = PhoneFormatter.Format(remoteParty);
                Initials = ExtractInitialsFromName(contact.Name);
            });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Contact lookup failed for {Phone}", remoteParty);
        }
    }

    private static string ExtractInitialsFromName(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "?";
        // Splits on spaces, hyphens and underscores. Examples: "Ana Maria-Souza" gives "AS" (first
        // and last parts), "bob" gives "BO", and "x" gives "X".
        var parts = name.Split(new[] { ' ', '-', '_' }, StringSplitOptions.RemoveEmptyEntries);
        return parts.Length switch
        {
            0 => "?",
            1 => parts[0][..Math.Min(2, parts[0].Length)].ToUpperInvariant(),
            _ => $"{parts[0][0]}{parts[^1][0]}".ToUpperInvariant(),
        };
    }

    /// <summary>
    /// A null snapshot means no call. It shows the ended text and stops the timer, but leaves the
    /// mute, hold and connecting flags as they were.
    /// </summary>
    public void ApplyCallSnapshot(Call? call)
    {
        if (call is null)
        {
            StateText = "Encerrada";
            _timer.Stop();
            return;
        }

        StateText = call.State switch
        {
            CallState.Initiating => "Chamando…",
            CallState.Ringing => "Tocando…",
            CallState.Active => "Em chamada",
            CallState.OnHold => "Em espera",
            CallState.Ended => "Encerrada",
            _ => string.Empty,
        };
        IsMuted = call.IsMuted;
        IsOnHold = call.State == CallState.OnHold;
        IsConnecting = call.State is CallState.Initiating or CallState.Ringing;
        UpdateElapsed(call);
    }

    [RelayCommand]
    private async Task ToggleMuteAsync()
    {
        if (_sipService is null) return;
        // The target is derived from the displayed flag. IsMuted itself is not changed here; it
        // updates only when the next snapshot reaches ApplyCallSnapshot.
        var newMuted = !IsMuted;
        try { await _sipService.SetMutedAsync(newMuted); }
        catch (Exception ex) { _logger.LogWarning(ex, "ToggleMute failed"); }
    }

    [RelayCommand]
    private async Task ToggleHoldAsync()
    {
        if (_sipService is null) return;
        // Same pattern as mute: IsOnHold follows the next snapshot, not this call.
        var newHold = !IsOnHold;
        try { await _sipService.SetHoldAsync(newHold); }
        catch (Exception ex) { _logger.LogWarning(ex, "ToggleHold failed"); }
    }

    [RelayCommand]
    private async Task HangupAsync()
    {
        if (_sipService is null) return;
        try { await _sipService.HangupAsync(); }
        catch (Exception ex) { _logger.LogWarning(ex, "Hangup failed"); }
    }

    [RelayCommand]
    private void ToggleDialpad()
    {
        // Dialpad and transfer panels are mutually exclusive - opening one closes the other.
        IsTransferring = false;
        IsDialpadVisible = !IsDialpadVisible;
    }

    [RelayCommand]
    private void StartTransfer()
    {
        // Opening the transfer panel hides the dialpad and starts with an empty destination and no
        // hint.
        IsDialpadVisible = false;
        TransferDestination = string.Empty;
        TransferHint = null;
        IsTransferring = true;
    }

    [RelayCommand]
    private void CancelTransfer()
    {
        IsTransferring = false;
        TransferDestination = string.Empty;
        TransferHint = null;
    }

    [RelayCommand]
    private async Task ConfirmTransferAsync()
    {
        // Input is trimmed, so whitespace-only input shows the hint and dials nothing. The hint
        // appears even when no session is bound, because validation runs before the session check.
        var destination = TransferDestination.Trim();
        if (string.IsNullOrWhiteSpace(destination))
        {
            TransferHint = "Informe o destino";
            return;
        }
        if (_sipService is null) return;

        // On success this hint is kept. Later progress appears in the consultation fields driven
        // by OnConsultationStateChanged.
        TransferHint = "Discando para consulta…";
        try
        {
            await _sipService.StartConsultationAsync(destination);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "StartConsultation failed");
            TransferHint = $"Falha: {ex.Message}";
        }
    }

    [RelayCommand(CanExecute = nameof(CanCompleteTransfer))]
    private async Task CompleteTransferAsync()
    {
        if (_sipService is null) return;
        try
        {
            // False means the destination refused the transfer. No exception is raised; the
            // refusal is shown in the hint only.
            var ok = await _sipService.CompleteAttendedTransferAsync();
            if (!ok)
            {
                TransferHint = "Transferência rejeitada pelo destino";
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "CompleteAttendedTransfer failed");
            TransferHint = $"Falha: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task CancelConsultationAsync()
    {
        if (_sipService is null) return;
        try
        {
            await _sipService.CancelConsultationAsync();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "CancelConsultation failed");
        }
    }

    [RelayCommand]
    private async Task SendDtmfAsync(string digit)
    {
        // Only the first character of the argument is used. The local tone plays before the
        // network send, so feedback does not wait on the session, and it still plays if the send
        // fails.
        if (string.IsNullOrEmpty(digit) || _sipService is null) return;
        _dtmf.Play(digit[0]);  // local feedback
        try { await _sipService.SendDtmfAsync(digit[0]); }
        catch (Exception ex) { _logger.LogWarning(ex, "SendDtmf failed"); }
    }

    private void UpdateElapsed(Call? snapshot = null)
    {
        // An explicit snapshot wins; otherwise the session's current call is used. A missing call
        // or one not yet answered shows "00:00".
        var call = snapshot ?? _sipService?.ActiveCall;
        if (call?.AnsweredAt is null)
        {
            ElapsedText = "00:00";
            return;
        }
        // Elapsed time is measured from AnsweredAt in UTC. For example, 75 seconds gives "01:15",
        // and once an hour is reached the hours appear: 3725 seconds gives "1:02:05".
        var elapsed = DateTimeOffset.UtcNow - call.AnsweredAt.Value;
        ElapsedText = elapsed.TotalHours >= 1
            ? elapsed.ToString(@"h\:mm\:ss")
            : elapsed.ToString(@"mm\:ss");
    }

    public void Dispose()
    {
        // Stopping the timer ends the per-second updates. Unsubscribing keeps the session from
        // calling into a disposed view model.
        _timer.Stop();
        if (_sipService is not null)
        {
            _sipService.ConsultationStateChanged -= OnConsultationStateChanged;
        }
    }

    /// <summary>
    /// Falls back to initials from the raw number when no contact is known.
    /// </summary>
    private static string ExtractInitials(string remoteParty)
    {
        if (string.IsNullOrWhiteSpace(remoteParty)) return "?";
        var digits = new string(remoteParty.Where(char.IsDigit).ToArray());
        // The last two digits are used only when the number contains at least two digits and
        // nothing but digits, spaces, hyphens and parentheses. For example, "(11) 4567-8901" gives
        // "01". Any other character, such as a letter or a plus sign, routes the string to the
        // name-based split.
        if (digits.Length >= 2 && digits.Length == remoteParty.Replace(" ", "").Replace("-", "").Replace("(", "").Replace(")", "").Length)
            return digits[^Math.Min(2, digits.Length)..];

        return ExtractInitialsFromName(remoteParty);
    }
}
