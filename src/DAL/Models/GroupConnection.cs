namespace Sellerix.SignalR.DAL.Models;

/// <summary>
/// A connection's membership of a group in a hub.
/// </summary>
public class GroupConnection
{
    public string HubId { get; set; } = null!;
    public string GroupId { get; set; } = null!;
    public string ConnectionId { get; set; } = null!;
}
