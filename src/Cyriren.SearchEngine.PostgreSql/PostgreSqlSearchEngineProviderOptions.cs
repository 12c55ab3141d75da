using Cyriren.SearchEngine.DbProvider;
using Cyriren.SearchEngine.Queries;
using System;
using System.Collections.Generic;

namespace Cyriren.SearchEngine;
/// <summary>
/// SearchEngine provider options
/// </summary>
public sealed class PostgreSqlSearchEngineProviderOptions
    : IDbSearchEngineProviderOptions,
      ISearchEngineOptions
{

    /// <summary>
    /// Cache queries configuration
    /// </summary>
    public QueryCacheOptions? QueryCache { get; set; }

#pragma warning disable CS0618 // Type or member is obsolete
    /// <summary>
    /// Without QueryCache this returns new options carrying the configured idle timeout. Nothing is
    /// stored, so each read yields a new instance.
    /// </summary>
    QueryCacheOptions? ISearchEngineOptions.QueryCache
#pragma warning restore CS0618 // Type or member is obsolete
    {
        get
        {
            var result = QueryCache;
            result ??= new QueryCacheOptions { IdleTimeout = _queryCacheTimeout };
            return result;
        }
    }

    private bool _disablePatching;
    bool IDbSearchEngineProviderOptions.DisablePatching => _disablePatching;

    private bool _disableQueue;
    bool IDbSearchEngineProviderOptions.DisableQueue => _disableQueue;

    private string _connectionString;
    /// <summary>
    /// Set only by the internal constructor, which GetPostgreSqlProvider calls.
    /// </summary>
    string IDbSearchEngineProviderOptions.ConnectionString => _connectionString;

    private readonly List<Query> _cachedQueries = new();
    IReadOnlyList<Query> ISearchEngineOptions.CachedQueries => _cachedQueries;

    private TimeSpan _queryCacheTimeout = TimeSpan.FromMinutes(15);
    TimeSpan ISearchEngineOptions.QueryCacheTimeout => _queryCacheTimeout;

    internal PostgreSqlSearchEngineProviderOptions(string connectionString)
    {
        _connectionString = connectionString;
    }

    ///<summary>
    ///Disable documents patching, it could affect application performance, use it only if you know what you do
    ///</summary>
    public PostgreSqlSearchEngineProviderOptions DisableDocumentPatching(bool disable = true)
    {
        _disablePatching = disable;
        return this;
    }

    ///<summary>
    ///Disable documents queue, queue could somehow affect resources consumption
    ///</summary>
    public PostgreSqlSearchEngineProviderOptions DisableDocumentsQueue(bool disable = true)
    {
        _disableQueue = disable;
        return this;
    }

    ///<summary>
    ///
    /// Request an internal queries cache configuration.
    ///
    ///</summary>
    public PostgreSqlSearchEngineProviderOptions UseQueryCache(params Query[] queries)
    {
        // Calls accumulate and duplicates are kept.
        foreach (var query in queries)
            _cachedQueries.Add(query);
        return this;
    }

    ///<summary>
    ///Configuring query cache idle timeout
    ///</summary>
    public PostgreSqlSearchEngineProviderOptions UseQueryCacheTimeout(TimeSpan timeout)
    {
        // Timeouts under one minute, zero or negative included, are ignored and the previous value
        // stays. Timeouts over two hours become two hours. The default is 15 minutes.
        if (timeout == TimeSpan.Zero || timeout.TotalSeconds < 60) return this;
        if (timeout.TotalHours > 2) timeout = TimeSpan.FromHours(2);
        _queryCacheTimeout = timeout;
        return this;
    }



}
