/*
 * Declares a MagicOnion unary contract that takes and returns strings, mostly JSON, to run
 * structured queries and read schema, relationships and sample rows.
 */
using MagicOnion;

namespace Nexus.Retail.Shared.Interfaces.gRPC;

public interface IQueryDatabase : IService<IQueryDatabase>
{
    UnaryResult<string> ExecuteStructuredQueryAsync(string requestJson);
    UnaryResult<string> TestJsonQueryAsync(string requestJson);
    UnaryResult<string> GetSchemaAsync(string schema);
    UnaryResult<string> GetRelationshipsAsync(string schema, string[] tables);
    /// <summary>
    /// Callers that omit top send 3.
    /// </summary>
    UnaryResult<string> GetSamplesAsync(string schema, string[] tables, int top = 3);
    UnaryResult<bool> PingAsync();
}
