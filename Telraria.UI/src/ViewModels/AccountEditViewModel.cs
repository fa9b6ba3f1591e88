/*
 * Backs the add-or-edit account dialog. BindToNew or BindToExisting fills every field and decides
 * whether SaveAsync adds or updates. SaveAsync validates the fields and calls the account manager,
 * then raises Saved. Cancel raises Cancelled, and the hosting window closes on either event. One
 * instance can be rebound between uses, because each Bind method resets every field and the error
 * message. Failures from the manager are logged and shown in ErrorMessage, and Saved is not
 * raised.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Telraria.Core.Models;
using Telraria.Core.Services;
using Microsoft.Extensions.Logging;

namespace Telraria.UI.ViewModels;

public sealed partial class AccountEditViewModel : ObservableObject
{
    private readonly IAccountManager _accounts;
    private readonly ILogger<AccountEditViewModel> _logger;

    /// <summary>
    /// Null while adding a new account; otherwise the id that SaveAsync updates.
    /// </summary>
    private Guid? _editingId;

    [ObservableProperty] private string _username = string.Empty;
    [ObservableProperty] private string _password = string.Empty;
    [ObservableProperty] private string _displayName = string.Empty;
    [ObservableProperty] private bool _isDefault;
    [ObservableProperty] private bool _isEnabled = true;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private bool _isEditing;

    /// <summary>
    /// The generated IsEditing setter does not raise a change notice for this property. That is why
    /// both Bind methods raise it themselves.
    /// </summary>
    public string Title => IsEditing ? "Editar conta" : "Nova conta";

    public event EventHandler? Saved;
    public event EventHandler? Cancelled;

    public AccountEditViewModel(IAccountManager accounts, ILogger<AccountEditViewModel> logger)
    {
        _accounts = accounts;
        _logger = logger;
    }

    public void BindToNew()
    {
        _editingId = null;
        IsEditing = false;
        Username = string.Empty;
        Password = string.Empty;
        DisplayName = string.Empty;
        IsDefault = false;
        IsEnabled = true;
        ErrorMessage = null;
        OnPropertyChanged(nameof(Title));
    }

    public void BindToExisting(AccountConfig account)
    {
        _editingId = account.Id;
        IsEditing = true;
        Username = account.Username;
        Password = account.Password;
        DisplayName = account.DisplayName;
        IsDefault = account.IsDefault;
        IsEnabled = account.IsEnabled;
        ErrorMessage = null;
        OnPropertyChanged(nameof(Title));
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // Checked in order, one message at a time; the password is kept as typed.
        if (string.IsNullOrWhiteSpace(Username))
        {
            ErrorMessage = "Informe o ramal";
            return;
        }
        // Unlike the username, a password made only of spaces passes, because IsNullOrEmpty
        // rejects only null and empty.
        if (string.IsNullOrEmpty(Password))
        {
            ErrorMessage = "Informe a senha";
            return;
        }

        try
        {
            // A null DisplayName becomes an empty string and surrounding spaces are dropped. The
            // username is trimmed at each call below, so " 1001 " is saved as "1001".
            var displayName = DisplayName?.Trim() ?? string.Empty;
            if (_editingId is { } id)
            {
                // IsDefault and IsEnabled are changed from the accounts list, not here.
                await _accounts.UpdateAccountAsync(id, Username.Trim(), Password, displayName);
            }
            else
            {
                // A new account takes IsDefault and IsEnabled from the form, so BindToNew's
                // starting values (not default, enabled) apply unless the user changed them.
                await _accounts.AddAccountAsync(Username.Trim(), Password, displayName, IsDefault, IsEnabled);
            }
            // Raised only when the manager call returns without throwing. The view sets
            // DialogResult on it, which closes the dialog.
            Saved?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save account");
            // The fields keep what was typed, so the user can correct them and save again.
            ErrorMessage = $"Falha: {ex.Message}";
        }
    }

    /// <summary>
    /// Only raises the event; no field is reset here, because the next Bind call does that.
    /// </summary>
    [RelayCommand]
    private void Cancel() => Cancelled?.Invoke(this, EventArgs.Empty);
}
