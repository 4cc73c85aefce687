using Microsoft.EntityFrameworkCore;

namespace LanneVio.Persistence;

/// <summary>
/// Creates a new context per call; the caller disposes it. EF Core 3.1 has no such interface.
/// </summary>
public interface IDbContextFactory<TContext>
    where TContext : DbContext
{
    TContext CreateDbContext();
}
