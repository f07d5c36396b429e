/*
 * Reads and stages user group memberships per hub in the shared SignalRContext; writes wait for
 * the unit of work.
 */
using Microsoft.EntityFrameworkCore;
using Sellerix.SignalR.DAL.Models;

namespace Sellerix.SignalR.DAL.Repository.NpgsqlEF.Repositories;

public class GroupUserRepository : IGroupUserRepository
{
    private readonly SignalRContext _context;

    public GroupUserRepository(SignalRContext context)
    {
        _context = context;
    }

    public Task<GroupUser?> FindAsync(string hubId, string groupId, string userId, bool asNoTracking, CancellationToken cancellationToken)
    {
        // With asNoTracking the row stays outside change tracking and edits to it are not saved;
        // the tracked form keeps it in this context for a later Remove.
        var query = asNoTracking ? _context.GroupUsers.AsNoTracking() : _context.GroupUsers;
        // Null means the user is not in the group; these three fields form the key, so at most one
        // row matches.
        return query.FirstOrDefaultAsync(g => g.HubId == hubId && g.GroupId == groupId && g.UserId == userId, cancellationToken);
    }

    public void Create(string hubId, string groupId, string userId, int createdAt)
    {
        _context.GroupUsers.Add(new GroupUser { HubId = hubId, GroupId = groupId, UserId = userId, CreatedAt = createdAt });
    }

    public void Remove(GroupUser groupUser)
    {
        _context.GroupUsers.Remove(groupUser);
    }

    public Task<List<string>> ByHubUserAllGroupIdsAsync(string hubId, string userId, CancellationToken cancellationToken)
    {
        // Returns group ids only, for example ["80"] for a user in one group, or an empty list.
        return _context.GroupUsers.Where(g => g.HubId == hubId && g.UserId == userId).Select(g => g.GroupId).ToListAsync(cancellationToken);
    }
}
