using System;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Telraria.Core.Formatting;
using Telraria.Core.Models;
using Telraria.Core.Services;
using Telraria.UI.Services;
using Microsoft.Extensions.Logging;

namespace Telraria.UI.ViewModels;

/// <summary>
/// ViewModel for <see cref="Views.IncomingCallView"/>. Bound to a single ringing
/// <see cref="ISipService"/>; carries the formatted caller label and exposes
/// Answer / Reject commands that delegate back to the session service.
/// </summary>
/// <remarks>
/// Contact-name lookup: if the caller number matches a contact in the store,
/// the contact name is displayed with the formatted number as a sub-line and
/// initials taken from the name; otherwise the formatted phone number is shown.
/// </remarks>
public sealed partial class IncomingCallViewModel : ObservableObject, IDisposable
{
    private readonly IContactService _contacts;
    private readonly Ringtone _ringtone = new();
    private readonly ILogger<IncomingCallViewModel> _logger;
    private ISipService? _session;

    [ObservableProperty] private string _remotePartyDisplay = string.Empty;

    [ObservableProperty] private string _initials = "?";

    [ObservableProperty] private string? _remotePartySubLine;

    public event EventHandler? Closed;

    public IncomingCallViewModel(IContactService contacts, ILogger<IncomingCallViewModel> logger)
    {
        _contacts = contacts;
        _logger = logger;
    }

    /// <summary>
    /// Wires the dialog to the ringing session. Caller is responsible for
    /// constructing the dialog window and hooking <c>Closed</c>.
    /// </summary>
    public void BindTo(ISipService session, Call call)
    {
        _session = session;
        RemotePartyDisplay = PhoneFormatter.Format(call.RemoteParty);
        // Clears any sub-line left from an earlier binding.
        RemotePartySubLine = null; // reset; will set once contact-lookup completes
        Initials = ExtractInitials(call.RemoteParty);

        _ringtone.Start();
        // Fire and forget lookup — the dialog already shows the formatted
        // number; the contact name overrides it when the lookup completes.
        _ = ResolveContactAsync(call.RemoteParty);
    }

    private async Task ResolveContactAsync(string remoteParty)
    {
        try
        {
            // Resumes on the captured context, so the property updates below run on the thread
            // that called BindTo.
            var matched = await _contacts.FindByPhoneAsync(remoteParty).ConfigureAwait(true);
            if (matched is null) return;
            RemotePartyDisplay = matched.Name;
            RemotePartySubLine = PhoneFormatter.Format(remoteParty);
            Initials = ExtractInitialsFromName(matched.Name);
        }
        catch (Exception ex)
        {
            // Nothing awaits this task, so failures are caught and logged here; the formatted
            // number stays displayed.
            _logger.LogWarning(ex, "Contact lookup failed for {Phone}", remoteParty);
        }
    }

    [RelayCommand]
    private async Task AnswerAsync()
    {
        // Stopped before the await so the ringtone doesn't keep playing through the session round
        // trip.
        _ringtone.Stop();
        if (_session is not null)
        {
            try { await _session.AnswerAsync().ConfigureAwait(true); }
            catch (Exception ex) { _logger.LogError(ex, "AnswerAsync failed"); }
        }
        // Raised even when answering failed, so the dialog closes either way.
        Closed?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private async Task RejectAsync()
    {
        _ringtone.Stop();
        if (_session is not null)
        {
            try { await _session.RejectAsync().ConfigureAwait(true); }
            catch (Exception ex) { _logger.LogError(ex, "RejectAsync failed"); }
        }
        Closed?.Invoke(this, EventArgs.Empty);
    }

    public void NotifyCancelledByCaller()
    {
        _ringtone.Stop();
        Closed?.Invoke(this, EventArgs.Empty);
    }

    public void Dispose()
    {
        _ringtone.Dispose();
    }

    private static string ExtractInitials(string remoteParty)
    {
        if (string.IsNullOrWhiteSpace(remoteParty)) return "?";
        // Pure-digit caller IDs have no name initial; the last two digits are used instead.
        var digits = new string(remoteParty.Where(char.IsDigit).ToArray());
        // Only a caller ID made of digits plus spaces, dashes and parentheses counts as a number;
        // for "555-0123" the digits "5550123" match the stripped length 7, giving "23". A leading
        // '+' breaks the match, so "+1 555" falls through to name initials "+5".
        if (digits.Length >= 2 && digits.Length == remoteParty.Replace(" ", "").Replace("-", "").Replace("(", "").Replace(")", "").Length)
        {
            return digits[^Math.Min(2, digits.Length)..];
        }
        return ExtractInitialsFromName(remoteParty);
    }

    private static string ExtractInitialsFromName(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "?";
        // "alice" gives "AL"; "Mary-Jane Smith" splits into three parts and gives "MS", first and
        // last only.
        var parts = name.Split(new[] { ' ', '-', '_' }, StringSplitOptions.RemoveEmptyEntries);
        return parts.Length switch
        {
            0 => "?",
            1 => parts[0][..Math.Min(2, parts[0].Length)].ToUpperInvariant(),
            _ => (parts[0][0].ToString() + parts[^1][0].ToString()).ToUpperInvariant(),
        };
    }
}
