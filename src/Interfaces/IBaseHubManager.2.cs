/*
 * Contract for a per-hub manager that moves users into and out of groups and sends byte payloads
 * to one user, a group or all clients.
 */
using Microsoft.AspNetCore.SignalR;
using System.Threading;
using System.Threading.Tasks;

namespace Sellerix.SignalR.BaseHub.Hubs.Interfaces;

public interface IBaseHubManager<in TUserId>
    where TUserId : struct
{
    string HubId { get; }

    IHubClients<IBaseHub> Clients { get; }
    IGroupManager Groups { get; }

    Task JoinGroupAsync(TUserId userId, string groupId, CancellationToken cancellationToken);
    /// <summary>
    /// True only when the user was recorded in the group.
    /// </summary>
    Task<bool> TryLeaveGroupAsync(TUserId userId, string groupId, CancellationToken cancellationToken);

    Task SendUserEventAsync(TUserId userId, byte[] data, bool trackMissedEvents, CancellationToken cancellationToken);

    Task SendGroupEventAsync(string groupId, byte[] data, CancellationToken cancellationToken);

    Task SendAllEventAsync(byte[] data, CancellationToken cancellationToken);
}
