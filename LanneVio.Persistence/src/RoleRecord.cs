namespace LanneVio.Persistence;

/// <summary>
/// Named role. Ids are assigned by the initializer, not by the database.
/// </summary>
public sealed class RoleRecord
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public ICollection<UserRoleRecord> UserRoles { get; set; } = [];
}
