/*
 * Extends the search engine options with two read-only boolean switches and a connection string.
 */
using System.Text.Json;

namespace Cyriren.SearchEngine.DbProvider;

public interface IDbSearchEngineProviderOptions : ISearchEngineOptions
{
    bool DisablePatching { get; }
    bool DisableQueue { get; }

    string ConnectionString { get; }
}
