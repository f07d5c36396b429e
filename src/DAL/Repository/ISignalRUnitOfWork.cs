namespace Sellerix.SignalR.DAL.Repository;

public interface ISignalRUnitOfWork
{
    /// <summary>
    /// Stores every change the repositories staged.
    /// </summary>
    Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);
}
