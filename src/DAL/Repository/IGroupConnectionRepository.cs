using Sellerix.SignalR.DAL.Models;

namespace Sellerix.SignalR.DAL.Repository;

/// <summary>
/// Create, RemoveAsync and FindOrCreateAsync only stage changes; ISignalRUnitOfWork.SaveChangesAsync
/// stores them.
/// </summary>
public interface IGroupConnectionRepository
{
    Task<bool> AnyAsync(string hubId, string groupId, string connectionId, CancellationToken cancellationToken);
    void Create(string hubId, string groupId, string connectionId);
    Task RemoveAsync(string hubId, string groupId, string connectionId, CancellationToken cancellationToken);
    /// <summary>
    /// Returns the stored group connection, or stages a new one where none is stored.
    /// </summary>
    Task<GroupConnection> FindOrCreateAsync(string hubId, string groupId, string connectionId);
}
