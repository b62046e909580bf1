/*
 * Contract for a documentation search that takes a query and returns a single string result.
 */
namespace Nexus.Retail.Shared.Interfaces;

public interface IDocumentationSearchService
{
    Task<string> SearchAsync(string query);
}
