/*
 * Contract for putting users into groups, taking them out, and sending raw byte payloads to a user
 * or group.
 */
using System.Threading.Tasks;

namespace Sellerix.SignalR.BaseHub.Hubs.Interfaces
{
    public interface IBaseHubManager
    {
        Task JoinGroup(long userId, long groupId);

        Task<bool> TryLeaveGroup(long userId, long groupId);

        /// <summary>
        /// Sends return void rather than Task, so callers cannot await or observe delivery.
        /// </summary>
        void SendUserEvent(long userId, byte[] data);

        void SendGroupEvent(long groupId, byte[] data);
    }
}
