namespace Sellerix.SignalR.DAL.Repository;

/// <summary>
/// Create only stages the event; ISignalRUnitOfWork.SaveChangesAsync stores it.
/// </summary>
public interface IMissedEventRepository
{
    void Create(string hubId, Guid id, string userId, byte[] data, int createdAt);
}
