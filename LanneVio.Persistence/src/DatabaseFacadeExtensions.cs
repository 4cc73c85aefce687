using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace LanneVio.Persistence;

/// <summary>
/// EF Core 3.1 has no DatabaseFacade.GetConnectionString; this reads it from the connection.
/// </summary>
internal static class DatabaseFacadeExtensions
{
    public static string GetConnectionString(this DatabaseFacade databaseFacade)
        => databaseFacade.GetDbConnection().ConnectionString;
}
