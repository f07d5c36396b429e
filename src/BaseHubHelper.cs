using Sellerix.SignalR.DAL.Models;
using Sellerix.SignalR.DAL.Repository;
using Sellerix.SignalR.DAL.Repository.Base;
using Sellerix.SignalR.DAL.Repository.NpgsqlEF.Repositories;
using Microsoft.AspNetCore.SignalR;
using Sellerix.Extensions;

namespace Sellerix.SignalR.BaseHub.Hubs;

public static class BaseHubHelper
{
    public static async Task Connect(string hubId, string userId, string connectionId, IGroupManager groups, CancellationToken cancellationToken)
    {
        using var signalrRepo = new SignalRRepositoryLibrary();

        // A stored row with this connection id is dropped, so the new one is no duplicate; the
        // user's other connections, in other tabs, stay stored.
        var oldConnections = (await signalrRepo.Get<IConnectionRepository>().ByHubUserAllAsync(hubId, userId, cancellationToken))
            .Where(c => c.Id == connectionId).ToList();

        if (oldConnections.Any())
        {
            signalrRepo.Get<IConnectionRepository>().Remove(oldConnections);
            // Saved on its own before the new connection is created, so the removal reaches the
            // database first.
            await signalrRepo.BaseContext.SaveChangesAsync(cancellationToken);
        }

        signalrRepo.Get<IConnectionRepository>().Create(hubId, connectionId, userId);

        // Group rows are queued in the same context, so the save after this stores the connection
        // and group links together.
        await UpdateGroups(hubId, userId, connectionId, groups, signalrRepo, cancellationToken);
        await signalrRepo.BaseContext.SaveChangesAsync(cancellationToken);
        // Added only after the save, so a failure above leaves the user out of the cache.
        ConnectedUserCache.Add(hubId, userId);
    }

    public static async Task Disconnect(string hubId, string userId, string connectionId, CancellationToken cancellationToken)
    {
        using var signalrRepo = new SignalRRepositoryLibrary();

        await signalrRepo.Get<IConnectionRepository>().RemoveAsync(hubId, connectionId);
        await signalrRepo.BaseContext.SaveChangesAsync(cancellationToken);

        // The entry stays while the user has other tabs open on this server.
        ConnectedUserCache.Remove(hubId, userId);
    }

    public static bool IsInConnectedCache(string hubId, string userId)
    {
        return ConnectedUserCache.Contains(hubId, userId);
    }

    public static string GetHubId(Type type) => type.GetNameWithoutGenericArity();

    private static async Task UpdateGroups(string hubId, string userId, string connectionId, IGroupManager groups, ISignalRRepositoryLibrary
        signalrRepo, CancellationToken cancellationToken)
    {
        var groupUsers = await signalrRepo.Get<IGroupUserRepository>().ByHubUserAllAsync(hubId, userId, cancellationToken);

        foreach (GroupUser groupUser in groupUsers)
        {
            // Group names use the "group#" prefix followed by the group-user id.
            await groups.AddToGroupAsync(connectionId, "group#" + groupUser.Id, cancellationToken);
            await signalrRepo.Get<IGroupConnectionRepository>().FindOrCreateAsync(hubId, groupUser.Id, connectionId);
        }
    }
}
