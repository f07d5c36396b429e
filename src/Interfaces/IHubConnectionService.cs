/*
 * Contract BaseHub calls on every connect and disconnect to keep stored connections and group
 * memberships current.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR;

namespace Sellerix.SignalR.BaseHub.Hubs.Interfaces
{
    public interface IHubConnectionService
    {
        Task Connect(string hubId, string userId, string connectionId, IGroupManager groups, CancellationToken cancellationToken);

        Task Disconnect(string hubId, string userId, string connectionId, CancellationToken cancellationToken);
    }
}
