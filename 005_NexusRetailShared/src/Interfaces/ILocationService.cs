/*
 * Contract for creating, reading, updating and deleting locations. The read methods take an
 * optional Client, null by default, and the write methods return a bool.
 */
using Nexus.Retail.Shared.Models;

namespace Nexus.Retail.Shared.Interfaces;

public interface ILocationService
{
    ValueTask<List<Location>> GetAllLocationsAsync(Client? client = null);
    ValueTask<Location> GetLocationByIdAsync(decimal id, Client? client = null);
    ValueTask<bool> CreateLocationAsync(Location location);
    ValueTask<bool> UpdateLocationAsync(decimal id, Location location);
    ValueTask<bool> DeleteLocationAsync(decimal id);
}
