/*
 * Sends data to hub clients from outside hub calls and keeps group membership in storage at two
 * levels: one group-user row per user and group, and one group-connection row per stored
 * connection, mirrored into SignalR groups named "group#" plus the group id. Joining and leaving
 * queue row changes, update SignalR groups, commit through the unit of work in one save, then call
 * an abstract hook. Sending to a user can also store the payload as a missed event when the user
 * has no stored connection. Derived classes react to every operation through the abstract On…
 * hooks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;
using Sellerix.ByteParser.DataTypes;
using Sellerix.Common;
using Sellerix.SignalR.BaseHub.Hubs.Interfaces;
using Sellerix.SignalR.DAL.Repository;

namespace Sellerix.SignalR.BaseHub.Hubs
{
    public abstract class BaseHubManager<TUserId, TGroupId, TBaseHub, TData> : IBaseHubManager<TUserId, TGroupId, TData>
        where TUserId : struct
        where TBaseHub : BaseHub<TUserId>
        where TData : class
    {
        private readonly IGroupUserRepository _groupUserRepository;
        private readonly IGroupConnectionRepository _groupConnectionRepository;
        private readonly IConnectionRepository _connectionRepository;
        private readonly ISignalRUnitOfWork _unitOfWork;

        private readonly IMissedEventRepository _missedEventRepository;

        private readonly ILogger<BaseHubManager<TUserId, TGroupId, TBaseHub, TData>> _logger;
        private string _hubId;

        /// <summary>
        /// The same id BaseHub computes from its own type, so rows written here and by
        /// HubConnectionService match.
        /// </summary>
        public string HubId => _hubId ?? (_hubId = HubConnectionService.GetHubId(typeof(TBaseHub)));

        protected BaseHubManager(
            IGroupUserRepository groupUserRepository,
            IGroupConnectionRepository groupConnectionRepository,
            IConnectionRepository connectionRepository,
            ISignalRUnitOfWork unitOfWork,
            IMissedEventRepository missedEventRepository,
            ILogger<BaseHubManager<TUserId, TGroupId, TBaseHub, TData>> logger)
        {
            _groupUserRepository = groupUserRepository;
            _groupConnectionRepository = groupConnectionRepository;
            _connectionRepository = connectionRepository;
            _unitOfWork = unitOfWork;
            _missedEventRepository = missedEventRepository;
            _logger = logger;
        }

        /// <summary>
        /// Only this constructor sets Clients and Groups; with the other one both stay null and
        /// every join, leave and send method fails on them.
        /// </summary>
        protected BaseHubManager(
            IHubContext<TBaseHub, IBaseHub> hub,
            IGroupUserRepository groupUserRepository,
            IGroupConnectionRepository groupConnectionRepository,
            IConnectionRepository connectionRepository,
            ISignalRUnitOfWork unitOfWork,
            IMissedEventRepository missedEventRepository,
            ILogger<BaseHubManager<TUserId, TGroupId, TBaseHub, TData>> logger)
            : this(
                groupUserRepository,
                groupConnectionRepository,
                connectionRepository,
                unitOfWork,
                missedEventRepository,
                logger)
        {
            Clients = hub.Clients;
            Groups = hub.Groups;
        }


        public async Task JoinGroupAsync(TUserId userId, TGroupId groupId, CancellationToken cancellationToken)
        {
            var groupIdString = groupId.ToString();
            var userIdStr = userId.ToString();
            // Only a missing user row is created, so joining a group twice leaves one row.
            var groupUser = await _groupUserRepository.FindAsync(HubId, groupIdString, userIdStr, false, cancellationToken);
            bool isSave = false;
            if (groupUser == null)
            {
                _groupUserRepository.Create(HubId, groupIdString, userIdStr, CustomDate.Now);
                isSave = true;
            }

            var connections = await _connectionRepository.ByHubUserAllAsync(HubId, userIdStr, cancellationToken);
            foreach (var connection in connections)
            {
                // Connections already in the group are skipped, so a repeated join only touches
                // connections added since.
                if (!await _groupConnectionRepository.AnyAsync(HubId, groupIdString, connection.Id, cancellationToken))
                {
                    _groupConnectionRepository.Create(HubId, groupIdString, connection.Id);
                    isSave = true;

                    if (_logger.IsEnabled(LogLevel.Information))
                        _logger.LogInformation($"[{GetType().Name}] OnGroupConnected: userId={userId}, connectionId={connection.Id}, groupId={groupId}");

                    try
                    {
                        // The "group#" prefix must match HubConnectionService.UpdateGroups and
                        // SendGroupEventAsync, or group sends miss these connections.
                        await Groups.AddToGroupAsync(connection.Id, $"group#{groupId}", cancellationToken);
                    }
                    catch (Exception e)
                    {
                        // A connection SignalR refuses is treated as invalid: its connection row
                        // is queued for removal and the loop carries on with the user's other
                        // connections.
                        _logger.LogWarning($"JoinGroup: userId {userId}, connectionId {connection.Id}, gameId {groupId}. Catch Exception: {e}");
                        _connectionRepository.Remove(connection);
                        _logger.LogInformation($"JoinGroup. Remove invalid connection from db. Data: userId {userId}, connectionId {connection.Id}, gameId {groupId}");
                    }
                }
            }

            // Example: user row exists, two connections, one already in the group; one
            // group-connection row is queued and one save commits it. With nothing queued, no save
            // happens.
            if (isSave)
                await _unitOfWork.SaveChangesAsync(cancellationToken);

            // Runs after every successful join, even when nothing was created.
            await OnJoinedGroupAsync(userId, groupId, cancellationToken);
        }

        public async Task<bool> TryLeaveGroupAsync(TUserId userId, TGroupId groupId, CancellationToken cancellationToken)
        {
            var userIdStr = userId.ToString();
            var groupIdStr = groupId.ToString();
            var groupUser = await _groupUserRepository.FindAsync(HubId, groupIdStr, userIdStr, false, cancellationToken);
            // Nothing is changed and no hook runs when the user never joined this group.
            if (groupUser == null)
                return false;

            _groupUserRepository.Remove(groupUser);

            var connections = await _connectionRepository.ByHubUserAllAsync(HubId, userIdStr, cancellationToken);

            // With no stored connections the user-row removal is still saved and true is returned.
            if (connections.Count == 0)
            {
                _logger.LogWarning($"[{GetType().Name}] There is no such user stored, userId={userId}, groupId={groupId}.");
            }
            else
            {
                foreach (var connection in connections)
                {
                    if (await _groupConnectionRepository.AnyAsync(HubId, groupIdStr, connection.Id, cancellationToken))
                        await _groupConnectionRepository.RemoveAsync(HubId, groupIdStr, connection.Id, cancellationToken);

                    if (_logger.IsEnabled(LogLevel.Information))
                        _logger.LogInformation($"[{GetType().Name}] OnGroupLeft: userId={userId}, connectionId={connection.Id}, groupId={groupId}");

                    try
                    {
                        await Groups.RemoveFromGroupAsync(connection.Id, $"group#{groupId}", cancellationToken);
                    }
                    catch (Exception e)
                    {
                        _logger.LogWarning($"TryLeaveGroup: userId {userId}, connectionId {connection.Id}, gameId {groupId}. Catch Exception: {e}");
                        // The connection row is queued for removal and the loop continues with the
                        // remaining connections.
                        _connectionRepository.Remove(connection);
                        _logger.LogInformation($"JoinGroup. Remove invalid connection from db. Data: userId {userId}, connectionId {connection.Id}, gameId {groupId}");
                    }
                }
            }

            // Always needed here, since at least the group-user removal is pending.
            await _unitOfWork.SaveChangesAsync(cancellationToken);

            // Runs only on the path that returns true.
            await OnLeavedGroupAsync(userId, groupId, cancellationToken);
            return true;
        }

        public IHubClients<IBaseHub> Clients { get; }
        public IGroupManager Groups { get; }

        /// <summary>
        /// The payload is sent first in every case; tracking only decides whether a copy is also
        /// stored.
        /// </summary>
        public async Task SendUserEventAsync(TUserId userId, TData data, bool trackMissedEvents, CancellationToken cancellationToken)
        {
            await SendToUserAsync(userId, data, cancellationToken);

            var userIdStr = userId.ToString();
            // A user with a cached connection on this process is treated as reached and nothing is
            // stored.
            if (HubConnectionService.IsInConnectedCache(HubId, userIdStr))
                return;

            // The repository is queried only when trackMissedEvents is true. Example: a user
            // connected through another server instance is absent from this process's cache but
            // has a stored connection, so nothing is stored; a user with no stored connection gets
            // one row.
            var needTrackMissedEvents = trackMissedEvents && !await _connectionRepository.ByHubUserAnyAsync(HubId, userIdStr, cancellationToken);
            if (needTrackMissedEvents)
            {
                // A byte[] payload is stored as it is; any other type is converted by
                // ToBytes<TData>.
                var dataBytes = data as byte[] ?? data.ToBytes<TData>();
                // Each missed event gets a new Guid and the current time, so repeated sends make
                // separate rows.
                _missedEventRepository.Create(HubId, Guid.NewGuid(), userIdStr, dataBytes, CustomDate.Now);
                await _unitOfWork.SaveChangesAsync(cancellationToken);
            }
        }

        private async Task SendToUserAsync(TUserId userId, TData data, CancellationToken cancellationToken)
        {
            if (_logger.IsEnabled(LogLevel.Information))
                _logger.LogInformation($"[{GetType().Name}] SendUserEvent(): userId = {userId}");
            // SignalR addresses users by Context.UserIdentifier, so userId.ToString() must produce
            // that same text.
            await Clients.User(userId.ToString()).SendData(data);

            await OnSentUserEventAsync(userId, cancellationToken);
        }

        public async Task SendGroupEventAsync(TGroupId groupId, TData data, CancellationToken cancellationToken)
        {
            if (_logger.IsEnabled(LogLevel.Information))
                _logger.LogInformation($"[{GetType().Name}] SendGroupEvent(): groupId = {groupId}");
            await Clients.Group($"group#{groupId}").SendData(data);

            await OnSentGroupEventAsync(groupId, cancellationToken);
        }

        public async Task SendAllEventAsync(TData data, CancellationToken cancellationToken)
        {
            if (_logger.IsEnabled(LogLevel.Information))
                _logger.LogInformation($"[{GetType().Name}] SendGlobalEvent()");
            await Clients.All.SendData(data);

            await OnSentAllEventAsync(cancellationToken);
        }


        /// <summary>
        /// Hooks run after the SignalR call and, for join and leave, after the save.
        /// </summary>
        protected abstract Task OnJoinedGroupAsync(TUserId userId, TGroupId groupId, CancellationToken cancellationToken);

        protected abstract Task OnLeavedGroupAsync(TUserId userId, TGroupId groupId, CancellationToken cancellationToken);

        protected abstract Task OnSentUserEventAsync(TUserId userId, CancellationToken cancellationToken);

        protected abstract Task OnSentGroupEventAsync(TGroupId groupId, CancellationToken cancellationToken);

        protected abstract Task OnSentAllEventAsync(CancellationToken cancellationToken);
    }
}
