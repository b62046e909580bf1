/*
 * Opens a logging scope carrying a Client entry, using Unknown when the name is null; disposing
 * the returned object ends the scope.
 */
using Microsoft.Extensions.Logging;

namespace Nexus.Retail.Shared.Extensions
{
    public static class LoggerTenantExtensions
    {
        public static IDisposable BeginClientScope(
            this ILogger logger,
            string? clientName)
        {
            return logger.BeginScope(new Dictionary<string, object>
            {
                ["Client"] = clientName ?? "Unknown"
            });
        }
    }
}
