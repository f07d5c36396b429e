namespace Sellerix.SignalR.DAL.Models;

/// <summary>
/// A user's membership of a group in a hub; CreatedAt is Unix time in seconds.
/// </summary>
public class GroupUser
{
    public string HubId { get; set; } = null!;
    public string GroupId { get; set; } = null!;
    public string UserId { get; set; } = null!;
    public int CreatedAt { get; set; }
}
