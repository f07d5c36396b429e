namespace Sellerix.SignalR.DAL.Models;

/// <summary>
/// One live SignalR connection of a user in a hub; Id is the SignalR connection id.
/// </summary>
public class Connection
{
    public string HubId { get; set; } = null!;
    public string Id { get; set; } = null!;
    public string UserId { get; set; } = null!;
}
