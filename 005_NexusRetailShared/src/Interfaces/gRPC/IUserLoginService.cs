/*
 * Declares a MagicOnion unary contract for external login records. Each record is named by a login
 * provider and provider key pair. Records are added to or removed from a user id, and a User can
 * be looked up by that pair.
 */
using MagicOnion;
using Nexus.Retail.Shared.Models;

namespace Nexus.Retail.Shared.Interfaces.gRPC;

public interface IUserLoginService : IService<IUserLoginService>
{
    UnaryResult<bool> AddUserLoginAsync(string userId, UserLogin userLogin);
    UnaryResult<UserLogin?> FindUserLoginAsync(string loginProvider, string providerKey);
    UnaryResult<bool> RemoveUserLoginAsync(string userId, string loginProvider, string providerKey);
    UnaryResult<List<UserLogin>> GetLoginsAsync(string userId);
    UnaryResult<User?> FindByLoginAsync(string loginProvider, string providerKey);
}
