using Sellerix.SignalR.DAL.Models;

namespace Sellerix.SignalR.DAL.Repository;

/// <summary>
/// Create and Remove only stage changes; ISignalRUnitOfWork.SaveChangesAsync stores them.
/// </summary>
public interface IGroupUserRepository
{
    /// <summary>
    /// With asNoTracking false the result is tracked, so it can be passed to Remove.
    /// </summary>
    Task<GroupUser?> FindAsync(string hubId, string groupId, string userId, bool asNoTracking, CancellationToken cancellationToken);
    void Create(string hubId, string groupId, string userId, int createdAt);
    void Remove(GroupUser groupUser);
    Task<List<string>> ByHubUserAllGroupIdsAsync(string hubId, string userId, CancellationToken cancellationToken);
}
