// A short tour of the search engine: put documents, search, count, list token values, drop the index.
using Cyriren.SearchEngine;
using Cyriren.SearchEngine.Api;

// Reads the connection string from SEARCH_ENGINE_CONNECTION, falling back to a local default when
// it is unset.
var connectionString = Environment.GetEnvironmentVariable("SEARCH_ENGINE_CONNECTION")
    ?? "Host=localhost;Port=5432;Username=search;Password=search;Database=search_engine";
var provider = SearchEngine.Providers.GetPostgreSqlProvider(connectionString, options => options.DisableDocumentsQueue());
var engine = provider.CreateEngine();
const string index = "example_books";
var alice = Guid.NewGuid();

// Builds a book with a new id and title, author and year tokens; without holders it is public, as
// all the books but Alice's diary are.
Document Book(string title, string author, int year, params Guid[] holders) => new()
{
    Id = Guid.NewGuid(),
    Holders = holders,
    Tokens =
    [
        new Token { TokenName = "title", StringValue = title },
        new Token { TokenName = "author", StringValue = author },
        new Token { TokenName = "year", NumberValue = year }
    ]
};

// Immediately skips the documents queue, so the searches below see all four books.
await engine.PutDocuments(new PutDocumentsRequest
{
    IndexName = index,
    Immediately = true,
    Documents =
    [
        Book("War and Peace", "Tolstoy", 1869),
        Book("Anna Karenina", "Tolstoy", 1878),
        Book("The Idiot", "Dostoevsky", 1869),
        Book("Alice's diary", "Alice", 2024, alice)
    ]
});

// Searching as alice plus the public holder, The Idiot fails the author condition, so War and
// Peace 1869, Anna Karenina 1878 and Alice's diary 2024 come back in the default Ascending order.
var found = await engine.SearchDocuments(new SearchDocumentsRequest
{
    IndexName = index,
    Holders = [alice],
    QueryExpression = "year=[1860..2030] & !author=\"Dostoevsky\"",
    SortTokenName = "year",
    SortTokenField = TokenSortField.Number,
    TokensToReturn = ["title", "year"],
    Count = 10
});
Console.WriteLine("Alice's books of 1860-2030 but Dostoevsky's, by year:");
// Single needs exactly one token of each name, which Book's one title and year and the
// TokensToReturn list give.
foreach (var document in found.Documents)
    Console.WriteLine($"  {document.Tokens.Single(t => t.TokenName == "year").NumberValue} {document.Tokens.Single(t => t.TokenName == "title").StringValue}");

// Without holders only public books count: War and Peace and The Idiot, so 2.
var count = await engine.CountDocuments(new CountDocumentsRequest { IndexName = index, QueryExpression = "year=1869" });
Console.WriteLine($"Public books of 1869: {count.DocumentsCount}");

var authors = await engine.TokensByNames(new TokensByNamesRequest
{
    IndexName = index,
    TokensRequests = [new TokensRequest { TokenName = "author", SortField = TokenSortField.String, Count = 10 }]
});
Console.WriteLine("Public authors: " + string.Join(", ", authors.Tokens.Select(t => $"{t.StringValue} ({t.Statistics})")));

await engine.DropIndex(new DropIndexRequest { IndexName = index });
Console.WriteLine($"Index {index} dropped.");
