/*
 * InvalidOperationException with a fixed message about another session changing multi-user
 * management data.
 */
namespace LanneVio;

internal sealed class MultiUserManagementConflictException : InvalidOperationException
{
    public MultiUserManagementConflictException()
        : base("Multi-user management data was changed by another session.")
    {
    }
}
