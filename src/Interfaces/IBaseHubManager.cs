/*
 * Contract that services use to manage group membership and to push data to users, groups or all
 * clients of one hub. The generic parameters are contravariant, so a manager for broader id or
 * data types can stand in where narrower ones are expected.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR;

namespace Sellerix.SignalR.BaseHub.Hubs.Interfaces
{
    public interface IBaseHubManager<in TUserId, in TGroupId, in TData>
        where TUserId : struct
        where TData : class
    {
        string HubId { get; }
        IHubClients<IBaseHub> Clients { get; }
        IGroupManager Groups { get; }
        Task JoinGroupAsync(TUserId userId, TGroupId groupId, CancellationToken cancellationToken);
        Task<bool> TryLeaveGroupAsync(TUserId userId, TGroupId groupId, CancellationToken cancellationToken);
        /// <summary>
        /// When trackMissedEvents is true, data for a user with no stored connection is also stored
        /// as a missed event.
        /// </summary>
        Task SendUserEventAsync(TUserId userId, TData data, bool trackMissedEvents, CancellationToken cancellationToken);
        Task SendGroupEventAsync(TGroupId groupId, TData data, CancellationToken cancellationToken);
        Task SendAllEventAsync(TData data, CancellationToken cancellationToken);
    }
}
