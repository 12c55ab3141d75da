/*
 * Sends SearchDocuments and CountDocuments through Answer, which uses a projection only when the
 * wrapped engine implements the three query cache interfaces, takes snapshots, and the expression
 * prints like a configured cached query the adapter accepts. LoadProjection, under one gate,
 * reuses a projection whose recorded revision still matches or rebuilds it. To rebuild, it pages
 * the query's document ids from the engine, loads those documents with the needed token names
 * under a byte cap, renumbers them in a Projection and lets the adapter wrap it. A failed check or
 * an exceeded cap sends the request to the engine.
 */
using Cyriren.SearchEngine.Api;
using Cyriren.SearchEngine.Internals;
using Cyriren.SearchEngine.Queries;
using Microsoft.Extensions.Caching.Memory;

namespace Cyriren.SearchEngine;

/// <summary>
/// Search engine decorator that answers the searches and counts of cached queries from in-memory projections of their
/// documents, one for each index, holder profile and set of token names. A projection is rebuilt when the engine's
/// <see cref="IQueryCacheMutationSource.QueryCacheRevision"/> moved since it was built and dropped after
/// <see cref="ISearchEngineOptions.QueryCacheTimeout"/> unused. Writes and other reads go straight to the engine.
/// </summary>
internal sealed class QueryCacheSearchEngine(ISearchEngine engine, ISearchEngineOptions options) : ISearchEngine
{
    /// <summary>
    /// Ids are collected in pages of this size; a shorter page ends the loop.
    /// </summary>
    private const int PageSize = 10000;
    /// <summary>
    /// 256 × 1024 × 1024 = 268,435,456 bytes, the cap passed to LoadQueryCacheDocuments for one
    /// projection.
    /// </summary>
    private const long MaxProjectionBytes = 256L * 1024 * 1024;

    /// <summary>
    /// Keyed by printed form, so configured queries that print alike collapse to the first; an
    /// incoming " year = 1869 " parses and prints as "year=1869" and finds the same entry.
    /// </summary>
    private readonly Dictionary<string, Query> _queries = options.CachedQueries
        .GroupBy(q => q.ToString()).ToDictionary(g => g.Key, g => g.First());
    private readonly MemoryCache _projections = new(new MemoryCacheOptions());
    /// <summary>
    /// A single gate for every key serialises all projection lookups and builds, so cached requests
    /// for different indexes also wait for each other.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1);

    /// <summary>
    /// Revision is the engine's QueryCacheRevision when the projection was built, compared on each
    /// lookup.
    /// </summary>
    private sealed record Entry(long Revision, ISearchEngine Engine);

    /// <inheritdoc/>
    public Task<SearchDocumentsResponse> SearchDocuments(SearchDocumentsRequest request, CancellationToken cancellationToken = default) =>
        Answer(request, request.IndexName, request.Holders, request.QueryExpression, [.. request.TokensToReturn ?? [], request.SortTokenName],
            projection => projection.SearchDocuments(request, cancellationToken), () => engine.SearchDocuments(request, cancellationToken), cancellationToken);

    /// <inheritdoc/>
    public Task<CountDocumentsResponse> CountDocuments(CountDocumentsRequest request, CancellationToken cancellationToken = default) =>
        Answer(request, request.IndexName, request.Holders, request.QueryExpression, [],
            projection => projection.CountDocuments(request, cancellationToken), () => engine.CountDocuments(request, cancellationToken), cancellationToken);

