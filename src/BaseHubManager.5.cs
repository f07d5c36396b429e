/*
 * Fixes the generic hub manager's type argument to long and forwards both constructors unchanged.
 */
using Microsoft.AspNet.SignalR;
using Sellerix.SignalR.BaseHub.Hubs.Interfaces;

namespace Sellerix.SignalR.BaseHub.Hubs
{
    public abstract class
        BaseHubManager : BaseHubManager<long>
    {
        protected BaseHubManager()
        {
        }

        /// <summary>
        /// Passes the hub context straight to the generic base constructor.
        /// </summary>
        protected BaseHubManager(IHubContext<IBaseHub> hub) : base(hub)
        {
        }
    }
}
