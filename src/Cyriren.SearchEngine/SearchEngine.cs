using Cyriren.SearchEngine.Api;
using Cyriren.SearchEngine.Queries;

namespace Cyriren.SearchEngine;

/// <summary>
/// Entry point of the search engine: well-known holders and the providers fluent API.
/// </summary>
public static class SearchEngine
{
    /// <summary>
    /// The holder of public documents and tokens: a document or token with no holders is public.
    /// </summary>
    public static readonly Guid PublicHolder = Guid.Empty;

    /// <summary>
    /// Search engine providers, extended by the providers' packages (e.g. <c>GetPostgreSqlProvider</c>).
    /// </summary>
    public static SearchEngineProviders Providers { get; } = new();

    /// <summary>
    /// Tells whether <paramref name="tokenId"/> is a token's value id (outside 1..int.MaxValue) rather than a token's database id.
    /// </summary>
    public static bool IsValueId(long tokenId) => tokenId < 1 || tokenId > int.MaxValue;
}

/// <summary>
/// Search engine providers, extended by the providers' packages.
/// </summary>
public sealed class SearchEngineProviders
{
    internal SearchEngineProviders() { }
}

/// <summary>
/// Base class of search engine providers.
/// </summary>
public abstract class SearchEngineProvider
{
    private readonly Func<ISearchEngine> _factory;
    private readonly ISearchEngineOptions _options;

    protected SearchEngineProvider(Func<ISearchEngine> factory, ISearchEngineOptions options)
    {
        _factory = factory;
        _options = options;
    }

    /// <summary>
    /// Builds the provider's own engine.
    /// </summary>
    protected ISearchEngine BuildEngine() => _factory();

    /// <summary>
    /// Creates the engine callers use: the provider's engine, wrapped in the query cache when queries are cached.
    /// </summary>
    public ISearchEngine CreateEngine()
    {
        var engine = BuildEngine();
        return _options.CachedQueries.Count == 0 ? engine : new QueryCacheSearchEngine(engine, _options);
    }
}

/// <summary>
/// Search engine options common to every provider.
/// </summary>
public interface ISearchEngineOptions
{
    /// <summary>
    /// Cache queries configuration.
    /// </summary>
    [Obsolete("Use QueryCacheTimeout.")]
    QueryCacheOptions? QueryCache { get; }

    /// <summary>
    /// Queries whose results are cached.
    /// </summary>
    IReadOnlyList<Query> CachedQueries { get; }

    /// <summary>
    /// How long an unused cached query is kept.
    /// </summary>
    TimeSpan QueryCacheTimeout { get; }
}

/// <summary>
/// Cache queries configuration.
/// </summary>
public class QueryCacheOptions
{
    /// <summary>
    /// How long an unused cached query is kept.
    /// </summary>
    public TimeSpan IdleTimeout { get; set; }
}

/// <summary>
/// Characters that split terms.
/// </summary>
public static class Separators
{
    /// <summary>
    /// White space characters.
    /// </summary>
    public static readonly char[] Spaces = [' ', '\t', '\r', '\n', '\f', '\v', '\u00A0'];

    /// <summary>
    /// White space and punctuation characters.
    /// </summary>
    public static readonly char[] Punctuation =
        [.. Spaces, '.', ',', ';', ':', '!', '?', '"', '\'', '(', ')', '[', ']', '{', '}', '<', '>', '/', '\\', '|', '-', '–', '—', '«', '»'];
}
