/*
 * Contract for a contact store keyed by long ids. It declares listing, text search, lookup by
 * phone number or id, and add, update and delete operations, and AddAsync returns the new id.
 * Lookups by phone or id have nullable results, and a ContactsChanged event is declared for
 * listeners.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Telraria.Core.Models;

namespace Telraria.Core.Services;

public interface IContactService
{
    event EventHandler? ContactsChanged;

    Task<IReadOnlyList<Contact>> GetAllAsync(CancellationToken cancellationToken = default);

    Task<IReadOnlyList<Contact>> SearchAsync(string query, CancellationToken cancellationToken = default);

    Task<Contact?> FindByPhoneAsync(string phone, CancellationToken cancellationToken = default);

    Task<Contact?> GetByIdAsync(long id, CancellationToken cancellationToken = default);

    Task<long> AddAsync(string name, string phone, string? email, string? notes, CancellationToken cancellationToken = default);

    Task UpdateAsync(long id, string name, string phone, string? email, string? notes, CancellationToken cancellationToken = default);

    Task DeleteAsync(long id, CancellationToken cancellationToken = default);
}
