/*
 * Drives a form for creating or editing one contact. A caller first calls BindToNew or
 * BindToExisting, which reset every field and decide whether SaveAsync updates or adds. SaveAsync
 * checks the name, then the phone, trims the input and sends it to the contact service. It raises
 * Saved on success and keeps any failure in the form as ErrorMessage. Cancel only raises Cancelled
 * and leaves closing the form to the listener.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Telraria.Core.Models;
using Telraria.Core.Services;
using Microsoft.Extensions.Logging;

namespace Telraria.UI.ViewModels;

public sealed partial class ContactEditViewModel : ObservableObject
{
    private readonly IContactService _contacts;
    private readonly ILogger<ContactEditViewModel> _logger;

    /// <summary>
    /// Null means a new contact. Only the Bind methods set it, and SaveAsync uses it to choose
    /// UpdateAsync over AddAsync.
    /// </summary>
    private long? _editingId;

    [ObservableProperty] private string _name = string.Empty;
    [ObservableProperty] private string _phone = string.Empty;
    [ObservableProperty] private string? _email;
    [ObservableProperty] private string? _notes;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private bool _isEditing;

    /// <summary>
    /// Title is computed rather than stored, so the Bind methods raise its change notification
    /// themselves after they set IsEditing.
    /// </summary>
    public string Title => IsEditing ? "Editar contato" : "Novo contato";

    public event EventHandler? Saved;
    public event EventHandler? Cancelled;

    public ContactEditViewModel(IContactService contacts, ILogger<ContactEditViewModel> logger)
    {
        _contacts = contacts;
        _logger = logger;
    }

    public void BindToNew(string? prefillPhone = null)
    {
        _editingId = null;
        IsEditing = false;
        Name = string.Empty;
        Phone = prefillPhone ?? string.Empty;
        Email = null;
        Notes = null;
        ErrorMessage = null;
        // Raised after IsEditing is set, so the view reads the new Title and not the one from the
        // previous binding.
        OnPropertyChanged(nameof(Title));
    }

    public void BindToExisting(Contact contact)
    {
        _editingId = contact.Id;
        IsEditing = true;
        Name = contact.Name;
        Phone = contact.Phone;
        Email = contact.Email;
        Notes = contact.Notes;
        ErrorMessage = null;
        OnPropertyChanged(nameof(Title));
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // The name is checked before the phone, so when both are blank only the name message
        // appears. Either check stops the save before the service is called.
        if (string.IsNullOrWhiteSpace(Name))
        {
            ErrorMessage = "Informe o nome";
            return;
        }
        if (string.IsNullOrWhiteSpace(Phone))
        {
            ErrorMessage = "Informe o telefone";
            return;
        }

        try
        {
            if (_editingId is { } id)
            {
                await _contacts.UpdateAsync(id, Name.Trim(), Phone.Trim(), NullIfBlank(Email), NullIfBlank(Notes));
            }
            else
            {
                await _contacts.AddAsync(Name.Trim(), Phone.Trim(), NullIfBlank(Email), NullIfBlank(Notes));
            }
            // Saved fires only after the add or update call returns without throwing.
            Saved?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save contact");
            // The exception text goes into the visible message, so the form stays open and the
            // user can retry.
            ErrorMessage = $"Falha: {ex.Message}";
        }
    }

    [RelayCommand]
    private void Cancel() => Cancelled?.Invoke(this, EventArgs.Empty);

    private static string? NullIfBlank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
