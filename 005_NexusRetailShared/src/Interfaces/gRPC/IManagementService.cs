/*
 * Defines a MagicOnion gRPC contract for management views: list, read by id or by POS id, create,
 * update and delete. Each write reports success as a bool.
 */
using System.Collections.Generic;
using MagicOnion;
using Nexus.Retail.Shared.Models;

namespace Nexus.Retail.Shared.Interfaces.gRPC
{
    public interface IManagementService : IService<IManagementService>
    {
        UnaryResult<List<ManagementView>> GetAllManagementsAsync();
        UnaryResult<ManagementView> GetManagementByIdAsync(decimal id);
        UnaryResult<ManagementView> GetManagementByPosIdAsync(decimal posId);
        UnaryResult<bool> CreateManagementAsync(ManagementView management);
        UnaryResult<bool> UpdateManagementAsync(decimal id, ManagementView management);
        UnaryResult<bool> DeleteManagementAsync(decimal id);
    }
}
