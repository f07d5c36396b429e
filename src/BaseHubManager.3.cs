/*
 * Keeps a database record of SignalR group membership in step with the live hub for one hub type,
 * and sends byte payloads to a user, a group or all clients. Joining or leaving a group first
 * updates the user's group row. It then walks each stored connection of that user, updating the
 * per-connection group row and the hub's "group#"-prefixed group. Any connection the hub rejects
 * is deleted, and all staged changes are committed in one save before an abstract subclass hook
 * runs. Each send goes straight through the hub clients, then calls its own hook; user sends can
 * also store the payload as a missed event for a user with no stored connection.
 */
using Microsoft.AspNetCore.SignalR;
using Sellerix.Common;
using Sellerix.Extensions;
using Sellerix.Logger;
using Sellerix.SignalR.BaseHub.Hubs.Interfaces;
using Sellerix.SignalR.DAL.Models;
using Sellerix.SignalR.DAL.Repository;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Sellerix.SignalR.BaseHub.Hubs;

public abstract class BaseHubManager<TUserId, TBaseHub> : IBaseHubManager<TUserId>
    where TUserId : struct
    where TBaseHub : BaseHub<TUserId>
{
    /// <summary>
    /// In this class, Create and Remove calls on these repositories are followed by
    /// _unitOfWork.SaveChangesAsync, which commits them together.
    /// </summary>
    private readonly IGroupUserRepository _groupUserRepository;
    private readonly IGroupConnectionRepository _groupConnectionRepository;
    private readonly IConnectionRepository _connectionRepository;
    private readonly ISignalRUnitOfWork _unitOfWork;
    private readonly IMissedEventRepository _missedEventRepository;

    private string? _hubId;
    /// <summary>
    /// Computed from the TBaseHub type on first read and cached; every repository lookup and row is
    /// keyed by it, so managers of different hubs keep separate records.
    /// </summary>
    public string HubId => _hubId ??= HubConnectionService.GetHubId(typeof(TBaseHub));

    public IHubClients<IBaseHub> Clients { get; }
    public IGroupManager Groups { get; }

    protected BaseHubManager(IGroupUserRepository groupUserRepository,
        IGroupConnectionRepository groupConnectionRepository,
        IConnectionRepository connectionRepository,
        ISignalRUnitOfWork unitOfWork,
        IMissedEventRepository missedEventRepository)
    {
        _groupUserRepository = groupUserRepository;
        _groupConnectionRepository = groupConnectionRepository;
        _connectionRepository = connectionRepository;
        _unitOfWork = unitOfWork;
        _missedEventRepository = missedEventRepository;
    }

    /// <summary>
    /// Supplies Clients and Groups, which the sends and the hub group add and remove calls use.
    /// </summary>
    protected BaseHubManager(IHubContext<TBaseHub, IBaseHub> hub,
        IGroupUserRepository groupUserRepository,
        IGroupConnectionRepository groupConnectionRepository,
        IConnectionRepository connectionRepository,
        ISignalRUnitOfWork unitOfWork,
        IMissedEventRepository missedEventRepository)
        : this(groupUserRepository, groupConnectionRepository, connectionRepository, unitOfWork, missedEventRepository)
    {
        Clients = hub.Clients;
        Groups = hub.Groups;
    }

    public async Task JoinGroupAsync(TUserId userId, string groupId, CancellationToken cancellationToken)
    {
        var groupIdString = groupId.ToString();
        // The string form of the struct id is the key in all repositories and the target passed to
        // Clients.User.
        var userIdStr = userId.ToString();

        // A user-group row is created only when none exists, so joining the same group again adds
        // no duplicate.
        var gg = await _groupUserRepository.FindAsync(HubId, groupIdString, userIdStr, false, cancellationToken);
        // Set only when a row was staged, so the save is skipped when nothing changed; for
        // example, a repeated join with all rows present saves nothing but still calls
        // OnJoinedGroupAsync.
        var isSave = false;
        if (gg is null)
        {
            _groupUserRepository.Create(HubId, groupIdString, userIdStr, CustomDate.Now);
            isSave = true;
        }

        // add user connections to group
        var connections = await _connectionRepository.ByHubUserAllAsync(HubId, userIdStr, cancellationToken);
        foreach (var connection in connections)
        {
            // A connection already recorded in the group is skipped entirely, including the hub
            // call and the log.
            if (await _groupConnectionRepository.AnyAsync(HubId, groupIdString, connection.Id, cancellationToken))
                continue;

            _groupConnectionRepository.Create(HubId, groupIdString, connection.Id, null);
            isSave = true;

            if (Log.ShouldLog(LogLevel.Info))
                Log.Info($"[{GetType().Name}] OnGroupConnected: userId={userId}, connectionId={connection.Id}, groupId={groupId}");

            // add current connection to group
            try
            {
                // The hub group name gets a prefix, so groupId "42" becomes "group#42".
                await Groups.AddToGroupAsync(connection.Id, "group#" + groupId, cancellationToken);
            }
            // Catch error connection not found.
            catch (Exception e)
            {
                // A failed add is taken as a stale connection: it is logged and the connection row
                // is removed, and that removal is committed by the save below.
                Log.Warn($"JoinGroup: userId {userId}, connectionId {connection.Id}, gameId {groupId}. Catch Exception: {e}");
                _connectionRepository.Remove(connection);
                Log.Info($"JoinGroup. Remove invalid connection from db. Data: userId {userId}, connectionId {connection.Id}, gameId {groupId}");
            }
        }

        if (isSave)
        {
            // One save commits the new user-group row, the new group-connection rows and any stale
            // connection removals together.
            await _unitOfWork.SaveChangesAsync(cancellationToken);
        }

        // Runs after the save on every call, whether or not anything was added.
        await OnJoinedGroupAsync(userId, groupId, cancellationToken);
    }

    protected abstract Task OnJoinedGroupAsync(TUserId userId, string groupId, CancellationToken cancellationToken);

    /// <summary>
    /// Returns false and changes nothing when the user has no row for this group; otherwise removes
    /// the row and the user's connection memberships, saves, runs the hook and returns true.
    /// </summary>
    public async Task<bool> TryLeaveGroupAsync(TUserId userId, string groupId, CancellationToken cancellationToken)
    {
        var userIdStr = userId.ToString();

        // remove user connections from group
        var ug = await _groupUserRepository.FindAsync(HubId, groupId, userIdStr, false, cancellationToken);
        if (ug is null)
            return false;
        _groupUserRepository.Remove(ug);

        var connections = await _connectionRepository.ByHubUserAllAsync(HubId, userIdStr, cancellationToken);
        // With no stored connections, only the user-group row removal is saved.
        if (connections.Count == 0)
        {
            Log.Warn($"[{GetType().Name}] There is no such user stored, userId={userId}, groupId={groupId}.");
        }
        else
        {
            foreach (var connection in connections)
            {
                // The row is deleted only if it exists, but removal from the hub group below is
                // still attempted for each connection.
                if (await _groupConnectionRepository.AnyAsync(HubId, groupId, connection.Id, cancellationToken))
                    await _groupConnectionRepository.RemoveAsync(HubId, groupId, connection.Id, cancellationToken);

                if (Log.ShouldLog(LogLevel.Info))
                    Log.Info($"[{GetType().Name}] OnGroupLeft: userId={userId}, connectionId={connection.Id}, groupId={groupId}");

                // remove current connection on group
                try
                {
                    await Groups.RemoveFromGroupAsync(connection.Id, "group#" + groupId, cancellationToken);
                }
                // Catch error connection not found.
                catch (Exception e)
                {
                    Log.Warn($"TryLeaveGroup: userId {userId}, connectionId {connection.Id}, gameId {groupId}. Catch Exception: {e}");
                    // A failed hub removal is taken as a stale connection, and its row is deleted
                    // in the same save.
                    _connectionRepository.Remove(connection);
                    Log.Info($"JoinGroup. Remove invalid connection from db. Data: userId {userId}, connectionId {connection.Id}, gameId {groupId}");
                }
            }
        }

        // Always runs, because at least the user-group row removal is pending.
        await _unitOfWork.SaveChangesAsync(cancellationToken);

        await OnLeavedGroupAsync(userId, groupId, cancellationToken);

        return true;
    }

    protected abstract Task OnLeavedGroupAsync(TUserId userId, string groupId, CancellationToken cancellationToken);

    /// <summary>
    /// The payload is always sent first; the missed-event check happens afterwards.
    /// </summary>
    public async Task SendUserEventAsync(TUserId userId, byte[] data, bool trackMissedEvents, CancellationToken cancellationToken)
    {
        await SendToUserAsync(userId, data, cancellationToken);

        var userIdStr = userId.ToString();
        // A user found in the connected cache returns at once, with no repository query.
        if (HubConnectionService.IsInConnectedCache(HubId, userIdStr))
            return;

        // The payload is stored only when tracking is requested and the database holds no
        // connection of this user for this hub; with trackMissedEvents false nothing is stored.
        if (trackMissedEvents &&
            !await _connectionRepository.ByHubUserAnyAsync(HubId, userIdStr, cancellationToken))
        {
            // Each missed event gets a new Guid and the current time, and is saved at once.
            _missedEventRepository.Create(HubId, Guid.NewGuid(), userIdStr, data, CustomDate.Now);
            await _unitOfWork.SaveChangesAsync(cancellationToken);
        }
    }

    private async Task SendToUserAsync(TUserId userId, byte[] data, CancellationToken cancellationToken)
    {
        if (Log.ShouldLog(LogLevel.Info))
            Log.Info($"[{GetType().Name}] SendUserEvent(): userId = {userId}");

        // Clients.User targets every connection SignalR maps to that user identifier.
        await Clients.User(userId.ToString()).SendData(data);

        await OnSentUserEventAsync(userId, cancellationToken);
    }

    protected abstract Task OnSentUserEventAsync(TUserId userId, CancellationToken cancellationToken);

    public async Task SendGroupEventAsync(string groupId, byte[] data, CancellationToken cancellationToken)
    {
        if (Log.ShouldLog(LogLevel.Info))
            Log.Info($"[{GetType().Name}] SendGroupEvent(): groupId = {groupId}");

        // groupId is passed to Clients.Group exactly as given.
        await Clients.Group(groupId).SendData(data);

        await OnSentGroupEventAsync(groupId, cancellationToken);
    }

    protected abstract Task OnSentGroupEventAsync(string groupId, CancellationToken cancellationToken);

    public async Task SendAllEventAsync(byte[] data, CancellationToken cancellationToken)
    {
        if (Log.ShouldLog(LogLevel.Info))
            Log.Info($"[{GetType().Name}] SendGlobalEvent()");

        // Reaches every connection of this hub.
        await Clients.All.SendData(data);

        await OnSentAllEventAsync(cancellationToken);
    }

    protected abstract Task OnSentAllEventAsync(CancellationToken cancellationToken);
}
