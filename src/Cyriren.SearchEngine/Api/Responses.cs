/*
 * Response objects the engine's operations return. Those for creating an index, deleting documents
 * and dropping an index carry no data, and GetIndexStateResponse nests a state for each version,
 * which in turn holds a state for each token.
 */
namespace Cyriren.SearchEngine.Api;

public class PutDocumentsResponse
{
    public int ProcessedDocumentsCount { get; set; }
}

public class PatchDocumentsResponse
{
    public int ProcessedDocumentsCount { get; set; }
}

public class CountDocumentsResponse
{
    public int DocumentsCount { get; set; }
}

public class SearchDocumentsResponse
{
    public DocumentInfo[] Documents { get; set; } = [];
}

public class RankedSearchDocumentsResponse
{
    public DocumentInfo[] Documents { get; set; } = [];
}

public class LoadDocumentsResponse
{
    public DocumentInfo[] Documents { get; set; } = [];
}

public class TokensByNamesResponse
{
    public TokenInfo[] Tokens { get; set; } = [];
}

public class SearchTokensResponse
{
    public TokenInfo[] Tokens { get; set; } = [];
}

public class GetIndexStateResponse
{
    public string IndexName { get; set; } = string.Empty;
    public int IndexVersion { get; set; }
    public string[] TokenNames { get; set; } = [];
    public IndexVersionState[] Versions { get; set; } = [];
}

public class IndexVersionState
{
    public int Version { get; set; }
    public int TotalDocuments { get; set; }
    public int TasksInProcessingQueue { get; set; }
    /// <summary>
    /// The request's FullState flag is documented to return the tokens' state, so this is where
    /// that state goes.
    /// </summary>
    public IndexTokenState[] Tokens { get; set; } = [];
}

public class IndexTokenState
{
    public string TokenName { get; set; } = string.Empty;
    public int TotalCount { get; set; }
    public int TotalLinks { get; set; }
}

public class CreateIndexResponse
{
}

public class DeleteDocumentResponse
{
}

public class DropIndexResponse
{
}
