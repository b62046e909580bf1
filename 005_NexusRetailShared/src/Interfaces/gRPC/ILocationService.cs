/*
 * Defines a MagicOnion gRPC contract for location create, read, update and delete, plus one keyed
 * setting write. Create returns a Location rather than a bool.
 */
using System.Collections.Generic;
using MagicOnion;
using Nexus.Retail.Shared.Models;

namespace Nexus.Retail.Shared.Interfaces.gRPC
{
    public interface ILocationService : IService<ILocationService>
    {
        UnaryResult<List<Location>> GetAllLocationAsync();
        UnaryResult<Location> GetLocationByIdAsync(decimal id);
        UnaryResult<Location> CreateLocationAsync(Location location);
        UnaryResult<bool> UpdateLocationAsync(decimal id, Location location);
        UnaryResult<bool> DeleteLocationAsync(decimal id);
        UnaryResult<bool> UpdateLocationSettings(decimal locationId, string SettingKey, string settingValue);
    }
}
