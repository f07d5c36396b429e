/*
 * Plugs long user and group ids and string payloads into BaseHubManager, and fills the hooks the
 * base class calls for joins, leaves and sends with one information log line each. Each hook
 * returns an already completed task, so it adds no waiting to the base operation.
 */
using Microsoft.AspNetCore.SignalR;
using Sellerix.SignalR.BaseHub.Hubs;
using Sellerix.SignalR.BaseHub.Hubs.Interfaces;
using Sellerix.SignalR.DAL.Repository;

/// <summary>
/// The library caller's manager for BaseHub: long user and group ids, text payloads.
/// </summary>
public class ExampleHubManager : BaseHubManager<long, long, BaseHub, string>
{
    private readonly ILogger<ExampleHubManager> _logger;

    /// <summary>
    /// baseLogger is typed for the closed generic base and goes only to the base constructor, while
    /// logger serves only these hooks; the repositories and the unit of work pass straight through.
    /// </summary>
    public ExampleHubManager(
        IHubContext<BaseHub, IBaseHub> hub,
        IGroupUserRepository groupUserRepository,
        IGroupConnectionRepository groupConnectionRepository,
        IConnectionRepository connectionRepository,
        ISignalRUnitOfWork unitOfWork,
        IMissedEventRepository missedEventRepository,
        ILogger<BaseHubManager<long, long, BaseHub, string>> baseLogger,
        ILogger<ExampleHubManager> logger)
        : base(hub, groupUserRepository, groupConnectionRepository, connectionRepository, unitOfWork, missedEventRepository, baseLogger)
    {
        _logger = logger;
    }

    protected override Task OnJoinedGroupAsync(long userId, long groupId, CancellationToken cancellationToken)
    {
        // Structured placeholders keep UserId and GroupId as separate log fields rather than
        // formatted text.
        _logger.LogInformation("User {UserId} joined group {GroupId}", userId, groupId);
        return Task.CompletedTask;
    }

    protected override Task OnLeavedGroupAsync(long userId, long groupId, CancellationToken cancellationToken)
    {
        _logger.LogInformation("User {UserId} left group {GroupId}", userId, groupId);
        return Task.CompletedTask;
    }

    protected override Task OnSentUserEventAsync(long userId, CancellationToken cancellationToken)
    {
        _logger.LogInformation("Sent an event to user {UserId}", userId);
        return Task.CompletedTask;
    }

    protected override Task OnSentGroupEventAsync(long groupId, CancellationToken cancellationToken)
    {
        _logger.LogInformation("Sent an event to group {GroupId}", groupId);
        return Task.CompletedTask;
    }

    protected override Task OnSentAllEventAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("Sent an event to all");
        return Task.CompletedTask;
    }
}
