/*
 * Persists hub connections and restores a user's group membership on each new connection, called
 * from BaseHub's connect and disconnect overrides. Connect writes the connection row, re-adds the
 * connection to every stored group both in SignalR and as a group-connection row, saves, then
 * counts the user in the process-wide ConnectedUserCache. Disconnect removes the row, saves and
 * lowers that count. The static helpers give BaseHub and BaseHubManager the shared hub id and the
 * cache check used before storing missed events.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR;
using Sellerix.Extensions;
using Sellerix.SignalR.BaseHub.Hubs.Interfaces;
using Sellerix.SignalR.DAL.Repository;

namespace Sellerix.SignalR.BaseHub.Hubs
{
    public class HubConnectionService : IHubConnectionService
    {
        private readonly IGroupUserRepository _groupUserRepository;
        private readonly IGroupConnectionRepository _groupConnectionRepository;
        private readonly IConnectionRepository _connectionRepository;
        private readonly ISignalRUnitOfWork _unitOfWork;

        public HubConnectionService(
            IGroupUserRepository groupUserRepository,
            IGroupConnectionRepository groupConnectionRepository,
            IConnectionRepository connectionRepository,
            ISignalRUnitOfWork unitOfWork)
        {
            _groupUserRepository = groupUserRepository;
            _groupConnectionRepository = groupConnectionRepository;
            _connectionRepository = connectionRepository;
            _unitOfWork = unitOfWork;
        }

        public async Task Connect(string hubId, string userId, string connectionId, IGroupManager groups, CancellationToken cancellationToken)
        {
            // The existence check keeps a repeated Connect for the same connection id from
            // creating a second row.
            if (!await _connectionRepository.AnyAsync(hubId, connectionId, cancellationToken))
                _connectionRepository.Create(hubId, connectionId, userId);

            await UpdateGroups(hubId, userId, connectionId, groups, cancellationToken);
            await _unitOfWork.SaveChangesAsync(cancellationToken);
            // The cache is updated only after the save, so a step that throws leaves the user out
            // of it.
            ConnectedUserCache.Add(hubId, userId);
        }

        public async Task Disconnect(string hubId, string userId, string connectionId, CancellationToken cancellationToken)
        {
            // The removal runs without the cancellation token; only the save observes it.
            await _connectionRepository.RemoveAsync(hubId, connectionId);
            await _unitOfWork.SaveChangesAsync(cancellationToken);
            // The user leaves the cache only when no other connection of theirs remains in this
            // hub on this server; connections on other server instances keep no entry here.
            ConnectedUserCache.Remove(hubId, userId);
        }

        /// <summary>
        /// The cache is per process, so users connected only through other server instances are
        /// reported as absent.
        /// </summary>
        public static bool IsInConnectedCache(string hubId, string userId)
        {
            return ConnectedUserCache.Contains(hubId, userId);
        }

        public static string GetHubId(System.Type type)
        {
            return type.GetNameWithoutGenericArity();
        }

        private async Task UpdateGroups(
            string hubId,
            string userId,
            string connectionId,
            IGroupManager groups,
            CancellationToken cancellationToken)
        {
            // Group ids come from the stored group-user rows, so groups joined through
            // JoinGroupAsync follow the user onto each new connection.
            var groupIds = await _groupUserRepository.ByHubUserAllGroupIdsAsync(hubId, userId, cancellationToken);
            foreach (var groupId in groupIds)
            {
                // The SignalR add comes before the row is queued; an exception here ends the loop
                // and skips Connect's save.
                await groups.AddToGroupAsync(connectionId, "group#" + groupId, cancellationToken);
                // Find-or-create keeps a second group-connection row from appearing for the same
                // connection and group.
                await _groupConnectionRepository.FindOrCreateAsync(hubId, groupId, connectionId);
            }
        }
    }
}
