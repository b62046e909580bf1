/*
 * Six role names, each equal to its own identifier through nameof: ClientAdministrator is
 * "ClientAdministrator".
 */
namespace Nexus.Retail.Shared.Constants;

public static class Role
{
    public const string EndUser = nameof(EndUser);
    public const string GlobalAdministrator = nameof(GlobalAdministrator);
    public const string ClientAdministrator = nameof(ClientAdministrator);
    public const string DeviceUser = nameof(DeviceUser);
    public const string OperatorEmployee = nameof(OperatorEmployee);
    public const string AdminEmployee = nameof(AdminEmployee);
}
