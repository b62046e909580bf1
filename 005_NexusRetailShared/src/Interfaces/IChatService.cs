/*
 * Chat contract that streams reply text in chunks and reports whether the service is available;
 * both calls can be cancelled.
 */
namespace Nexus.Retail.Shared.Interfaces;

public interface IChatService
{
    IAsyncEnumerable<string> StreamAsync(string userMessage, CancellationToken ct = default);
    Task<bool> IsAvailableAsync(CancellationToken ct = default);
}
