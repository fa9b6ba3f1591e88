/*
 * Contract for saving call history entries, reading recent entries (default 100) and recent
 * destinations (default 5), and clearing all history, which returns a count.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Telraria.Core.Models;

namespace Telraria.Core.Services;

public interface ICallHistoryService
{
    Task RecordAsync(CallHistoryEntry entry, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<CallHistoryEntry>> GetRecentAsync(
        int limit = 100,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<string>> GetRecentDestinationsAsync(
        int limit = 5,
        CancellationToken cancellationToken = default);

    Task<int> ClearAsync(CancellationToken cancellationToken = default);
}
