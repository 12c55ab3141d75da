using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Cyriren.SearchEngine.Api;

namespace Cyriren.SearchEngine.PostgreSql;

/// <summary>
/// Decorator over a search engine which restores real token ids and the source order of documents and tokens
/// from the given source documents.
/// </summary>
internal sealed class PostgreSqlCacheProjection(
    ISearchEngine inner,
    IReadOnlyDictionary<int, long> ids,
    IReadOnlyDictionary<Guid, DocumentInfo> sourceDocuments) : ISearchEngine
{
    private readonly ISearchEngine _inner = inner;
    private readonly IReadOnlyDictionary<int, long> _ids = ids;
    private readonly IReadOnlyDictionary<Guid, DocumentInfo> _sourceDocuments = sourceDocuments;

    /// <summary>Reattaches the source order, the real token ids and the source token order to the index projections.</summary>
    /// <param name="documents">Index-projected documents to be enriched.</param>
    /// <returns>The same documents with restored ids and order.</returns>
    private DocumentInfo[] Restore(DocumentInfo[] documents)
    {
        foreach (var document in documents)
        {
            // Every returned document id must exist in the source documents, or this throws
            // KeyNotFoundException. The documents are mutated in place.
            document.SourceOrder = _sourceDocuments[document.Id].SourceOrder;

            foreach (var token in document.Tokens)
                token.Id = _ids[checked((int)token.Id)];

            // Keyed by the real id, so two projected tokens mapping to the same real id throw
            // ArgumentException.
            var tokens = document.Tokens.ToDictionary(t => t.Id);

            // Rebuilds the token list in source order. Projected tokens whose real id is absent
            // from the source document are dropped.
            document.Tokens = _sourceDocuments[document.Id]
                .Tokens
                .Where(t => tokens.ContainsKey(t.Id))
                .Select(t => tokens[t.Id])
                .ToArray();
        }

        return documents;
    }

    /// <inheritdoc/>
    public async Task<SearchDocumentsResponse> SearchDocuments(SearchDocumentsRequest r, CancellationToken ct = default)
    {
        // A zero count returns an empty result without querying the inner engine.
        if (r.Count == 0)
        {
            return new SearchDocumentsResponse()
            {
                Documents = []
            };
        }

        var response = await _inner.SearchDocuments(r, ct);
        response.Documents = Restore(response.Documents);
        return response;
    }

    /// <inheritdoc/>
    public async Task<LoadDocumentsResponse> LoadDocuments(LoadDocumentsRequest r, CancellationToken ct = default)
    {
        var response = await _inner.LoadDocuments(r, ct);
        // Only loading re-sorts by source order. Search results keep the order the inner engine
        // returned.
        response.Documents = Restore(response.Documents)
                            .OrderBy(d => d.SourceOrder)
                            .ToArray();

        return response;
    }

    /// <inheritdoc/>
    public Task<CountDocumentsResponse> CountDocuments(CountDocumentsRequest r, CancellationToken ct = default) => _inner.CountDocuments(r, ct);

    /// <inheritdoc/>
    public Task<CreateIndexResponse> CreateIndex(CreateIndexRequest r, CancellationToken ct = default) => throw new NotSupportedException();

    /// <inheritdoc/>
    public Task<DropIndexResponse> DropIndex(DropIndexRequest r, CancellationToken ct = default) => throw new NotSupportedException();

    /// <inheritdoc/>
    public Task<GetIndexStateResponse> GetIndexState(GetIndexStateRequest r, CancellationToken ct = default) => throw new NotSupportedException();

    /// <inheritdoc/>
    public Task<PutDocumentsResponse> PutDocuments(PutDocumentsRequest r, CancellationToken ct = default) => throw new NotSupportedException();

    /// <inheritdoc/>
    public Task<PatchDocumentsResponse> PatchDocuments(PatchDocumentsRequest r, CancellationToken ct = default) => throw new NotSupportedException();

    /// <inheritdoc/>
    public Task<DeleteDocumentResponse> DeleteDocument(DeleteDocumentRequest r, CancellationToken ct = default) => throw new NotSupportedException();

    /// <inheritdoc/>
    public Task<DeleteDocumentResponse> DeleteDocuments(DeleteDocumentsRequest r, CancellationToken ct = default) => throw new NotSupportedException();

    /// <inheritdoc/>
    public Task<RankedSearchDocumentsResponse> RankedSearchDocuments(RankedSearchDocumentsRequest r, CancellationToken ct = default) => throw new NotSupportedException();

    /// <summary>Restores real numeric ids on token projections coming from the index.</summary>
    /// <param name="tokens">Token projections whose ids are keys of the id map.</param>
    private void RestoreTokens(TokenInfo[] tokens)
    {
        foreach (var token in tokens)
            token.Id = _ids[checked((int)token.Id)];
    }

    /// <inheritdoc/>
    public async Task<TokensByNamesResponse> TokensByNames(TokensByNamesRequest r, CancellationToken ct = default)
    {
        var response = await _inner.TokensByNames(r, ct);
        RestoreTokens(response.Tokens);
        return response;
    }

    /// <inheritdoc/>
    public async Task<SearchTokensResponse> SearchTokens(SearchTokensRequest r, CancellationToken ct = default)
    {
        var response = await _inner.SearchTokens(r, ct);
        RestoreTokens(response.Tokens);
        return response;
    }
}
