/*
 * Keeps a read-only, observable list of contacts in step with the contact service. The constructor
 * subscribes to ContactsChanged and starts a first load. Each change notification, and each
 * SearchQuery change, reruns LoadAsync, which picks GetAllAsync or SearchAsync and replaces the
 * whole list. The commands do not open editors or dial themselves: they raise EditRequested or
 * DialRequested for the host, and delete leaves the refresh to the change event. Dispose removes
 * the service subscription.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Telraria.Core.Models;
using Telraria.Core.Services;
using Telraria.UI.Services;
using Microsoft.Extensions.Logging;

namespace Telraria.UI.ViewModels;

public sealed partial class ContactsViewModel : ObservableObject, IDisposable
{
    private readonly IContactService _contacts;
    private readonly IUiDispatcher _dispatcher;
    private readonly ILogger<ContactsViewModel> _logger;

    [ObservableProperty] private string _searchQuery = string.Empty;
    [ObservableProperty] private bool _isEmpty;
    [ObservableProperty] private bool _isLoading;

    /// <summary>
    /// Views see only this wrapper, and every change goes through _items.
    /// </summary>
    public ReadOnlyObservableCollection<Contact> Items { get; }
    private readonly ObservableCollection<Contact> _items = new();

    public event EventHandler<string>? DialRequested;
    public event EventHandler<Contact>? EditRequested;

    public ContactsViewModel(IContactService contacts, IUiDispatcher dispatcher, ILogger<ContactsViewModel> logger)
    {
        _contacts = contacts;
        _dispatcher = dispatcher;
        _logger = logger;
        Items = new ReadOnlyObservableCollection<Contact>(_items);

        _contacts.ContactsChanged += OnContactsChanged;

        // The task is discarded because LoadAsync logs its own load errors.
        _ = LoadAsync();
    }

    private void OnContactsChanged(object? sender, EventArgs e)
    {
        // The reload is posted through the UI dispatcher, so the bound collection is cleared and
        // refilled there rather than on the thread that raised the event.
        _dispatcher.Post(() => _ = LoadAsync());
    }

    public async Task LoadAsync()
    {
        IsLoading = true;
        try
        {
            // A blank or whitespace-only query lists every contact, and any other text goes to the
            // service search as typed.
            var rows = string.IsNullOrWhiteSpace(SearchQuery)
                ? await _contacts.GetAllAsync()
                : await _contacts.SearchAsync(SearchQuery);

            _items.Clear();
            foreach (var c in rows) _items.Add(c);
            IsEmpty = _items.Count == 0;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load contacts");
            IsEmpty = true;
        }
        finally
        {
            IsLoading = false;
        }
    }

    partial void OnSearchQueryChanged(string value) => _ = LoadAsync();

    [RelayCommand]
    private void AddNew() => EditRequested?.Invoke(this, null!);

    [RelayCommand]
    private void Edit(Contact contact)
    {
        if (contact is null) return;
        EditRequested?.Invoke(this, contact);
    }

    [RelayCommand]
    private void Dial(Contact contact)
    {
        if (contact is null) return;
        DialRequested?.Invoke(this, contact.Phone);
    }

    [RelayCommand]
    private async Task DeleteAsync(Contact contact)
    {
        if (contact is null) return;
        try
        {
            // The list is not changed here. It updates only through the reload that
            // ContactsChanged triggers.
            await _contacts.DeleteAsync(contact.Id);
        }
        catch (Exception ex)
        {
            // The failure is only logged, and no message reaches the user.
            _logger.LogError(ex, "Failed to delete contact {Id}", contact.Id);
        }
    }

    public void Dispose()
    {
        _contacts.ContactsChanged -= OnContactsChanged;
    }
}