    /// <summary>
    /// direct is the fallback call to the wrapped engine, and cached runs the request on the
    /// adapted projection; tokenNames may hold a null SortTokenName.
    /// </summary>
    private async Task<T> Answer<T>(object request, string indexName, Guid[] holders, string? queryExpression, string?[] tokenNames,
        Func<ISearchEngine, Task<T>> cached, Func<Task<T>> direct, CancellationToken cancellationToken)
    {
        // When the engine supports the cache, Query.Parse runs here, so a malformed expression
        // throws FormatException before the engine sees the request.
        if (engine is not IQueryCacheAdapter adapter || engine is not IQueryCacheSource source ||
            engine is not IQueryCacheMutationSource mutations || !mutations.SupportsQueryCacheSnapshots ||
            !_queries.TryGetValue(Query.Parse(queryExpression).ToString(), out var query) ||
            !adapter.CanCacheQuery(query) || !adapter.CanCacheOperation(request))
            return await direct();

        // Lowercased, deduplicated and sorted ordinally, so ["year", "Title", "title"] becomes
        // ["title", "year"] and the key ignores case and order.
        var names = tokenNames.OfType<string>().Select(n => n.ToLowerInvariant()).Distinct().Order(StringComparer.Ordinal).ToArray();
        var projection = await LoadProjection(adapter, source, mutations, query, indexName, holders, names, cancellationToken);
        return projection is null ? await direct() : await cached(projection);
    }

