/*
 * Reads and stages Connection rows in the shared SignalRContext. Queries run at once, while Create
 * and both removes only change tracking until the unit of work saves. Rows are keyed by hub id
 * plus connection id.
 */
using Microsoft.EntityFrameworkCore;
using Sellerix.SignalR.DAL.Models;

namespace Sellerix.SignalR.DAL.Repository.NpgsqlEF.Repositories;

public class ConnectionRepository : IConnectionRepository
{
    private readonly SignalRContext _context;

    public ConnectionRepository(SignalRContext context)
    {
        _context = context;
    }

    public Task<List<Connection>> ByHubUserAllAsync(string hubId, string userId, CancellationToken cancellationToken)
    {
        // The result is tracked, so each item can be passed to Remove.
        return _context.Connections.Where(c => c.HubId == hubId && c.UserId == userId).ToListAsync(cancellationToken);
    }

    public Task<bool> ByHubUserAnyAsync(string hubId, string userId, CancellationToken cancellationToken)
    {
        return _context.Connections.AnyAsync(c => c.HubId == hubId && c.UserId == userId, cancellationToken);
    }

    public Task<bool> AnyAsync(string hubId, string connectionId, CancellationToken cancellationToken)
    {
        return _context.Connections.AnyAsync(c => c.HubId == hubId && c.Id == connectionId, cancellationToken);
    }

    public void Create(string hubId, string connectionId, string userId)
    {
        _context.Connections.Add(new Connection { HubId = hubId, Id = connectionId, UserId = userId });
    }

    public async Task RemoveAsync(string hubId, string connectionId)
    {
        // FindAsync takes key values in order HubId, then Id, and checks entities this context
        // already tracks, so an unsaved connection staged by Create is found too; a missing row is
        // skipped.
        var connection = await _context.Connections.FindAsync(hubId, connectionId);
        if (connection != null)
            _context.Connections.Remove(connection);
    }

    public void Remove(Connection connection)
    {
        _context.Connections.Remove(connection);
    }
}
