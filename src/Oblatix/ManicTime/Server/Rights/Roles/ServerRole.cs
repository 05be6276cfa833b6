namespace Oblatix.ManicTime.Server.Rights.Roles;

public static class ServerRole
{
    /// <summary>
    /// The administrator server role; its members may do every operation.
    /// </summary>
    public const int AdministratorRoleId = 1;
}
