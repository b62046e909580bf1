/*
 * Declares a MagicOnion unary contract that returns a nullable SystemUser, either from a basic
 * login request or by name.
 */
using MagicOnion;
using Nexus.Retail.Shared.DTOs;
using Nexus.Retail.Shared.Models;

namespace Nexus.Retail.Shared.Interfaces.gRPC;

public interface ISystemUserService : IService<ISystemUserService>
{
    UnaryResult<SystemUser?> HandleBasicAuthenticationAsync(BasicLoginRequest request);
    UnaryResult<SystemUser?> GetSystemUserByNameAsync(string name);
}
