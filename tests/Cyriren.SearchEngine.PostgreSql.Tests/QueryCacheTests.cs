/*
 * Runs two engines over the same fresh index, one plain and one caching the book query, and checks
 * that the cached one answers searches and counts like the plain one, serves repeats from memory
 * until a put through the library, and rejects a cache while the documents queue is on. The
 * timeout setter is bounded, and the concrete engine's put, patch and load methods return
 * snapshots of holders, token access and tokens.
 */
using Cyriren.SearchEngine.PostgreSql;
using Cyriren.SearchEngine.Queries;

namespace Cyriren.SearchEngine.Tests;

/// <summary>
/// The query cache (UseQueryCache, UseQueryCacheTimeout) and the engine's cache snapshots.
/// </summary>
public class QueryCacheTests
{
    private static readonly Guid Alice = Guid.NewGuid();
    private const string Books = "kind=\"book\"";

    /// <summary>
    /// A new index per test instance keeps each test's documents apart.
    /// </summary>
    private readonly string _index = Db.NewIndex();
    private readonly ISearchEngine _plain = Db.Engine(o => o.DisableDocumentsQueue());
    /// <summary>
    /// Both engines disable the documents queue, which UseQueryCache requires; only the second
    /// keeps the book query in memory.
    /// </summary>
    private readonly ISearchEngine _cached = Db.Engine(o => o.DisableDocumentsQueue().UseQueryCache(Query.Parse(Books)));

    /// <summary>
    /// The note token is held by Alice alone, so her view of a book differs from the public one.
    /// </summary>
    private static Document Book(string title, long pages, Guid? holder = null) => new()
    {
        Id = Guid.NewGuid(), Holders = holder is null ? [] : [holder.Value],
        Tokens = [Db.Str("kind", "book"), Db.Str("title", title), Db.Num("pages", pages), new Token { TokenName = "isbn", GuidValue = Guid.NewGuid() },
            new Token { TokenName = "note", StringValue = "mine", Holders = [Alice] }]
    };

    /// <summary>
    /// Renders ids, round-trip update times, token ids and values, so equal strings mean equal
    /// order, paging and content.
    /// </summary>
    private static string Describe(SearchDocumentsResponse response) => string.Join(" / ", response.Documents.Select(d =>
        $"{d.Id} {d.LastUpdateTime:O}: " + string.Join(", ", d.Tokens.Select(t => $"{t.Id} {t.TokenName}={t.StringValue}{t.NumberValue}{t.GuidValue}"))));

    [Fact]
    public async Task CachedAnswersEqualThePlainEngine()
    {
        // Four books, one of them held by Alice, and a film that the book query must skip.
        await _plain.Put(_index, Book("b", 300), Book("C", 100), Book("a", 200, Alice), Book("d", 200), Db.Doc(Guid.NewGuid(), Db.Str("kind", "film")));
        // Every sort below runs once without holders and once as Alice; pages starts at 1 and
        // Count is 3, so paging cuts the results.
        foreach (var holders in new Guid[][] { [], [Alice] })
        foreach (var (sort, field, direction, start) in new (string?, TokenSortField, SortDirection, int)[]
                 {
                     (null, default, default, 0), ("title", TokenSortField.String, SortDirection.Ascending, 0),
                     ("pages", TokenSortField.Number, SortDirection.Descending, 1), ("isbn", TokenSortField.Uid, SortDirection.Ascending, 0),
                     ("note", TokenSortField.String, SortDirection.Descending, 0)
                 })
        {
            // A local function gives each engine its own identical request.
            SearchDocumentsRequest Request() => new()
            {
                IndexName = _index, Holders = holders, QueryExpression = Books, SortTokenName = sort, SortTokenField = field,
                SortTokenDirection = direction, StartIndex = start, Count = 3, TokensToReturn = ["title", "pages", "note"]
            };
            Assert.Equal(Describe(await _plain.SearchDocuments(Request())), Describe(await _cached.SearchDocuments(Request())));
        }
        var count = new CountDocumentsRequest { IndexName = _index, Holders = [Alice], QueryExpression = Books };
        // Alice counts all four books, her own included, and the film is left out.
        Assert.Equal(4, (await _cached.CountDocuments(count)).DocumentsCount);
    }

