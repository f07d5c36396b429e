/*
 * Checks, stages and removes group connection rows, keyed by hub, group and connection id, in the
 * shared SignalRContext. Nothing is written until the unit of work saves.
 */
using Microsoft.EntityFrameworkCore;
using Sellerix.SignalR.DAL.Models;

namespace Sellerix.SignalR.DAL.Repository.NpgsqlEF.Repositories;

public class GroupConnectionRepository : IGroupConnectionRepository
{
    private readonly SignalRContext _context;

    public GroupConnectionRepository(SignalRContext context)
    {
        _context = context;
    }

    public Task<bool> AnyAsync(string hubId, string groupId, string connectionId, CancellationToken cancellationToken)
    {
        return _context.GroupConnections.AnyAsync(g => g.HubId == hubId && g.GroupId == groupId && g.ConnectionId == connectionId, cancellationToken);
    }

    /// <summary>
    /// Unlike FindOrCreateAsync this does not look for an existing row; a key that is already
    /// tracked or stored makes the add or the save fail.
    /// </summary>
    public void Create(string hubId, string groupId, string connectionId)
    {
        _context.GroupConnections.Add(new GroupConnection { HubId = hubId, GroupId = groupId, ConnectionId = connectionId });
    }

    public async Task RemoveAsync(string hubId, string groupId, string connectionId, CancellationToken cancellationToken)
    {
        // Key values follow the key order HubId, GroupId, ConnectionId; the array form is needed
        // to pass the cancellation token.
        var groupConnection = await _context.GroupConnections.FindAsync(new object[] { hubId, groupId, connectionId }, cancellationToken);
        if (groupConnection != null)
            _context.GroupConnections.Remove(groupConnection);
    }

    public async Task<GroupConnection> FindOrCreateAsync(string hubId, string groupId, string connectionId)
    {
        // FindAsync also sees entities this context tracks, so two calls in one scope before
        // saving return the same staged object rather than adding a duplicate key.
        var groupConnection = await _context.GroupConnections.FindAsync(hubId, groupId, connectionId);
        if (groupConnection != null)
            return groupConnection;
        groupConnection = new GroupConnection { HubId = hubId, GroupId = groupId, ConnectionId = connectionId };
        _context.GroupConnections.Add(groupConnection);
        return groupConnection;
    }
}
