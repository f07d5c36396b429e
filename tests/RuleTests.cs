/*
 * Checks the rules the features rest on against the running example app and its database. These
 * cover sign-in before connecting, joins that store no duplicates, and leaving a group one is not
 * in. They also cover when missed events are stored, how the connected cache follows connections,
 * rejoining stored groups on reconnect, and a manager with byte[] payloads. Tests act through the
 * routes or a manager, then read tables with QueryAsync, each query in a fresh scope so it sees
 * saved rows.
 */
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Sellerix.ByteParser.DataTypes;
using Sellerix.SignalR.BaseHub.Hubs;
using Sellerix.SignalR.BaseHub.Hubs.Interfaces;
using Sellerix.SignalR.DAL.Models;
using Sellerix.SignalR.DAL.Repository;
using Xunit;

namespace BackEnd.Tests;

/// <summary>
/// The rules and error paths that the features rest on.
/// </summary>
[Collection(nameof(TestApp))]
public class RuleTests
{
    private readonly TestApp _app;

    public RuleTests(TestApp app)
    {
        _app = app;
    }

    [Fact]
    public async Task ClientThatNamesNoUserIsRefused()
    {
        // A null user builds the URL with no user value, so the sign-in handler returns no result;
        // the test expects negotiation to fail as HttpRequestException from StartAsync.
        await using var client = new TestApp.Client(_app, null);

        await Assert.ThrowsAsync<HttpRequestException>(() => client.Connection.StartAsync());
    }

    [Fact]
    public async Task RepeatedJoinStoresNoSecondRow()
    {
        await using var client = await _app.ConnectAsync(701);

        await _app.PostAsync("/users/701/groups/70");
        // The second join repeats the same user and group pair, so a second GroupUsers or
        // GroupConnections row would mean joins are not idempotent.
        await _app.PostAsync("/users/701/groups/70");

        Assert.Equal(1, await _app.QueryAsync(db => db.GroupUsers.CountAsync(g => g.UserId == "701")));
        // Counting by connection id covers the single connection that user 701 holds.
        Assert.Equal(1, await _app.QueryAsync(db => db.GroupConnections.CountAsync(g => g.ConnectionId == client.Connection.ConnectionId)));
    }

    [Fact]
    public async Task LeavingAGroupOneIsNotInAnswersFalseAndChangesNothing()
    {
        await using var client = await _app.ConnectAsync(801);
        await _app.PostAsync("/users/801/groups/80");

        // Group 81 was never joined, so the leave should answer false and leave the membership in
        // group 80 and its connection row in place.
        Assert.Equal("false", await _app.PostAsync("/users/801/groups/81", method: HttpMethod.Delete));

        Assert.Equal("80", await _app.QueryAsync(db => db.GroupUsers.Where(g => g.UserId == "801").Select(g => g.GroupId).SingleAsync()));
        Assert.Equal(1, await _app.QueryAsync(db => db.GroupConnections.CountAsync(g => g.ConnectionId == client.Connection.ConnectionId)));
    }

    [Fact]
    public async Task MissedEventIsStoredOnlyWhenTrackedForAUserWithNoConnection()
    {
        // Only user 903 is connected; 901 and 902 have no connection.
        await using var connected = await _app.ConnectAsync(903);

        // The tracked send to 901, who has no connection, is the one case expected to be stored.
        // The send to 902 defaults track to false, and the send to 903 reaches a live client.
        await _app.PostAsync("/users/901/events?track=true", "missed");
        await _app.PostAsync("/users/902/events", "untracked");
        await _app.PostAsync("/users/903/events?track=true", "delivered");

        // StartsWith("90") gathers any rows for all three users, so Single proves the other two
        // stored nothing.
        var stored = await _app.QueryAsync(db => db.MissedEvents.Where(m => m.UserId.StartsWith("90")).ToListAsync());
        var missed = Assert.Single(stored);
        Assert.Equal("901", missed.UserId);
        // Data is expected to equal ToBytes of the text: its JSON form as UTF-8 with the quotes,
        // not the raw text bytes.
        Assert.Equal("missed".ToBytes(), missed.Data);
    }

    [Fact]
    public async Task UserLeavesTheConnectedCacheOnlyWithTheirLastConnection()
    {
        // Two connections for the same user, disposed by hand one at a time.
        var first = await _app.ConnectAsync(1201);
        var second = await _app.ConnectAsync(1201);

        await first.DisposeAsync();
        // The wait ensures the first connection's row is gone before the cache is checked.
        await TestApp.EventuallyAsync(async () => await _app.QueryAsync(db => db.Connections.CountAsync(c => c.UserId == "1201")) == 1);
        // The pause gives any late cache update from the first disconnect time to land, so the
        // check below does not pass only by running early.
        await Task.Delay(200);
        // The cache is looked up by hub name and user id as strings; one remaining connection must
        // keep the user in it.
        Assert.True(HubConnectionService.IsInConnectedCache("BaseHub", "1201"));

        await second.DisposeAsync();
        await TestApp.EventuallyAsync(() => Task.FromResult(!HubConnectionService.IsInConnectedCache("BaseHub", "1201")));
    }