    [Fact]
    public async Task RepeatedCallsStayInMemoryUntilAPutThroughTheLibrary()
    {
        var first = Book("first", 1);
        await _plain.Put(_index, first);
        async Task<Guid[]> Found() => await _cached.Find(_index, Books);
        Assert.Equal([first.Id], await Found());

        // Deleting the row behind the library's back leaves the cached answer unchanged, while the
        // uncached kind? query reads the table and finds nothing.
        await Db.Sql($"delete from search_engine.\"Documents\" where \"Uid\" = '{first.Id}'");
        Assert.Equal([first.Id], await Found());
        Assert.Empty(await _cached.Find(_index, "kind?"));

        var second = Book("second", 2);
        // A put through the cached engine brings the cache in line with the table, so first
        // disappears and second appears.
        await _cached.Put(_index, second);
        Assert.Equal([second.Id], await Found());
    }

    [Fact]
    public void QueryCacheNeedsTheQueueDisabledAndBoundsItsTimeout()
    {
        // Leaving the documents queue on makes CreateEngine throw.
        Assert.Throws<ArgumentException>(() => Db.Provider(o => o.UseQueryCache(Query.Parse(Books))).CreateEngine());

        ISearchEngineOptions options = null!;
        // 30 seconds gives 15 minutes, 90 seconds stays as it is and 3 hours is cut to 2 hours.
        Db.Provider(o => options = o.UseQueryCacheTimeout(TimeSpan.FromSeconds(30)));
        Assert.Equal(TimeSpan.FromMinutes(15), options.QueryCacheTimeout);
        Db.Provider(o => options = o.UseQueryCacheTimeout(TimeSpan.FromSeconds(90)));
        Assert.Equal(TimeSpan.FromSeconds(90), options.QueryCacheTimeout);
        Db.Provider(o => options = o.UseQueryCacheTimeout(TimeSpan.FromHours(3)));
        Assert.Equal(TimeSpan.FromHours(2), options.QueryCacheTimeout);

        // The obsolete QueryCache options object still carries an idle timeout.
        Db.Provider(o => { o.QueryCache = new QueryCacheOptions { IdleTimeout = TimeSpan.FromMinutes(5) }; options = o; });
#pragma warning disable CS0618 // Type or member is obsolete
        Assert.Equal(TimeSpan.FromMinutes(5), options.QueryCache!.IdleTimeout);
#pragma warning restore CS0618 // Type or member is obsolete
    }

    [Fact]
    public async Task SnapshotsGiveHoldersTokenAccessAndTokens()
    {
        // The snapshot methods are reached through the concrete engine.
        var engine = (PostgreSqlSearchEngine)_plain;
        var book = Book("a", 10, Alice);
        var put = await engine.PutDocumentsWithCacheState(new PutDocumentsRequest { IndexName = _index, Documents = [book] }, ["title", "note"], long.MaxValue);
        var snapshot = put.Documents!.Single();
        Assert.Equal(1, put.Response.ProcessedDocumentsCount);
        Assert.Equal([Alice], snapshot.Holders);
        // The snapshot keeps only the requested tokens, note before title, and Alice's single
        // access entry covers them all.
        Assert.Equal(["note:mine", "title:a"], snapshot.Document.Tokens.Select(t => $"{t.TokenName}:{t.StringValue}"));
        Assert.Equal(snapshot.Document.Tokens.Select(t => t.Id), snapshot.Access.Single().TokenIds);

        // Empty holders make the document public while title changes to b.
        var patched = await engine.PatchDocumentsWithCacheState(new PatchDocumentsRequest
        {
            IndexName = _index, DocumentsPatches = [new DocumentPatch { Id = book.Id, Holders = [], Tokens = [new TokenPatch { Name = "title", String = "b" }] }]
        }, ["title", "note"], long.MaxValue);
        snapshot = patched.Documents!.Single();
        Assert.Equal([SearchEngine.PublicHolder], snapshot.Holders);
        // Public access reaches only title, since note stays Alice's, while Alice reaches both
        // tokens.
        Assert.Equal(["public:title", $"{Alice}:note,title"], snapshot.Access.Select(a =>
            $"{(a.Holder == SearchEngine.PublicHolder ? "public" : a.Holder)}:" +
            string.Join(",", a.TokenIds.Select(id => snapshot.Document.Tokens.Single(t => t.Id == id).TokenName))));

        // A load that names no holders returns title but not Alice's note.
        var loaded = await engine.LoadQueryCacheDocuments(new LoadDocumentsRequest { IndexName = _index, DocumentsIds = [book.Id], TokensToReturn = ["title", "note"] }, default);
        Assert.Equal(["title:b"], loaded.Single().Tokens.Select(t => $"{t.TokenName}:{t.StringValue}"));
        // The same load with a limit of 100 raises QueryCacheCapacityException.
        await Assert.ThrowsAsync<QueryCacheCapacityException>(() =>
            engine.LoadQueryCacheDocuments(new LoadDocumentsRequest { IndexName = _index, DocumentsIds = [book.Id], TokensToReturn = ["title"] }, default, 100));
    }
}
