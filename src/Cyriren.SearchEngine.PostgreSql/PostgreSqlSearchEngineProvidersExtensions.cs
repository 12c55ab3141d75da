using System;
using Cyriren.SearchEngine.DbProvider;
using Cyriren.SearchEngine.PostgreSql;

namespace Cyriren.SearchEngine;

/// <summary>
/// SearchEngine providers fluent API extensions
/// </summary>
public static class PostgreSqlSearchEngineProvidersExtensions
{
    ///<summary>
    ///
    /// Creates a database search provider that uses the given PostgreSQL <paramref name="connectionString"/>.
    /// e.g. @"User ID=admin;Password=admin;host=192.168.20.129;Database=SEARCH;Port=5432" 
    /// 
    ///</summary>
    public static PostgreSqlSearchEngineProvider GetPostgreSqlProvider(
        this SearchEngineProviders self,
        string connectionString,
        Action<PostgreSqlSearchEngineProviderOptions>? buildOptions = null)
    {
        // All configuration happens in buildOptions before the provider is built. The options
        // object is not returned, so later changes go through the provider alone.
        var options = new PostgreSqlSearchEngineProviderOptions(connectionString);
        buildOptions?.Invoke(options);
        return new PostgreSqlSearchEngineProvider(options);
    }
}
