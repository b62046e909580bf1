/*
 * Runs a query string and returns the schema, relationships and samples as text; GetSamplesAsync
 * defaults top to 3.
 */
namespace Nexus.Retail.Shared.Interfaces;

public interface IExternalQueryService
{
    Task<string> ExecuteQueryAsync(string query);
    Task<string> GetSchemaAsync();
    Task<string> GetRelationshipsAsync(IEnumerable<string> tables);
    Task<string> GetSamplesAsync(IEnumerable<string> tables, int top = 3);
}
