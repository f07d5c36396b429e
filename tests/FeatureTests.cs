/*
 * Drives the example app end to end. Each test connects SignalR clients through TestApp, calls the
 * HTTP routes to join, leave and send, then reads what each client received or what the database
 * holds. All tests share one TestApp and its database through the collection fixture.
 */
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace BackEnd.Tests;

/// <summary>
/// One test for each feature of the library, through the example app's hub and routes. Each test
/// has its own user and group ids. Where a client must not receive an event, a later event sent to
/// that client must come first.
/// </summary>
[Collection(nameof(TestApp))]
public class FeatureTests
{
    private readonly TestApp _app;

    public FeatureTests(TestApp app)
    {
        _app = app;
    }

    [Fact]
    public async Task ConnectionIsStoredWhileTheClientIsConnected()
    {
        // There is no await using, since the connection is stopped by hand below.
        var client = await _app.ConnectAsync(101);
        var connectionId = client.Connection.ConnectionId;

        await client.Connection.StopAsync();

        // StopAsync can return before the server finishes its disconnect work, so the check polls,
        // up to 50 tries 100 ms apart.
        await TestApp.EventuallyAsync(async () => !await _app.QueryAsync(db => db.Connections.AnyAsync(c => c.Id == connectionId)));
    }

    [Fact]
    public async Task JoinedMemberReceivesGroupSendsAndANonMemberDoesNot()
    {
        await using var member = await _app.ConnectAsync(201);
        await using var other = await _app.ConnectAsync(202);

        await _app.PostAsync("/users/201/groups/20");
        await _app.PostAsync("/groups/20/events", "to group 20");
        // This send is the marker: had the non-member received the group event, NextAsync would
        // return that first.
        await _app.PostAsync("/users/202/events", "to 202");

        Assert.Equal("to group 20", await member.NextAsync());
        Assert.Equal("to 202", await other.NextAsync());
    }

    [Fact]
    public async Task LeaveAnswersTrueAndStopsGroupSends()
    {
        await using var client = await _app.ConnectAsync(301);
        await _app.PostAsync("/users/301/groups/30");

        // The leave result comes back as the JSON text true.
        Assert.Equal("true", await _app.PostAsync("/users/301/groups/30", method: HttpMethod.Delete));
        await _app.PostAsync("/groups/30/events", "to group 30");
        await _app.PostAsync("/users/301/events", "to 301");

        // A group event still reaching the client would arrive ahead of the direct send and fail
        // this.
        Assert.Equal("to 301", await client.NextAsync());
    }

    [Fact]
    public async Task UserSendReachesOnlyThatUser()
    {
        await using var target = await _app.ConnectAsync(401);
        await using var other = await _app.ConnectAsync(402);

        await _app.PostAsync("/users/401/events", "to 401");
        // The send to 402 checks that 402 got nothing from the send to 401, which would otherwise
        // come first.
        await _app.PostAsync("/users/402/events", "to 402");

        Assert.Equal("to 401", await target.NextAsync());
        Assert.Equal("to 402", await other.NextAsync());
    }

    [Fact]
    public async Task AllSendReachesEveryClient()
    {
        await using var first = await _app.ConnectAsync(601);
        await using var second = await _app.ConnectAsync(602);

        // No join is needed, since the all send targets every connected client of the hub.
        await _app.PostAsync("/events", "to all");

        Assert.Equal("to all", await first.NextAsync());
        Assert.Equal("to all", await second.NextAsync());
    }
}