    [Fact]
    public async Task ConnectionOnAnotherServerKeepsNoCacheEntryHere()
    {
        // The row that another server instance sharing the database stores for its connection.
        await _app.QueryAsync(db =>
        {
            // Id is unlike any SignalR connection id, so it cannot clash with a real local
            // connection.
            db.Connections.Add(new Connection { HubId = "BaseHub", Id = "elsewhere-1301", UserId = "1301" });
            return db.SaveChangesAsync();
        });
        var client = await _app.ConnectAsync(1301);

        await client.DisposeAsync();
        // The local cache entry must go when the only local connection ends, even though a row for
        // the user is still stored.
        await TestApp.EventuallyAsync(() => Task.FromResult(!HubConnectionService.IsInConnectedCache("BaseHub", "1301")));

        // The other server's connection ends too, so a tracked send is stored as missed.
        await _app.QueryAsync(db => db.Connections.Where(c => c.UserId == "1301").ExecuteDeleteAsync());
        await _app.PostAsync("/users/1301/events?track=true", "missed");
        // Exactly one row is expected, since this is the only missed-event send for user 1301.
        Assert.Equal(1, await _app.QueryAsync(db => db.MissedEvents.CountAsync(m => m.UserId == "1301")));
    }

    [Fact]
    public async Task ReconnectedUserRejoinsStoredGroups()
    {
        var first = await _app.ConnectAsync(1001);
        await _app.PostAsync("/users/1001/groups/100");
        // Disposing ends the connection, but the user's GroupUsers row for group 100 stays.
        await first.DisposeAsync();

        // The new connection has a new id and is never joined by a route, so receiving the group
        // send shows the hub rejoined it from the stored membership.
        await using var again = await _app.ConnectAsync(1001);
        await _app.PostAsync("/groups/100/events", "to group 100");

        Assert.Equal("to group 100", await again.NextAsync());
    }

    [Fact]
    public async Task ByteArrayManagerJoinsAndSendsToTheGroup()
    {
        await using var client = await _app.ConnectAsync(1101);
        using var scope = _app.Services.CreateScope();
        var services = scope.ServiceProvider;
        // The manager is built by hand from the scope's services, since only ExampleHubManager is
        // registered.
        var manager = new ByteArrayHubManager(
            services.GetRequiredService<IHubContext<BaseHub, IBaseHub>>(),
            services.GetRequiredService<IGroupUserRepository>(),
            services.GetRequiredService<IGroupConnectionRepository>(),
            services.GetRequiredService<IConnectionRepository>(),
            services.GetRequiredService<ISignalRUnitOfWork>(),
            services.GetRequiredService<IMissedEventRepository>(),
            services.GetRequiredService<ILogger<BaseHubManager<long, long, BaseHub>>>());

        await manager.JoinGroupAsync(1101, 110, CancellationToken.None);
        // The payload is a byte[], sent with the manager's group send.
        await manager.SendGroupEventAsync(110, new byte[] { 1, 2, 3 }, CancellationToken.None);

        // The JSON hub protocol carries a byte[] as a base64 string.
        Assert.Equal(new byte[] { 1, 2, 3 }, Convert.FromBase64String(await client.NextAsync()));
    }

    /// <summary>
    /// The three-argument base with long user and group ids; its send methods take byte[] payloads.
    /// </summary>
    private class ByteArrayHubManager : BaseHubManager<long, long, BaseHub>
    {
        public ByteArrayHubManager(
            IHubContext<BaseHub, IBaseHub> hub,
            IGroupUserRepository groupUserRepository,
            IGroupConnectionRepository groupConnectionRepository,
            IConnectionRepository connectionRepository,
            ISignalRUnitOfWork unitOfWork,
            IMissedEventRepository missedEventRepository,
            ILogger<BaseHubManager<long, long, BaseHub>> logger)
            : base(hub, groupUserRepository, groupConnectionRepository, connectionRepository, unitOfWork, missedEventRepository, logger)
        {
        }

        /// <summary>
        /// Every hook completes at once, because only the base join and send behavior is under
        /// test.
        /// </summary>
        protected override Task OnJoinedGroupAsync(long userId, long groupId, CancellationToken cancellationToken) => Task.CompletedTask;
        protected override Task OnLeavedGroupAsync(long userId, long groupId, CancellationToken cancellationToken) => Task.CompletedTask;
        protected override Task OnSentUserEventAsync(long userId, CancellationToken cancellationToken) => Task.CompletedTask;
        protected override Task OnSentGroupEventAsync(long groupId, CancellationToken cancellationToken) => Task.CompletedTask;
        protected override Task OnSentAllEventAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }
}
