/*
 * Stages a missed event row with the given id, payload bytes and Unix-second time in the shared
 * SignalRContext, for the unit of work to store later.
 */
using Sellerix.SignalR.DAL.Models;

namespace Sellerix.SignalR.DAL.Repository.NpgsqlEF.Repositories;

public class MissedEventRepository : IMissedEventRepository
{
    private readonly SignalRContext _context;

    public MissedEventRepository(SignalRContext context)
    {
        _context = context;
    }

    public void Create(string hubId, Guid id, string userId, byte[] data, int createdAt)
    {
        _context.MissedEvents.Add(new MissedEvent { Id = id, HubId = hubId, UserId = userId, Data = data, CreatedAt = createdAt });
    }
}
