using System.Threading.Tasks;

namespace Sellerix.SignalR.BaseHub.Hubs
{
    /// <summary>
    /// Contract only; it gives no threading or delivery guarantees.
    /// </summary>
    public interface IBaseHubManager
    {
        Task JoinGroup(long userId, long groupId);
        /// <summary>
        /// The bool reports whether the user actually left the group.
        /// </summary>
        Task<bool> TryLeaveGroup(long userId, long groupId);

        void SendUserEvent(long userId, byte[] data);

        void SendGroupEvent(long groupId, byte[] data);
    }
}
