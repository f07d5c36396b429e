using Microsoft.EntityFrameworkCore;
using Sellerix.SignalR.DAL.Models;

namespace Sellerix.SignalR.DAL.Repository.NpgsqlEF;

/// <summary>
/// The EF Core context of the SignalR rows on PostgreSQL; it is also the unit of work that saves
/// what the repositories staged.
/// </summary>
public class SignalRContext : DbContext, ISignalRUnitOfWork
{
    public SignalRContext(DbContextOptions<SignalRContext> options) : base(options)
    {
    }

    public DbSet<Connection> Connections => Set<Connection>();
    public DbSet<GroupUser> GroupUsers => Set<GroupUser>();
    public DbSet<GroupConnection> GroupConnections => Set<GroupConnection>();
    public DbSet<MissedEvent> MissedEvents => Set<MissedEvent>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<Connection>(e =>
        {
            e.HasKey(c => new { c.HubId, c.Id });
            e.HasIndex(c => new { c.HubId, c.UserId });
        });
        modelBuilder.Entity<GroupUser>().HasKey(g => new { g.HubId, g.GroupId, g.UserId });
        modelBuilder.Entity<GroupConnection>().HasKey(g => new { g.HubId, g.GroupId, g.ConnectionId });
        modelBuilder.Entity<MissedEvent>().HasIndex(m => new { m.HubId, m.UserId });
    }
}
