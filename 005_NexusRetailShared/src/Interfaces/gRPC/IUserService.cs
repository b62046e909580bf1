/*
 * Declares a MagicOnion unary contract for user records. It finds a user by id or email, which may
 * return null, and creates, updates or deletes a user, reporting a bool.
 */
using MagicOnion;
using Nexus.Retail.Shared.Models;

namespace Nexus.Retail.Shared.Interfaces.gRPC;

public interface IUserService : IService<IUserService>
{
    UnaryResult<User?> GetUserByIdAsync(string userId);
    UnaryResult<User?> GetUserByEmailAsync(string email);
    UnaryResult<bool> UpdateUserAsync(User user);
    UnaryResult<bool> CreateUserAsync(User user);
    UnaryResult<bool> DeleteUserAsync(User user);
}
