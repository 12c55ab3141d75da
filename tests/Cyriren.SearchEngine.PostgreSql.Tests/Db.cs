/*
 * Gives the PostgreSQL tests one connection string and small helpers built on it: providers and
 * engines with optional option changes, fresh index names, document and token builders, an
 * immediate put, a search that answers ids, and a raw scalar SQL call. Test parallelization is off
 * for the assembly because every test shares one database, and one test drops its schema.
 */
using Cyriren.SearchEngine.PostgreSql;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Cyriren.SearchEngine.Tests;

/// <summary>
/// The PostgreSQL the tests use (SEARCH_ENGINE_CONNECTION, else the local one .ci/run sets up) and document helpers.
/// </summary>
internal static class Db
{
    public static readonly string ConnectionString = Environment.GetEnvironmentVariable("SEARCH_ENGINE_CONNECTION")
        ?? "Host=localhost;Port=5432;Username=search;Password=search;Database=search_engine";

    public static PostgreSqlSearchEngineProvider Provider(Action<PostgreSqlSearchEngineProviderOptions>? options = null) =>
        SearchEngine.Providers.GetPostgreSqlProvider(ConnectionString, options);

    public static ISearchEngine Engine(Action<PostgreSqlSearchEngineProviderOptions>? options = null) =>
        Provider(options).CreateEngine();

    /// <summary>
    /// Format N writes 32 hex digits with no hyphens, so each call gives a new name such as "test_"
    /// plus 32 digits, and tests never see each other's documents.
    /// </summary>
    public static string NewIndex() => "test_" + Guid.NewGuid().ToString("N");

    public static Document Doc(Guid id, params Token[] tokens) => new() { Id = id, Tokens = tokens };

    public static Token Str(string name, string value, long valueId = 0) => new() { TokenName = name, StringValue = value, ValueId = valueId };

    public static Token Num(string name, long value, long valueId = 0) => new() { TokenName = name, NumberValue = value, ValueId = valueId };

    public static Task Put(this ISearchEngine engine, string index, params Document[] documents) =>
        engine.PutDocuments(new PutDocumentsRequest { IndexName = index, Documents = documents, Immediately = true });

    /// <summary>
    /// Null holders become an empty list, which sees only public documents; at most 100 ids come
    /// back, in the engine's default order.
    /// </summary>
    public static async Task<Guid[]> Find(this ISearchEngine engine, string index, string? query, Guid[]? holders = null) =>
        (await engine.SearchDocuments(new SearchDocumentsRequest
        {
            IndexName = index, QueryExpression = query, Holders = holders ?? [], Count = 100
        })).Documents.Select(d => d.Id).ToArray();

    /// <summary>
    /// Opens its own connection for each call and answers the first column of the first row, or
    /// null when there is none.
    /// </summary>
    public static async Task<object?> Sql(string sql)
    {
        await using var connection = new Npgsql.NpgsqlConnection(ConnectionString);
        await connection.OpenAsync();
        await using var command = new Npgsql.NpgsqlCommand(sql, connection);
        return await command.ExecuteScalarAsync();
    }
}
