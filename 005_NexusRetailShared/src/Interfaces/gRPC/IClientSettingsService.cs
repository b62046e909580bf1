/*
 * Defines a MagicOnion gRPC contract that reads and writes client settings as a string-to-string
 * dictionary, with the write reporting success as a bool.
 */
using System.Collections.Generic;
using MagicOnion;

namespace Nexus.Retail.Shared.Interfaces.gRPC
{
    public interface IClientSettingsService : IService<IClientSettingsService>
    {
        UnaryResult<Dictionary<string, string>> GetClientSettingsAsync();
        UnaryResult<bool> UpdateClientSettingsAsync(Dictionary<string, string> settings);
    }
}
