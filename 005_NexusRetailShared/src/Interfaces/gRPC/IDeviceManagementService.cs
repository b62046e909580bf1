/*
 * Defines a MagicOnion gRPC contract for managed devices, addressed by string id or device key,
 * and for their links to POS ids. Creating a device takes one POS id, while adding and removing
 * links take lists of link records. Lookups run from a device to its POS devices and from a POS to
 * its devices.
 */
using System.Collections.Generic;
using MagicOnion;
using Nexus.Retail.Shared.Models;

namespace Nexus.Retail.Shared.Interfaces.gRPC
{
    public interface IDeviceManagementService : IService<IDeviceManagementService>
    {
        UnaryResult<DeviceManagement> GetDeviceManagementByIdAsync(string deviceManagementId);
        UnaryResult<DeviceManagement> GetDeviceManagementByKeyAsync(string deviceKey);
        UnaryResult<bool> CreateDeviceManagementAsync(DeviceManagement deviceManagement, decimal posId);
        UnaryResult<bool> UpdateDeviceManagementAsync(DeviceManagement deviceManagement);
        UnaryResult<bool> DeleteDeviceManagementAsync(string deviceManagementId);
        UnaryResult<bool> DeletePosFromDeviceManagementAsync(List<DeviceManagementPos> deviceManagementPosList);
        UnaryResult<bool> AddPosToDeviceManagementAsync(List<DeviceManagementPos> deviceManagementPosList);
        UnaryResult<List<LocationPosDevice>> GetAssociatedPosDevicesToDevice(string deviceId);
        UnaryResult<List<DeviceManagement>> GetDevicesAssociatedToPos(decimal posId);
    }
}
