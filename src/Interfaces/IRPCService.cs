/*
 * Declares an async contract for sending a coded byte payload to one hub user.
 */
namespace Sellerix.SignalR.BaseHub.Hubs.Interfaces;

public interface IRPCService<in TUserId> where TUserId : struct
{
    Task SendRPCAsync(string hubId, TUserId userId, byte rpcCode, byte[] data, CancellationToken cancellationToken);
}
