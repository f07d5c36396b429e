using System.Threading.Channels;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using Sellerix.SignalR.DAL.Repository.NpgsqlEF;
using Xunit;

namespace BackEnd.Tests;

/// <summary>
/// The example app in-process, on the database backend_test of the server that the example's
/// connection string names; the database is made anew for each run.
/// </summary>
public class TestApp : WebApplicationFactory<Program>
{
    public TestApp()
    {
        using var scope = Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<SignalRContext>();
        db.Database.EnsureDeleted();
        db.Database.EnsureCreated();
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.ConfigureAppConfiguration((_, config) =>
        {
            var connection = new NpgsqlConnectionStringBuilder(config.Build().GetConnectionString("SignalR")) { Database = "backend_test" };
            config.AddInMemoryCollection(new Dictionary<string, string?> { ["ConnectionStrings:SignalR"] = connection.ConnectionString });
        });
    }

    /// <summary>
    /// Connects a SignalR client signed in as the user and waits until the hub has stored its
    /// connection, since the client's start returns before the hub's OnConnectedAsync ends.
    /// </summary>
    public async Task<Client> ConnectAsync(long userId)
    {
        var client = new Client(this, userId);
        await client.Connection.StartAsync();
        var connectionId = client.Connection.ConnectionId;
        await EventuallyAsync(() => QueryAsync(db => db.Connections.AnyAsync(c => c.Id == connectionId)));
        return client;
    }

    public async Task<string> PostAsync(string path, string body = "", HttpMethod? method = null)
    {
        using var response = await CreateClient().SendAsync(new HttpRequestMessage(method ?? HttpMethod.Post, path) { Content = new StringContent(body) });
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync();
    }

    public async Task<T> QueryAsync<T>(Func<SignalRContext, Task<T>> query)
    {
        using var scope = Services.CreateScope();
        return await query(scope.ServiceProvider.GetRequiredService<SignalRContext>());
    }

    public static async Task EventuallyAsync(Func<Task<bool>> condition)
    {
        for (var i = 0; i < 50 && !await condition(); i++)
            await Task.Delay(100);
        Assert.True(await condition());
    }

    public class Client : IAsyncDisposable
    {
        private readonly Channel<string> _received = Channel.CreateUnbounded<string>();

        public Client(TestApp app, long? userId)
        {
            Connection = new HubConnectionBuilder()
                .WithUrl(new Uri(app.Server.BaseAddress, userId == null ? "hub" : $"hub?user={userId}"), options =>
                {
                    options.Transports = HttpTransportType.LongPolling;
                    options.HttpMessageHandlerFactory = _ => app.Server.CreateHandler();
                })
                .Build();
            Connection.On<string>("SendData", data => _received.Writer.TryWrite(data));
        }

        public HubConnection Connection { get; }

        /// <summary>
        /// The next event this client receives through SendData, in the order they were sent.
        /// </summary>
        public async Task<string> NextAsync()
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            return await _received.Reader.ReadAsync(timeout.Token);
        }

        public ValueTask DisposeAsync() => Connection.DisposeAsync();
    }
}

[CollectionDefinition(nameof(TestApp))]
public class TestAppCollection : ICollectionFixture<TestApp>
{
}
