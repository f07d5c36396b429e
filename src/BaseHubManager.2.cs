/*
 * Keeps a SignalR hub's group membership in step with stored group-user and group-connection
 * records, and sends byte-array payloads to one user, a group or all clients. Joining and leaving
 * load the user's stored connections for this hub, stage row changes for each one, mirror them
 * into SignalR groups named "group#" plus the group id, save through the unit of work, and then
 * call a subclass hook. Sending to a user can also store a missed event when the user has neither
 * a cached nor a stored connection. Subclasses supply the five hooks that run after each
 * operation.
 */
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;
using Sellerix.Common;
using Sellerix.SignalR.BaseHub.Hubs.Interfaces;
using Sellerix.SignalR.DAL.Models;
using Sellerix.SignalR.DAL.Repository;

namespace Sellerix.SignalR.BaseHub.Hubs;

/// <summary>
/// TUserId must be a value type, and TBaseHub must derive from BaseHub&lt;TUserId&gt;; the hub type
/// alone determines HubId, which scopes every repository query here.
/// </summary>
public abstract class BaseHubManager<TUserId, TGroupId, TBaseHub>
                            : IBaseHubManager<TUserId, TGroupId, byte[]>
                            where TUserId : struct
                            where TBaseHub : BaseHub<TUserId>
{

    private readonly IGroupUserRepository _groupUserRepository;
    private readonly IGroupConnectionRepository _groupConnectionRepository;
    private readonly IConnectionRepository _connectionRepository;
    private readonly ISignalRUnitOfWork _unitOfWork;
    private readonly IMissedEventRepository _missedEventRepository;
    private readonly ILogger<BaseHubManager<TUserId, TGroupId, TBaseHub>> _logger;

    /// <summary>
    /// Null means the id has not been computed yet; the property fills it on first use and reuses
    /// it afterwards.
    /// </summary>
    private string? _hubId = null;
    public string HubId => _hubId ??= HubConnectionService.GetHubId(typeof(TBaseHub));

    /// <summary>
    /// Clients and Groups are assigned only by the constructor that takes a hub context; every
    /// send, join and leave call goes through them.
    /// </summary>
    public IHubClients<IBaseHub> Clients { get; }
    public IGroupManager Groups { get; }

    protected BaseHubManager(IGroupUserRepository groupUserRepository,
        IGroupConnectionRepository groupConnectionRepository,
        IConnectionRepository connectionRepository,
        ISignalRUnitOfWork unitOfWork,
        IMissedEventRepository missedEventRepository,
        ILogger<BaseHubManager<TUserId, TGroupId, TBaseHub>> logger)
    {
        _groupUserRepository = groupUserRepository;
        _groupConnectionRepository = groupConnectionRepository;
        _connectionRepository = connectionRepository;
        _unitOfWork = unitOfWork;
        _missedEventRepository = missedEventRepository;
        _logger = logger;
    }

    /// <summary>
    /// Chains to the repository-only constructor, then takes the client proxies and group manager
    /// from the typed hub context.
    /// </summary>
    protected BaseHubManager(IHubContext<TBaseHub, IBaseHub> hub,
        IGroupUserRepository groupUserRepository,
        IGroupConnectionRepository groupConnectionRepository,
        IConnectionRepository connectionRepository,
        ISignalRUnitOfWork unitOfWork,
        IMissedEventRepository missedEventRepository,
        ILogger<BaseHubManager<TUserId, TGroupId, TBaseHub>> logger)
        : this(groupUserRepository, groupConnectionRepository, connectionRepository,
        unitOfWork, missedEventRepository, logger)
    {
        Clients = hub.Clients;
        Groups = hub.Groups;
    }

    /// <summary>
    /// Добавляет пользователя в группу. При успешном подключении вызывает <see cref="OnJoinedGroupAsync"/>.
    /// </summary>
    public async Task JoinGroupAsync(TUserId userId, TGroupId groupId, CancellationToken cancellationToken)
    {
        string groupIdString = groupId.ToString();
        string userIdStr = userId.ToString();
        // The group-user row is created only when none exists, so calling join twice does not add
        // a duplicate membership.
        GroupUser? groupUser = await _groupUserRepository.FindAsync(HubId, groupIdString, userIdStr, false, cancellationToken);
        // Set whenever a change is staged, so SaveChangesAsync runs only when there is something
        // to write.
        bool isSave = false;
        if (groupUser == null)
        {
            _groupUserRepository.Create(HubId, groupIdString, userIdStr, CustomDate.Now);
            isSave = true;
        }

        List<Connection> connections = await _connectionRepository.ByHubUserAllAsync(HubId, userIdStr, cancellationToken);
        foreach (Connection connection in connections)
        {
            // Connections already linked to the group are skipped entirely, including the SignalR
            // add, so only newly linked connections are added.
            bool isExists = await _groupConnectionRepository
                .AnyAsync(HubId, groupIdString, connection.Id, cancellationToken: cancellationToken);
            if (!isExists)
            {
                _groupConnectionRepository.Create(HubId, groupIdString, connection.Id);
                isSave = true;

                if (_logger.IsEnabled(LogLevel.Information))
                    _logger.LogInformation($"[{GetType().Name}] OnGroupConnected: userId={userId}, connectionId={connection.Id}, groupId={groupId}");
                try
                {
                    // The name must match the one used by leave and group sends; for example,
                    // group id 42 gives "group#42".
                    await Groups.AddToGroupAsync(connection.Id, $"group#{groupId}", cancellationToken);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning($"JoinGroup: userId {userId}, connectionId {connection.Id}, gameId {groupId}. Catch Exception: {ex}");
                    // isSave is already true at this point, so the removal of the failing
                    // connection is written by the save below.
                    _connectionRepository.Remove(connection);
                    _logger.LogInformation($"JoinGroup. Remove invalid connection from db. Data: userId {userId}, connectionId {connection.Id}, gameId {groupId}");
                }
            }
        }

        if (isSave)
            await _unitOfWork.SaveChangesAsync(cancellationToken);

        // Runs after the save, even when nothing new was staged.
        await OnJoinedGroupAsync(userId, groupId, cancellationToken);
    }

    /// <summary>
    /// Удаляет подключения пользователя из группы. При успешном выполнении вызывает <see cref="OnLeavedGroupAsync"/>
    /// </summary>
    public async Task<bool> TryLeaveGroupAsync(TUserId userId, TGroupId groupId, CancellationToken cancellationToken)
    {
        string userIdStr = userId.ToString();
        string groupIdStr = groupId.ToString();
        GroupUser? item = await _groupUserRepository.FindAsync(HubId, groupIdStr, userIdStr, false, cancellationToken);
        // When the user is not in the group, nothing is changed or saved, the hook is not called,
        // and the result is false.
        if (item == null)
            return false;
        _groupUserRepository.Remove(item);

        List<Connection> connections = await _connectionRepository.ByHubUserAllAsync(HubId, userIdStr, cancellationToken);
        // With no stored connections, only the group-user removal is saved and the hook still
        // runs.
        if (connections.Count == 0)
            _logger.LogWarning($"[{GetType().Name}] There is no such user stored, userId={userId}, groupId={groupId}.");
        else
        {
            foreach (Connection connection in connections)
            {
                // The stored link is deleted only if it exists, but the SignalR removal below is
                // attempted for every connection of the user.
                bool isGroupConnectionExists = await _groupConnectionRepository
                        .AnyAsync(HubId, groupIdStr, connection.Id, cancellationToken: cancellationToken);
                if (isGroupConnectionExists)
                    await _groupConnectionRepository.RemoveAsync(HubId, groupIdStr, connection.Id, cancellationToken: cancellationToken);

                if (_logger.IsEnabled(LogLevel.Information))
                    _logger.LogInformation($"[{GetType().Name}] OnGroupLeft: userId={userId}, connectionId={connection.Id}, groupId={groupId}");
                try
                {
                    await Groups.RemoveFromGroupAsync(connection.Id, $"group#{groupId}", cancellationToken);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning($"TryLeaveGroup: userId {userId}, connectionId {connection.Id}, gameId {groupId}. Catch Exception: {ex}");
                    _connectionRepository.Remove(connection);
                    _logger.LogInformation($"JoinGroup. Remove invalid connection from db. Data: userId {userId}, connectionId {connection.Id}, gameId {groupId}");
                }
            }
        }

        // Always saves, because at least the group-user removal is staged by this point.
        await _unitOfWork.SaveChangesAsync(cancellationToken);

        await OnLeavedGroupAsync(userId, groupId, cancellationToken);
        return true;
    }

    public async Task SendUserEventAsync(TUserId userId, byte[] data, bool trackMissedEvents, CancellationToken cancellationToken)
    {
        // The payload is sent before any checks. For example, an offline user with
        // trackMissedEvents set and no stored connection gets both the send attempt and a saved
        // missed event.
        await SendToUserAsync(userId, data, cancellationToken);

        string userIdStr = userId.ToString();
        // A user found in the connected cache is treated as online, so the repository lookup and
        // missed-event storage are skipped.
        if (HubConnectionService.IsInConnectedCache(HubId, userIdStr))
            return;

        if (trackMissedEvents &&
            !await _connectionRepository.ByHubUserAnyAsync(HubId, userIdStr, cancellationToken))
        {
            // Each missed event gets a fresh Guid and is saved at once, so repeated sends to an
            // offline user store one row per payload.
            _missedEventRepository.Create(HubId, Guid.NewGuid(), userIdStr, data, CustomDate.Now);
            await _unitOfWork.SaveChangesAsync(cancellationToken);
        }
    }

    private async Task SendToUserAsync(TUserId userId, byte[] data, CancellationToken cancellationToken)
    {
        if (_logger.IsEnabled(LogLevel.Information))
            _logger.LogInformation($"[{GetType().Name}] SendUserEvent(): userId = {userId}");

        // SignalR addresses the user by the string form of the id, which reaches every connection
        // mapped to that user.
        await Clients.User(userId.ToString()).SendData(data);

        await OnSentUserEventAsync(userId, cancellationToken);
    }

    public async Task SendGroupEventAsync(TGroupId groupId, byte[] data, CancellationToken cancellationToken)
    {
        if (_logger.IsEnabled(LogLevel.Information))
            _logger.LogInformation($"[{GetType().Name}] SendGroupEvent(): groupId = {groupId}");
        // Uses the same "group#" naming as join and leave, so only connections added there receive
        // it.
        await Clients.Group($"group#{groupId}").SendData(data);

        await OnSentGroupEventAsync(groupId, cancellationToken);
    }

    public async Task SendAllEventAsync(byte[] data, CancellationToken cancellationToken)
    {
        if (_logger.IsEnabled(LogLevel.Information))
            _logger.LogInformation($"[{GetType().Name}] SendGlobalEvent()");
        await Clients.All.SendData(data);

        await OnSentAllEventAsync(cancellationToken);
    }

    /// <summary>
    /// The two group hooks run after the join or leave changes are saved; the three send hooks run
    /// after the payload is handed to SignalR.
    /// </summary>
    protected abstract Task OnJoinedGroupAsync(TUserId userId, TGroupId groupId, CancellationToken cancellationToken);
    protected abstract Task OnLeavedGroupAsync(TUserId userId, TGroupId groupId, CancellationToken cancellationToken);
    protected abstract Task OnSentUserEventAsync(TUserId userId, CancellationToken cancellationToken);
    protected abstract Task OnSentGroupEventAsync(TGroupId groupId, CancellationToken cancellationToken);
    protected abstract Task OnSentAllEventAsync(CancellationToken cancellationToken);
}
