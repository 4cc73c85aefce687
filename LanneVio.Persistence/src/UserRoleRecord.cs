/*
 * Join row that links one user to one role through their ids.
 */
namespace LanneVio.Persistence;

public sealed class UserRoleRecord
{
    public int UserId { get; set; }
    public UserRecord User { get; set; } = null!;
    public int RoleId { get; set; }
    public RoleRecord Role { get; set; } = null!;
}
