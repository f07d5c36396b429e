namespace Sellerix.SignalR.DAL.Models;

/// <summary>
/// An event stored for a user who had no connection when it was sent; CreatedAt is Unix time in
/// seconds.
/// </summary>
public class MissedEvent
{
    public Guid Id { get; set; }
    public string HubId { get; set; } = null!;
    public string UserId { get; set; } = null!;
    public byte[] Data { get; set; } = null!;
    public int CreatedAt { get; set; }
}
