/*
 * Request objects for the engine's operations, each naming the index it acts on. Holders say who
 * reads, a query expression is a string read by Query.Parse, and StartIndex with Count pages the
 * results. QueryCacheSearchEngine reads SearchDocumentsRequest and CountDocumentsRequest to decide
 * whether a cached projection can answer them.
 */
namespace Cyriren.SearchEngine.Api;

public class PutDocumentsRequest
{
    public string IndexName { get; set; } = string.Empty;
    public IReadOnlyList<Document> Documents { get; set; } = [];
    /// <summary>Writes at once instead of through the documents queue.</summary>
    public bool Immediately { get; set; }
}

public class PatchDocumentsRequest
{
    public string IndexName { get; set; } = string.Empty;
    public IReadOnlyList<DocumentPatch> DocumentsPatches { get; set; } = [];
    public bool Immediately { get; set; }
}

public class DeleteDocumentRequest
{
    public string IndexName { get; set; } = string.Empty;
    public Guid DocumentId { get; set; }
    public bool Immediately { get; set; }
}

public class DeleteDocumentsRequest
{
    public string IndexName { get; set; } = string.Empty;
    public Guid[] DocumentIds { get; set; } = [];
    public bool Immediately { get; set; }
}

public class SearchDocumentsRequest
{
    public string IndexName { get; set; } = string.Empty;
    /// <summary>Who searches; the public holder is always added.</summary>
    public Guid[] Holders { get; set; } = [];
    /// <summary>The query expression (see <see cref="Queries.Query.Parse"/>).</summary>
    public string? QueryExpression { get; set; }
    /// <summary>
    /// The query cache's projection lowercases this name and sorts by the String value, the Number
    /// value or, for every other field, the Guid value as text; documents without the token come
    /// last.
    /// </summary>
    public string? SortTokenName { get; set; }
    public TokenSortField SortTokenField { get; set; }
    public SortDirection SortTokenDirection { get; set; }
    /// <summary>
    /// The query cache loads these names plus SortTokenName into its projection; a projection
    /// lowercases them, and a null array there returns documents without tokens.
    /// </summary>
    public string[]? TokensToReturn { get; set; }
    /// <summary>
    /// StartIndex skips that many sorted documents and Count takes at most that many; a projection
    /// treats negatives as 0, so the default Count of 0 returns no documents there.
    /// </summary>
    public int StartIndex { get; set; }
    public int Count { get; set; }
}

public class RankedSearchDocumentsRequest
{
    public string IndexName { get; set; } = string.Empty;
    public Guid[] Holders { get; set; } = [];
    /// <summary>Groups that all must match; a group matches when any of its expressions does.</summary>
    public RankedQueryExpressionGroup[]? RankedQueryExpressionGroups { get; set; }
    public string? SortTokenName { get; set; }
    public TokenSortField SortTokenField { get; set; }
    public SortDirection SortTokenDirection { get; set; }
    public string[]? TokensToReturn { get; set; }
    public int StartIndex { get; set; }
    public int Count { get; set; }
}

public class RankedQueryExpressionGroup
{
    public RankedQueryExpression[] RankedQueryExpressions { get; set; } = [];
}

public class RankedQueryExpression
{
    public string? QueryExpression { get; set; }
}

public class CountDocumentsRequest
{
    public string IndexName { get; set; } = string.Empty;
    public Guid[] Holders { get; set; } = [];
    /// <summary>
    /// CountDocuments goes through the query cache too; a projection answers with its document
    /// count, the expression only choosing which cached query applies.
    /// </summary>
    public string? QueryExpression { get; set; }
}

public class LoadDocumentsRequest
{
    public string IndexName { get; set; } = string.Empty;
    public Guid[] Holders { get; set; } = [];
    /// <summary>
    /// LoadQueryCacheDocuments gets one of these with the ids the cached query found and its token
    /// names.
    /// </summary>
    public Guid[] DocumentsIds { get; set; } = [];
    public string[]? TokensToReturn { get; set; }
    /// <summary>Returns the tokens' terms too.</summary>
    public bool WithTerms { get; set; }
}

public class TokensByNamesRequest
{
    public string IndexName { get; set; } = string.Empty;
    public Guid[] Holders { get; set; } = [];
    /// <summary>
    /// One entry for each token name, each with its own sort and count.
    /// </summary>
    public TokensRequest[] TokensRequests { get; set; } = [];
    /// <summary>The query expression the documents holding the tokens match.</summary>
    public string? DocumentsFilter { get; set; }
}

public class SearchTokensRequest
{
    public string IndexName { get; set; } = string.Empty;
    public Guid[] Holders { get; set; } = [];
    public TokensRequest[]? TokensRequests { get; set; }
    public string? DocumentsFilter { get; set; }
    /// <summary>The words the tokens' terms or text match.</summary>
    public string? Pattern { get; set; }
}

public class TokensRequest
{
    public string TokenName { get; set; } = string.Empty;
    public TokenSortField SortField { get; set; }
    public SortDirection SortDirection { get; set; }
    public int Count { get; set; }
}

public class GetIndexStateRequest
{
    public string IndexName { get; set; } = string.Empty;
    /// <summary>Returns the tokens' state too.</summary>
    public bool FullState { get; set; }
}

public class DropIndexRequest
{
    public string IndexName { get; set; } = string.Empty;
    public TimeSpan? Timeout { get; set; }
}

public class CreateIndexRequest
{
}
