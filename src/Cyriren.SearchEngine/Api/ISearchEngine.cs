namespace Cyriren.SearchEngine.Api;

/// <summary>
/// A document search engine.
/// </summary>
public interface ISearchEngine
{
    /// <summary>Counts the documents that match a query.</summary>
    Task<CountDocumentsResponse> CountDocuments(CountDocumentsRequest request, CancellationToken cancellationToken = default);

    /// <summary>Prepares the engine's storage.</summary>
    Task<CreateIndexResponse> CreateIndex(CreateIndexRequest request, CancellationToken cancellationToken = default);

    /// <summary>Deletes a document.</summary>
    Task<DeleteDocumentResponse> DeleteDocument(DeleteDocumentRequest request, CancellationToken cancellationToken = default);

    /// <summary>Deletes documents.</summary>
    Task<DeleteDocumentResponse> DeleteDocuments(DeleteDocumentsRequest request, CancellationToken cancellationToken = default);

    /// <summary>Drops an index with its documents.</summary>
    Task<DropIndexResponse> DropIndex(DropIndexRequest request, CancellationToken cancellationToken = default);

    /// <summary>Tells the state of an index.</summary>
    Task<GetIndexStateResponse> GetIndexState(GetIndexStateRequest request, CancellationToken cancellationToken = default);

    /// <summary>Loads documents by their ids.</summary>
    Task<LoadDocumentsResponse> LoadDocuments(LoadDocumentsRequest request, CancellationToken cancellationToken = default);

    /// <summary>Patches documents.</summary>
    Task<PatchDocumentsResponse> PatchDocuments(PatchDocumentsRequest request, CancellationToken cancellationToken = default);

    /// <summary>Puts (adds or replaces) documents.</summary>
    Task<PutDocumentsResponse> PutDocuments(PutDocumentsRequest request, CancellationToken cancellationToken = default);

    /// <summary>Searches documents that match every group of ranked query expressions.</summary>
    Task<RankedSearchDocumentsResponse> RankedSearchDocuments(RankedSearchDocumentsRequest request, CancellationToken cancellationToken = default);

    /// <summary>Searches documents that match a query.</summary>
    Task<SearchDocumentsResponse> SearchDocuments(SearchDocumentsRequest request, CancellationToken cancellationToken = default);

    /// <summary>Searches tokens whose terms or text match a pattern.</summary>
    Task<SearchTokensResponse> SearchTokens(SearchTokensRequest request, CancellationToken cancellationToken = default);

    /// <summary>Lists the tokens of the given names.</summary>
    Task<TokensByNamesResponse> TokensByNames(TokensByNamesRequest request, CancellationToken cancellationToken = default);
}
