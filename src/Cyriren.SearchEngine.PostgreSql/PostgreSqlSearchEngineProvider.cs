/*
 * Supplies a PostgreSQL provider whose base class gets a factory that builds a
 * PostgreSqlSearchEngine from the same options. Both operations get an engine through BuildEngine
 * and forward the call to it.
 */
using Cyriren.SearchEngine.Api;
using Cyriren.SearchEngine.DbProvider;
using System;
using System.Collections.Concurrent;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Cyriren.SearchEngine.PostgreSql;

public class PostgreSqlSearchEngineProvider : SearchEngineProvider
{
    /// <summary>
    /// The lambda delays engine construction until the base class invokes it.
    /// </summary>
    public PostgreSqlSearchEngineProvider(PostgreSqlSearchEngineProviderOptions options) : base(() => new PostgreSqlSearchEngine(options), options) { }

    public async Task DestroyEngine(CancellationToken cancellationToken = default)
    {
        await (BuildEngine() as PostgreSqlSearchEngine)!.Destroy(cancellationToken);
    }

    /// <summary>
    /// Drops an existing index from PostgreSQL.
    /// </summary>
    /// <param name="request">Contains the index to be deleted.</param>
    /// <param name="cancellationToken"></param>
    public async Task DropIndex(DropIndexRequest request, CancellationToken cancellationToken = default)
    {
        // The using declaration disposes the engine when the method returns, after the awaited
        // drop finishes.
        using var engine = (PostgreSqlSearchEngine)BuildEngine();
        await engine.DropIndex(request, cancellationToken);
    }
}
