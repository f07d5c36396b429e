/*
 * Client contract: every payload reaches clients through the single SendData method.
 */
using System.Threading.Tasks;

namespace Sellerix.SignalR.BaseHub.Hubs.Interfaces
{
    public interface IBaseHub
    {
        Task SendData<T>(T data);
    }
}
