using Cyriren.SearchEngine.Api;
using Cyriren.SearchEngine.Queries;

namespace Cyriren.SearchEngine;

/// <summary>
/// Lets an engine tell which queries and requests the query cache may answer and adapt the cache's projections.
/// </summary>
public interface IQueryCacheAdapter
{
    /// <summary>Tells whether the query cache may hold <paramref name="query"/>.</summary>
    bool CanCacheQuery(Query query);

    /// <summary>Tells whether the query cache may answer <paramref name="request"/>.</summary>
    bool CanCacheOperation(object request);

    /// <summary>Wraps a projection so that it answers with the real token ids and source order.</summary>
    ISearchEngine AdaptQueryCache(ISearchEngine projection, IReadOnlyDictionary<int, long> originalTokenIds,
        IReadOnlyDictionary<Guid, DocumentInfo> sourceDocuments);

    /// <summary>Maps a document's source order to its order in the projection (ascending).</summary>
    int ToProjectionOrder(int sourceOrder);
}

/// <summary>
/// An engine whose writes the query cache can follow.
/// </summary>
public interface IQueryCacheMutationSource
{
    /// <summary>Tells whether writes are applied at once, so that snapshots can be taken.</summary>
    bool SupportsQueryCacheSnapshots { get; }

    /// <summary>Moves on every write to the bound index.</summary>
    long QueryCacheRevision { get; }

    /// <summary>Binds <see cref="QueryCacheRevision"/> to an index.</summary>
    void BindQueryCache(string indexName);

    /// <summary>Puts documents and answers their state after the write.</summary>
    Task<QueryCacheMutationResult<PutDocumentsResponse>> PutDocumentsWithCacheState(PutDocumentsRequest request,
        string[] tokenNames, long maxEstimatedBytes, CancellationToken cancellationToken = default);

    /// <summary>Patches documents and answers their state after the write.</summary>
    Task<QueryCacheMutationResult<PatchDocumentsResponse>> PatchDocumentsWithCacheState(PatchDocumentsRequest request,
        string[] tokenNames, long maxEstimatedBytes, CancellationToken cancellationToken = default);
}

/// <summary>
/// An engine that loads the documents of a query cache's projection.
/// </summary>
public interface IQueryCacheSource
{
    /// <summary>Loads the documents visible to the request's holders with the tokens it names.</summary>
    /// <exception cref="QueryCacheCapacityException">The documents exceed <paramref name="maximumBytes"/>.</exception>
    Task<DocumentInfo[]> LoadQueryCacheDocuments(LoadDocumentsRequest request,
        CancellationToken cancellationToken, long maximumBytes = long.MaxValue);
}

/// <summary>A write's response with the written documents' state (null when it could not be taken).</summary>
public sealed record QueryCacheMutationResult<T>(T Response, QueryCacheDocument[]? Documents);

/// <summary>A document's state: its tokens, holders and which tokens each holder sees.</summary>
public sealed record QueryCacheDocument(DocumentInfo Document, Guid[] Holders, QueryCacheTokenAccess[] Access);

/// <summary>The ids of the tokens a holder sees.</summary>
public sealed record QueryCacheTokenAccess(Guid Holder, long[] TokenIds);

/// <summary>
/// Thrown when documents exceed the memory the query cache may take.
/// </summary>
public class QueryCacheCapacityException : InvalidOperationException
{
    public QueryCacheCapacityException() : base("Documents exceed the query cache capacity.") { }
}
