/*
 * Builds the example web app. It registers the PostgreSQL EF context, the repositories and
 * ExampleHubManager per request scope, and signs users in from the query string. It maps BaseHub
 * at /hub and exposes HTTP routes that call the manager's join, leave and send methods. The schema
 * is created at startup, before the request pipeline is set up.
 */
using Microsoft.EntityFrameworkCore;
using Sellerix.SignalR.BaseHub.Hubs;
using Sellerix.SignalR.BaseHub.Hubs.Interfaces;
using Sellerix.SignalR.DAL.Repository;
using Sellerix.SignalR.DAL.Repository.NpgsqlEF;
using Sellerix.SignalR.DAL.Repository.NpgsqlEF.Repositories;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddDbContext<SignalRContext>(options => options.UseNpgsql(builder.Configuration.GetConnectionString("SignalR")));
// The unit of work resolves to the same scoped SignalRContext that the repositories receive, so
// SaveChangesAsync stores what they staged; a separate registration would give another context
// with nothing staged.
builder.Services.AddScoped<ISignalRUnitOfWork>(sp => sp.GetRequiredService<SignalRContext>());
builder.Services.AddScoped<IConnectionRepository, ConnectionRepository>();
builder.Services.AddScoped<IGroupUserRepository, GroupUserRepository>();
builder.Services.AddScoped<IGroupConnectionRepository, GroupConnectionRepository>();
builder.Services.AddScoped<IMissedEventRepository, MissedEventRepository>();
builder.Services.AddScoped<IHubConnectionService, HubConnectionService>();
builder.Services.AddScoped<ExampleHubManager>();

// QueryUser becomes the default scheme, so every request, hub negotiation included, is signed in
// from the user query value when one is given.
builder.Services.AddAuthentication(QueryUserAuthenticationHandler.SchemeName)
    .AddScheme<Microsoft.AspNetCore.Authentication.AuthenticationSchemeOptions, QueryUserAuthenticationHandler>(QueryUserAuthenticationHandler.SchemeName, null);
builder.Services.AddAuthorization();
builder.Services.AddSignalR();

var app = builder.Build();

// EnsureCreated makes the tables only when the database has none and applies no migrations, so a
// changed model needs the database recreated.
using (var scope = app.Services.CreateScope())
    scope.ServiceProvider.GetRequiredService<SignalRContext>().Database.EnsureCreated();

app.UseAuthentication();
app.UseAuthorization();
app.MapHub<BaseHub>("/hub");

app.MapPost("/users/{userId}/groups/{groupId}", (long userId, long groupId, ExampleHubManager manager, CancellationToken ct) =>
    manager.JoinGroupAsync(userId, groupId, ct));
// The response body is the result of TryLeaveGroupAsync, which the tests read as true or false.
app.MapDelete("/users/{userId}/groups/{groupId}", (long userId, long groupId, ExampleHubManager manager, CancellationToken ct) =>
    manager.TryLeaveGroupAsync(userId, groupId, ct));
// track is an optional query value, as in /users/5/events?track=true; when it is absent it counts
// as false.
app.MapPost("/users/{userId}/events", async (long userId, bool? track, HttpRequest request, ExampleHubManager manager, CancellationToken ct) =>
    await manager.SendUserEventAsync(userId, await ReadText(request), track ?? false, ct));
app.MapPost("/groups/{groupId}/events", async (long groupId, HttpRequest request, ExampleHubManager manager, CancellationToken ct) =>
    await manager.SendGroupEventAsync(groupId, await ReadText(request), ct));
app.MapPost("/events", async (HttpRequest request, ExampleHubManager manager, CancellationToken ct) =>
    await manager.SendAllEventAsync(await ReadText(request), ct));

app.Run();

// Reads the whole raw body as text, so any plain-text body becomes the payload unchanged and an
// empty body gives an empty string.
static async Task<string> ReadText(HttpRequest request)
{
    using var reader = new StreamReader(request.Body);
    return await reader.ReadToEndAsync();
}
