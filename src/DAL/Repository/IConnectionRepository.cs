using Sellerix.SignalR.DAL.Models;

namespace Sellerix.SignalR.DAL.Repository;

/// <summary>
/// Create and Remove only stage changes; ISignalRUnitOfWork.SaveChangesAsync stores them.
/// </summary>
public interface IConnectionRepository
{
    Task<List<Connection>> ByHubUserAllAsync(string hubId, string userId, CancellationToken cancellationToken);
    Task<bool> ByHubUserAnyAsync(string hubId, string userId, CancellationToken cancellationToken);
    Task<bool> AnyAsync(string hubId, string connectionId, CancellationToken cancellationToken);
    void Create(string hubId, string connectionId, string userId);
    /// <summary>
    /// Stages the removal of the stored connection, if there is one.
    /// </summary>
    Task RemoveAsync(string hubId, string connectionId);
    void Remove(Connection connection);
}
