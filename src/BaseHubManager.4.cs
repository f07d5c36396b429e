using System;
using Microsoft.AspNet.SignalR;
using Sellerix.SignalR.BaseHub.Hubs.Interfaces;

namespace Sellerix.SignalR.BaseHub.Hubs
{
    #region BaseHubManager

    /// <summary>
    /// Base class for implementing logic for client methods call
    /// </summary>
    [Obsolete("Please use BaseHubManager<TUserId, long, TBaseHub> instead of BaseHubManager<TBaseHub>")]
    public abstract class BaseHubManager<TBaseHub> : BaseHubManager<long, TBaseHub> where TBaseHub : BaseHub<long>
    {
        /// <inheritdoc />
        protected BaseHubManager()
        {
            
        }

        /// <inheritdoc />
        protected BaseHubManager(IHubContext<IBaseHub> hub) : base(hub)
        {
            
        }
    }

    #endregion
}
