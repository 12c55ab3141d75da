namespace Cyriren.SearchEngine.Api;

/// <summary>A document to put: who may see it and its tokens.</summary>
public class Document
{
    public Guid Id { get; set; }
    /// <summary>Who may see the document; none means a public document.</summary>
    public Guid[] Holders { get; set; } = [];
    public Token[] Tokens { get; set; } = [];
}

/// <summary>A typed token of a document.</summary>
public class Token
{
    public string TokenName { get; set; } = string.Empty;
    public long ValueId { get; set; }
    /// <summary>Who may see the token; none means everyone who sees the document.</summary>
    public Guid[] Holders { get; set; } = [];
    public string? StringValue { get; set; }
    public string? TextValue { get; set; }
    public long? NumberValue { get; set; }
    public decimal? DecimalValue { get; set; }
    public DateTime? DateTimeValue { get; set; }
    public Guid? GuidValue { get; set; }
    public Term[]? Terms { get; set; }
}

/// <summary>A searchable term of a token.</summary>
public class Term
{
    public string Value { get; set; } = string.Empty;
    public TermSplitRule SplitRule { get; set; }
}

/// <summary>How a term is split into searchable terms.</summary>
public enum TermSplitRule
{
    /// <summary>Split on white space and punctuation.</summary>
    Punctuation,
    /// <summary>Keep the term as it is.</summary>
    KeepAsIs,
    /// <summary>Split on white space.</summary>
    SpaceSplit
}

/// <summary>A patch of a document's holders and tokens.</summary>
public class DocumentPatch
{
    public Guid Id { get; set; }
    /// <summary>The document's holders after the patch; null keeps them and applies the added and removed ones.</summary>
    public Guid[]? Holders { get; set; }
    public Guid[]? AddedHolders { get; set; }
    public Guid[]? RemovedHolders { get; set; }
    public TokenPatch[]? Tokens { get; set; }
}

/// <summary>A token put into a document by a patch, by its name and value id.</summary>
public class TokenPatch
{
    public string Name { get; set; } = string.Empty;
    public long ValueId { get; set; }
    public long? Number { get; set; }
    public DateTime? DateTime { get; set; }
    public string? String { get; set; }
    public decimal? Decimal { get; set; }
    public Guid? Guid { get; set; }
    /// <summary>Who may see the token; none means everyone who sees the document.</summary>
    public Guid[] Holders { get; set; } = [];
    public string? Text { get; set; }
    public Term[]? Terms { get; set; }
}

/// <summary>A found document.</summary>
public class DocumentInfo
{
    public Guid Id { get; set; }
    public int SourceOrder { get; set; }
    public DateTime LastUpdateTime { get; set; }
    public TokenInfo[] Tokens { get; set; } = [];
}

/// <summary>A found token.</summary>
public class TokenInfo
{
    public long Id { get; set; }
    public long ValueId { get; set; }
    public string TokenName { get; set; } = string.Empty;
    public string? StringValue { get; set; }
    public long? NumberValue { get; set; }
    public decimal? DecimalValue { get; set; }
    public DateTime? DateTimeValue { get; set; }
    public Guid? GuidValue { get; set; }
    public string? TextValue { get; set; }
    public string[]? Terms { get; set; }
    /// <summary>How many documents hold the token.</summary>
    public int Statistics { get; set; }
}

/// <summary>The token field documents or tokens are sorted by.</summary>
public enum TokenSortField
{
    Keyword,
    Uid,
    String,
    DateTime,
    Number,
    Decimal
}

/// <summary>A sort direction.</summary>
public enum SortDirection
{
    Ascending,
    Descending
}