    private async Task<ISearchEngine?> LoadProjection(IQueryCacheAdapter adapter, IQueryCacheSource source, IQueryCacheMutationSource mutations,
        Query query, string indexName, Guid[] holders, string[] names, CancellationToken cancellationToken)
    {
        // The key joins the lowercased index, the normalized holders, the names and the query's
        // printed form with '|', so each holder profile and token set gets its own projection.
        var key = string.Join("|", indexName.ToLowerInvariant(), string.Join(",", ProfileHelper.Normalize(holders)), string.Join(",", names), query);
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // The index is bound before the revision is read, so the compared revision is this
            // index's, and the gate keeps both steps together.
            mutations.BindQueryCache(indexName);
            var revision = mutations.QueryCacheRevision;
            if (_projections.TryGetValue(key, out Entry? entry) && entry!.Revision == revision)
                return entry.Engine;

            var ids = new List<Guid>();
            // For 25,000 matches the pages hold 10,000, 10,000 and 5,000 ids; an exact multiple of
            // PageSize costs one more, empty page.
            for (var start = 0; ; start += PageSize)
            {
                // No sort or tokens are requested, because only the ids of the query's documents
                // are needed here.
                var page = await engine.SearchDocuments(new SearchDocumentsRequest
                {
                    IndexName = indexName, Holders = holders, QueryExpression = query.ToString(), StartIndex = start, Count = PageSize
                }, cancellationToken);
                ids.AddRange(page.Documents.Select(d => d.Id));
                if (page.Documents.Length < PageSize)
                    break;
            }

            DocumentInfo[] documents;
            try
            {
                documents = await source.LoadQueryCacheDocuments(new LoadDocumentsRequest
                {
                    IndexName = indexName, Holders = holders, DocumentsIds = [.. ids], TokensToReturn = names
                }, cancellationToken, MaxProjectionBytes);
            }
            catch (QueryCacheCapacityException)
            {
                // Over the cap, any older projection for the key is discarded, and null makes
                // Answer call the engine.
                _projections.Remove(key);
                return null;
            }

            var projection = new Projection(adapter, documents);
            // The adapter gets the projection's id map and the source documents by id, so it can
            // answer with the real token ids and source order.
            entry = new Entry(revision, adapter.AdaptQueryCache(projection, projection.Ids, documents.ToDictionary(d => d.Id)));
            // The sliding expiration restarts on each read of the entry, so a projection used
            // within QueryCacheTimeout stays; Set replaces an older entry for the key.
            _projections.Set(key, entry, new MemoryCacheEntryOptions { SlidingExpiration = options.QueryCacheTimeout });
            return entry.Engine;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// In-memory engine over a cached query's documents: tokens get its own int ids; documents keep the projection order
    /// and are sorted (String, Number, Uid) and paged as the database does; every answer is made of fresh objects.
    /// </summary>
    private sealed class Projection : ISearchEngine
    {
        /// <summary>
        /// Null keys compare equal to anything, strings compare ordinally and other keys by
        /// CompareTo; one sort only compares keys of one field.
        /// </summary>
        private static readonly Comparer<IComparable> KeyComparer =
            Comparer<IComparable>.Create((x, y) => x is null || y is null ? 0 : x is string text ? string.CompareOrdinal(text, (string)y) : x.CompareTo(y));

        private readonly DocumentInfo[] _documents;

        /// <summary>
        /// Maps each projection token id, counted from 1, back to the token's original id.
        /// </summary>
        public Dictionary<int, long> Ids { get; } = [];

        public Projection(IQueryCacheAdapter adapter, DocumentInfo[] documents)
        {
            // Maps original id to projection id: a new original id gets Ids.Count + 1 and Ids
            // gains it on the next line, so ids run 1, 2, 3 in order of first appearance, and a
            // token shared by documents keeps one id.
            var ids = new Dictionary<long, int>();
            // The copies are ordered by the adapter's projection order, which is the order of
            // unsorted results.
            _documents = documents
                .Select(d => new DocumentInfo
                {
                    Id = d.Id, SourceOrder = adapter.ToProjectionOrder(d.SourceOrder), LastUpdateTime = d.LastUpdateTime,
                    Tokens = d.Tokens.Select(t =>
                    {
                        var token = Copy(t);
                        token.Id = ids.GetOrAdd(t.Id, id => Ids.Count + 1);
                        Ids[(int)token.Id] = t.Id;
                        return token;
                    }).ToArray()
                })
                .OrderBy(d => d.SourceOrder)
                .ToArray();
        }

        /// <summary>
        /// Builds a fresh token with the id, value id, name and the String, Decimal, Guid, DateTime
        /// and Number values.
        /// </summary>
        private static TokenInfo Copy(TokenInfo token) => new()
        {
            Id = token.Id, ValueId = token.ValueId, TokenName = token.TokenName, StringValue = token.StringValue,
            DecimalValue = token.DecimalValue, GuidValue = token.GuidValue, DateTimeValue = token.DateTimeValue, NumberValue = token.NumberValue
        };

        /// <summary>
        /// Only String and Number use their own values; every other field sorts by the Guid value
        /// as text. With several tokens of the name, ascending takes the smallest key and
        /// descending the largest: numbers 3 and 7 give 3 or 7.
        /// </summary>
        private static IComparable? SortKey(DocumentInfo document, string tokenName, TokenSortField field, bool ascending)
        {
            var keys = document.Tokens
                .Where(t => t.TokenName == tokenName)
                .Select(t => field switch
                {
                    TokenSortField.String => t.StringValue,
                    TokenSortField.Number => t.NumberValue,
                    _ => (IComparable?)t.GuidValue?.ToString()
                })
                .OfType<IComparable>()
                .ToList();
            return keys.Count == 0 ? null : ascending ? keys.Min(KeyComparer) : keys.Max(KeyComparer);
        }

        public Task<SearchDocumentsResponse> SearchDocuments(SearchDocumentsRequest request, CancellationToken cancellationToken = default)
        {
            IEnumerable<DocumentInfo> documents = _documents;
            // Without a sort token name, documents stay in projection order.
            if (request.SortTokenName != null)
            {
                var ascending = request.SortTokenDirection == SortDirection.Ascending;
                var sortTokenName = request.SortTokenName.ToLowerInvariant();
                // OrderBy on "Key is null" puts documents without a key last in both directions;
                // the stable ThenBy keeps projection order among equal keys.
                var keyed = documents.Select(d => (Document: d, Key: SortKey(d, sortTokenName, request.SortTokenField, ascending)))
                    .OrderBy(x => x.Key is null);
                documents = (ascending ? keyed.ThenBy(x => x.Key, KeyComparer) : keyed.ThenByDescending(x => x.Key, KeyComparer))
                    .Select(x => x.Document);
            }
            // Only tokens whose name is in this lowercased set come back; a null TokensToReturn
            // returns documents without tokens.
            var names = (request.TokensToReturn ?? []).Select(n => n.ToLowerInvariant()).ToHashSet();
            // A negative StartIndex or Count is treated as 0; StartIndex 10 with Count 5 yields
            // the eleventh to fifteenth documents.
            return Task.FromResult(new SearchDocumentsResponse
            {
                Documents = documents.Skip(Math.Max(request.StartIndex, 0)).Take(Math.Max(request.Count, 0)).Select(d => new DocumentInfo
                {
                    Id = d.Id, SourceOrder = d.SourceOrder, LastUpdateTime = d.LastUpdateTime,
                    Tokens = d.Tokens.Where(t => names.Contains(t.TokenName)).Select(t => Copy(t)).ToArray()
                }).ToArray()
            });
        }

        /// <summary>
        /// The query already filtered the documents when they were loaded, so the count is the
        /// projection's size and the request's expression is not evaluated again.
        /// </summary>
        public Task<CountDocumentsResponse> CountDocuments(CountDocumentsRequest request, CancellationToken cancellationToken = default) =>
            Task.FromResult(new CountDocumentsResponse { DocumentsCount = _documents.Length });

        /// <summary>
        /// Only searching and counting are answered; every other operation throws
        /// NotSupportedException.
        /// </summary>
        public Task<CreateIndexResponse> CreateIndex(CreateIndexRequest request, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<DeleteDocumentResponse> DeleteDocument(DeleteDocumentRequest request, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<DeleteDocumentResponse> DeleteDocuments(DeleteDocumentsRequest request, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<DropIndexResponse> DropIndex(DropIndexRequest request, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<GetIndexStateResponse> GetIndexState(GetIndexStateRequest request, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<LoadDocumentsResponse> LoadDocuments(LoadDocumentsRequest request, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<PatchDocumentsResponse> PatchDocuments(PatchDocumentsRequest request, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<PutDocumentsResponse> PutDocuments(PutDocumentsRequest request, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<RankedSearchDocumentsResponse> RankedSearchDocuments(RankedSearchDocumentsRequest request, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<SearchTokensResponse> SearchTokens(SearchTokensRequest request, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<TokensByNamesResponse> TokensByNames(TokensByNamesRequest request, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    }

    /// <inheritdoc/>
    public Task<CreateIndexResponse> CreateIndex(CreateIndexRequest request, CancellationToken cancellationToken = default) => engine.CreateIndex(request, cancellationToken);

    /// <inheritdoc/>
    public Task<DeleteDocumentResponse> DeleteDocument(DeleteDocumentRequest request, CancellationToken cancellationToken = default) => engine.DeleteDocument(request, cancellationToken);

    /// <inheritdoc/>
    public Task<DeleteDocumentResponse> DeleteDocuments(DeleteDocumentsRequest request, CancellationToken cancellationToken = default) => engine.DeleteDocuments(request, cancellationToken);

    /// <inheritdoc/>
    public Task<DropIndexResponse> DropIndex(DropIndexRequest request, CancellationToken cancellationToken = default) => engine.DropIndex(request, cancellationToken);

    /// <inheritdoc/>
    public Task<GetIndexStateResponse> GetIndexState(GetIndexStateRequest request, CancellationToken cancellationToken = default) => engine.GetIndexState(request, cancellationToken);

    /// <inheritdoc/>
    public Task<LoadDocumentsResponse> LoadDocuments(LoadDocumentsRequest request, CancellationToken cancellationToken = default) => engine.LoadDocuments(request, cancellationToken);

    /// <inheritdoc/>
    public Task<PatchDocumentsResponse> PatchDocuments(PatchDocumentsRequest request, CancellationToken cancellationToken = default) => engine.PatchDocuments(request, cancellationToken);

    /// <inheritdoc/>
    public Task<PutDocumentsResponse> PutDocuments(PutDocumentsRequest request, CancellationToken cancellationToken = default) => engine.PutDocuments(request, cancellationToken);

    /// <inheritdoc/>
    public Task<RankedSearchDocumentsResponse> RankedSearchDocuments(RankedSearchDocumentsRequest request, CancellationToken cancellationToken = default) => engine.RankedSearchDocuments(request, cancellationToken);

    /// <inheritdoc/>
    public Task<SearchTokensResponse> SearchTokens(SearchTokensRequest request, CancellationToken cancellationToken = default) => engine.SearchTokens(request, cancellationToken);

    /// <inheritdoc/>
    public Task<TokensByNamesResponse> TokensByNames(TokensByNamesRequest request, CancellationToken cancellationToken = default) => engine.TokensByNames(request, cancellationToken);
}
