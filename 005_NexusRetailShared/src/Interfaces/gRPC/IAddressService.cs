/*
 * Defines a MagicOnion gRPC contract of unary calls for address create, read, update and delete.
 * Update and delete address the record by decimal id, and each write reports a bool.
 */
using System.Collections.Generic;
using MagicOnion;
using Nexus.Retail.Shared.Models;

namespace Nexus.Retail.Shared.Interfaces.gRPC
{
    public interface IAddressService : IService<IAddressService>
    {
        UnaryResult<List<AddressView>> GetAllAddressesAsync();
        UnaryResult<AddressView> GetAddressByIdAsync(decimal id);
        UnaryResult<bool> CreateAddressAsync(AddressView address);
        UnaryResult<bool> UpdateAddressAsync(decimal id, AddressView address);
        UnaryResult<bool> DeleteAddressAsync(decimal id);
    }
}
