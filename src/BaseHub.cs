/*
 * Records each SignalR connection's arrival and departure for authorized callers before handing
 * control to the SignalR base implementation. The generic abstract class holds the connect and
 * disconnect logic and leaves turning the identity's user identifier into a typed id to a derived
 * class. The non-generic class parses that identifier as a 64-bit integer. Both paths pass the raw
 * identifier string, the connection id and a hub id derived from the runtime type to an
 * IHubConnectionService.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;
using Sellerix.SignalR.BaseHub.Hubs.Interfaces;

namespace Sellerix.SignalR.BaseHub.Hubs
{
    [Authorize]
    public class BaseHub : BaseHub<long>
    {
        public BaseHub(IHubConnectionService connectionService, ILogger<BaseHub> logger)
            : base(connectionService, logger)
        {
        }

        protected override long GetUserId(string identityUserId)
        {
            // Convert.ToInt64 returns 0 for a null string, throws FormatException for non-numeric
            // text and throws OverflowException beyond the long range.
            return Convert.ToInt64(identityUserId);
        }
    }

    public abstract class BaseHub<TUserId> : Hub<IBaseHub> where TUserId : struct
    {
        private readonly IHubConnectionService _connectionService;
        private readonly ILogger<BaseHub<TUserId>> _logger;
        private string _hubId;
        private TUserId? _userId;


        protected abstract TUserId GetUserId(string identityUserId);
        
        protected BaseHub(IHubConnectionService connectionService, ILogger<BaseHub<TUserId>> logger)
        {
            _connectionService = connectionService;
            _logger = logger;
        }

        /// <summary>
        /// Built from the runtime type through HubConnectionService.GetHubId, so each derived hub
        /// gets its own id, matching the one BaseHubManager builds from typeof(TBaseHub) for the
        /// same rows.
        /// </summary>
        public string HubId => _hubId ?? (_hubId = HubConnectionService.GetHubId(GetType()));
        /// <summary>
        /// Converts once per hub instance; the assignment yields the nullable, which the cast
        /// unwraps, and later reads return the cached _userId.
        /// </summary>
        protected TUserId UserId => _userId ?? (TUserId)(_userId = GetUserId(IdentityUserId));
        private string IdentityUserId => Context.UserIdentifier;

        public override async Task OnDisconnectedAsync(Exception exception)
        {
            // Bookkeeping runs first; if Disconnect throws, the base OnDisconnectedAsync is not
            // reached.
            await OnDisconnectedInner();
            await base.OnDisconnectedAsync(exception);
        }

        public override async Task OnConnectedAsync()
        {
            await OnConnectedInner();
            await base.OnConnectedAsync();
        }

        private async Task OnDisconnectedInner(CancellationToken cancellationToken = default)
        {
            if (_logger.IsEnabled(LogLevel.Information))
                _logger.LogInformation($"Hub[{HubId}] OnDisconnected: User = {Context.User.Identity.Name} #{IdentityUserId}/{Context.ConnectionId}");
            await _connectionService.Disconnect(HubId, IdentityUserId, Context.ConnectionId, cancellationToken);
        }

        private async Task OnConnectedInner(CancellationToken cancellationToken = default)
        {
            if (_logger.IsEnabled(LogLevel.Information))
                _logger.LogInformation($"Hub[{HubId}] OnConnected: User = {Context.User.Identity.Name} #{IdentityUserId}/{Context.ConnectionId}");
            // Groups is passed so the service can put this new connection back into every group
            // the user joined earlier.
            await _connectionService.Connect(HubId, IdentityUserId, Context.ConnectionId, Groups, cancellationToken);
        }
    }
}
