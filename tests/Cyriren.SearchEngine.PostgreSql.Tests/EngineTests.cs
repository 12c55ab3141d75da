/*
 * Drives a PostgreSQL engine through the public API and checks what puts, patches, deletes,
 * searches, sorts, token listings, index state and schema handling answer. xUnit builds a new
 * instance per test, so each test gets its own engine, with the documents queue off, and its own
 * fresh index. Most checks put documents, load or search them, and compare ids or the compact text
 * from Describe. Some tests write raw SQL to plant or stale rows behind the engine. Two small
 * subclasses of PostgreSqlSearchEngine reach protected members: one holds a pooled connection, the
 * other records schema upgrade targets.
 */
using Cyriren.SearchEngine.PostgreSql;
using Npgsql;

namespace Cyriren.SearchEngine.Tests;

/// <summary>
/// The engine's jobs against PostgreSQL, through the public API.
/// </summary>
public class EngineTests
{
    /// <summary>
    /// Static, so both holders are one new pair of ids per test run, shared by every test in the
    /// class.
    /// </summary>
    private static readonly Guid Alice = Guid.NewGuid();
    private static readonly Guid Bob = Guid.NewGuid();

    /// <summary>
    /// With the queue off, writes land within the call; PutsThroughTheQueue builds its own queued
    /// engine and has to poll until the queue is empty.
    /// </summary>
    private readonly ISearchEngine _engine = Db.Engine(o => o.DisableDocumentsQueue());
    private readonly string _index = Db.NewIndex();

    private static Token Text(string name, string text) => new() { TokenName = name, TextValue = text };

    /// <summary>
    /// SingleOrDefault answers null when the holders can't see the document, which several tests
    /// assert; WithTerms is needed for Terms to come back at all.
    /// </summary>
    private async Task<DocumentInfo> Load(Guid id, Guid[]? holders = null, params string[] tokens) =>
        (await _engine.LoadDocuments(new LoadDocumentsRequest
        {
            IndexName = _index, DocumentsIds = [id], Holders = holders ?? [], TokensToReturn = tokens, WithTerms = true
        })).Documents.SingleOrDefault();

    /// <summary>
    /// Each token becomes name#valueId followed by string, number, decimal, date-time (round-trip O
    /// format), guid, text and comma-joined terms, split by "|", with empty fields for nulls. For
    /// example "pages#0:|1225|||||" is a number token 1225 with value id 0.
    /// </summary>
    private static string Describe(DocumentInfo document) => string.Join("; ", document.Tokens.Select(t =>
        $"{t.TokenName}#{t.ValueId}:{t.StringValue}|{t.NumberValue}|{t.DecimalValue}|{t.DateTimeValue:O}|{t.GuidValue}|{t.TextValue}|{string.Join(",", t.Terms ?? [])}"));

    [Fact]
    public async Task PutsImmediatelyEveryValueKindAndLoadsIt()
    {
        var id = Guid.NewGuid();
        var guid = Guid.NewGuid();
        await _engine.Put(_index, new Document
        {
            Id = id,
            Tokens =
            [
                Db.Str("title", "War and Peace"), Db.Num("pages", 1225),
                new Token { TokenName = "Price", DecimalValue = 12.345m },
                new Token { TokenName = "published", DateTimeValue = new DateTime(1869, 1, 1, 10, 30, 0) },
                new Token { TokenName = "author", GuidValue = guid },
                Text("body", "Well, Prince, so Genoa and Lucca"),
                new Token { TokenName = "tags", Terms = [new Term { Value = "classic novel" }, new Term { Value = "Tolstoy-Leo", SplitRule = TermSplitRule.KeepAsIs }] }
            ]
        });

        // The expected text shows that names come back lowercased ("Price" is loaded as "price")
        // and sorted by name, that 12.345 is stored as 12.35, and that a string gets its
        // lowercased value as one term. Terms follow their rule: "classic novel" splits into two,
        // while KeepAsIs keeps "tolstoy-leo" whole.
        var document = await Load(id, null, "title", "pages", "price", "published", "author", "body", "tags");
        Assert.Equal(
            $"author#0:||||{guid}||; body#0:|||||Well, Prince, so Genoa and Lucca|; pages#0:|1225|||||; price#0:||12.35||||; " +
            "published#0:|||1869-01-01T10:30:00.0000000|||; tags#0:||||||classic,novel,tolstoy-leo; title#0:War and Peace||||||war and peace",
            Describe(document));
        // Without WithTerms the same token comes back with Terms null.
        Assert.Null((await _engine.LoadDocuments(new LoadDocumentsRequest { IndexName = _index, DocumentsIds = [id], TokensToReturn = ["tags"] }))
            .Documents[0].Tokens[0].Terms);

        var shared = Guid.NewGuid();
        // Two "tag" tokens share value id 1, one seen by every holder of the document and one only
        // by Alice; Bob loads exactly one token.
        await _engine.Put(_index, new Document { Id = shared, Holders = [Alice, Bob], Tokens = [Db.Str("tag", "x", 1), new Token { TokenName = "tag", StringValue = "x", ValueId = 1, Holders = [Alice] }] });
        Assert.Equal("tag#1:x||||||x", Describe(await Load(shared, [Bob], "tag")));
    }

    [Fact]
    public async Task RePutPatchesIncrementallyAndLeavesWhatAReplaceLeaves()
    {
        // A second engine with document patching off, so every re-put replaces the document,
        // against which the default engine's incremental path is compared.
        var replacing = Db.Engine(o => o.DisableDocumentsQueue().DisableDocumentPatching());
        var id = Guid.NewGuid();
        // Version 1 is public, with a secret only Alice sees. Version 2 is held by Alice and Bob,
        // drops rev, gives the secret to Bob and adds size with value id 5.
        Document Version(int n) => new()
        {
            Id = id,
            Holders = n == 1 ? [] : [Alice, Bob],
            Tokens = n == 1
                ? [Db.Str("state", "draft"), Db.Num("rev", 1), new Token { TokenName = "secret", StringValue = "x", Holders = [Alice] }]
                : [Db.Str("state", "final"), new Token { TokenName = "secret", StringValue = "x", Holders = [Bob] }, Db.Num("size", 7, 5)]
        };
        var loads = new List<string>();
        foreach (var engine in new[] { _engine, replacing })
        {
            await engine.Put(_index, Version(1));
            await engine.Put(_index, Version(2));
            foreach (var holder in new[] { Alice, Bob })
                loads.Add(Describe(await Load(id, [holder], "state", "rev", "secret", "size")));
            // Version 2 has holders, so a load with no holders finds nothing.
            Assert.Null(await Load(id, [], "state"));
            await engine.Put(_index, Version(1));
            loads.Add(Describe(await Load(id, [], "state", "rev", "secret", "size")));
        }
        // Each engine adds three loads: Alice's and Bob's views of version 2, then the public view
        // after version 1 again. Both engines must agree on all three.
        Assert.Equal(loads.Take(3), loads.Skip(3));
        // Bob's view of version 2: his secret, size and the final state, with no rev.
        Assert.Equal("secret#0:x||||||x; size#5:|7|||||; state#0:final||||||final", loads[1]);
        // The public view after version 1 again shows rev and state, while the secret stays hidden
        // because only Alice holds it.
        Assert.Equal("rev#0:|1|||||; state#0:draft||||||draft", loads[2]);
    }

    [Fact]
    public async Task StaleIncrementPatchIsReplaced()
    {
        var id = Guid.NewGuid();
        await _engine.Put(_index, Db.Doc(id, Db.Str("state", "one")));
        // A separate engine instance writes rev, which _engine did not write itself.
        await Db.Engine(o => o.DisableDocumentsQueue()).Put(_index, Db.Doc(id, Db.Str("state", "two"), Db.Num("rev", 2)));
        await _engine.Put(_index, Db.Doc(id, Db.Str("state", "three")));
        // The last put must still drop rev, so its result matches a full replace of the document.
        Assert.Equal("state#0:three||||||three", Describe(await Load(id, null, "state", "rev")));
    }

    [Fact]
    public async Task PatchesHoldersAndTokens()
    {
        var id = Guid.NewGuid();
        await _engine.Put(_index, new Document { Id = id, Holders = [Alice], Tokens = [Db.Str("state", "draft"), Db.Num("rev", 1, 1)] });
        Task Patch(DocumentPatch patch) => _engine.PatchDocuments(new PatchDocumentsRequest { IndexName = _index, DocumentsPatches = [patch] });

        // Swaps Alice for Bob and sets the number of the token with value id 1; "Rev" reaches the
        // existing "rev" token.
        await Patch(new DocumentPatch { Id = id, AddedHolders = [Bob], RemovedHolders = [Alice], Tokens = [new TokenPatch { Name = "Rev", ValueId = 1, Number = 2 }] });
        Assert.Null(await Load(id, [Alice], "state"));
        Assert.Equal("rev#1:|2|||||; state#0:draft||||||draft", Describe(await Load(id, [Bob], "state", "rev")));

        // An empty Holders array, not null, replaces the holders, making the document public.
        // Tokens the patch doesn't name, such as rev, stay.
        await Patch(new DocumentPatch { Id = id, Holders = [], Tokens = [new TokenPatch { Name = "note", String = "hi", Holders = [Bob] }] });
        // Alice now sees the public document but not the note, which only Bob holds.
        Assert.Equal("rev#1:|2|||||", Describe(await Load(id, [Alice], "note", "rev")));
        Assert.Equal("note#0:hi||||||hi; rev#1:|2|||||", Describe(await Load(id, [Bob], "note", "rev")));
    }

    [Fact]
    public async Task DeletesOneAndManyDocuments()
    {
        Guid[] ids = [Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid()];
        await _engine.Put(_index, ids.Select(id => Db.Doc(id, Db.Str("kind", "x"))).ToArray());
        await _engine.DeleteDocument(new DeleteDocumentRequest { IndexName = _index, DocumentId = ids[0], Immediately = true });
        // Newest first: of documents in one put, the later ones count as newer, so ids[2] comes
        // before ids[1].
        Assert.Equal([ids[2], ids[1]], await _engine.Find(_index, "*"));
        await _engine.DeleteDocuments(new DeleteDocumentsRequest { IndexName = _index, DocumentIds = [ids[1], ids[2]], Immediately = true });
        Assert.Empty(await _engine.Find(_index, "*"));
    }

    [Fact]
    public async Task RePutSendsOnlyTheDifference()
    {
        var id = Guid.NewGuid();
        foreach (var (engine, ghostStays) in new[] { (_engine, true), (Db.Engine(o => o.DisableDocumentsQueue().DisableDocumentPatching()), false) })
        {
            await engine.Put(_index, Db.Doc(id, Db.Str("state", "draft")));
            // Links a "ghost" token to the document behind the engine's back. The conflict branch
            // does an update rather than nothing so that "returning" still yields the definition
            // id on the loop's second pass, when the definition already exists.
            await Db.Sql($"""
                with d as (select "Id", "IndexId" from search_engine."Documents" where "Uid" = '{id}'),
                td as (insert into search_engine."TokenDefinitions"("IndexId", "Name") select "IndexId", 'ghost' from d
                    on conflict ("IndexId", "Name") do update set "Name" = 'ghost' returning "Id"),
                t as (insert into search_engine."Tokens"("TokenDefinitionId", "ValueId") select "Id", 0 from td returning "Id")
                insert into search_engine."DocumentTokens"("DocumentId", "TokenId") select d."Id", t."Id" from d, t
                """);
            await engine.Put(_index, Db.Doc(id, Db.Str("state", "final")));
            // The patching engine sends only what changed since its own last put, so the planted
            // token survives; the replacing engine rewrites the whole document and removes it.
            Assert.Equal(ghostStays, (await _engine.Find(_index, "ghost?")).Length == 1);
        }
    }

    /// <summary>
    /// Fixed ids whose order is known: G1 sorts before G2 in the Uid sort test.
    /// </summary>
    private static readonly Guid G1 = Guid.Parse("10000000-0000-0000-0000-000000000000");
    private static readonly Guid G2 = Guid.Parse("f0000000-0000-0000-0000-000000000000");

    // Put in this order: the default order is newest first (d3, d2, d1).
    private async Task<Guid[]> PutLibrary()
    {
        Guid[] d = [Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid()];
        // n's value id is above int.MaxValue, so "n#10000000000" can only match it as a value id.
        // d[1] is held by Alice alone, and d[2] has a secret only Bob sees.
        await _engine.Put(_index,
            Db.Doc(d[0], Db.Str("title", "beta"), Db.Num("n", 10, 10_000_000_000), new Token { TokenName = "price", DecimalValue = 1.5m },
                new Token { TokenName = "day", DateTimeValue = new DateTime(2024, 1, 1) }, new Token { TokenName = "g", GuidValue = G2 },
                Text("body", "Красные яблоки и груши"), new Token { TokenName = "tag", Terms = [new Term { Value = "Fruit market" }] }),
            new Document { Id = d[1], Holders = [Alice], Tokens = [Db.Str("title", "Alpha"), Db.Num("n", 20), new Token { TokenName = "price", DecimalValue = 2.5m },
                new Token { TokenName = "day", DateTimeValue = new DateTime(2024, 2, 1) }, new Token { TokenName = "g", GuidValue = G1 }] },
            Db.Doc(d[2], Db.Str("title", "Gamma"), Db.Num("n", 30), new Token { TokenName = "secret", StringValue = "s", Holders = [Bob] }));
        return d;
    }

    [Fact]
    public async Task SearchesEveryQueryKindWithHolders()
    {
        var d = await PutLibrary();
        // The title token's database id, so that title#id matches by database id and not by value
        // id.
        var tokenId = (await Load(d[0], null, "title")).Tokens[0].Id;
        // Holders decide visibility: with none, only d[2] and d[0] are seen. Examples:
        // "secret=null" for Bob gives d[0] alone, because d[1] is hidden and d[2] has a secret.
        // "yablako" finds "yablоki", "mark" finds the term "market", and title equality is case
        // sensitive. "(10..30]" with Alice gives 20 and 30. No document lacks a title, so "!(n=10
        // | title?)" finds nothing.
        var cases = new (string Query, Guid[] Holders, Guid[] Expected)[]
        {
            ("*", [], [d[2], d[0]]),
            ("*", [Alice], [d[2], d[1], d[0]]),
            ("title?", [Alice], [d[2], d[1], d[0]]),
            ("secret?", [], []),
            ("secret?", [Bob], [d[2]]),
            ("secret=null", [Bob], [d[0]]),
            ("!secret=null", [Bob], [d[2]]),
            ("n#10000000000", [], [d[0]]),
            ($"title#{tokenId}", [], [d[0]]),
            ("!n#10000000000", [], [d[2]]),
            ("body~\"яблоко\"", [], [d[0]]),
            ("tag~\"mark\"", [], [d[0]]),
            ("!tag~\"fruit\"", [], [d[2]]),
            ("title=\"Alpha\"", [Alice], [d[1]]),
            ("title=\"alpha\"", [Alice], []),
            ("!title=\"Alpha\"", [Alice], [d[2], d[0]]),
            ("n=20", [Alice], [d[1]]),
            ("price=2.50", [Alice], [d[1]]),
            ("day=2024-01-01T00:00:00", [], [d[0]]),
            ($"g={G1}", [Alice], [d[1]]),
            ("n=[10..20]", [Alice], [d[1], d[0]]),
            ("n=(10..30)", [Alice], [d[1]]),
            ("n=(10..30]", [Alice], [d[2], d[1]]),
            ("n=[10..30)", [Alice], [d[1], d[0]]),
            ("!n=[10..20]", [Alice], [d[2]]),
            ("price=(1.5..2.5]", [Alice], [d[1]]),
            ("day=[2024-01-01..2024-02-01)", [Alice], [d[0]]),
            ("n=10 | n=30", [], [d[2], d[0]]),
            ("(n=10 | n=30) & title=\"Gamma\"", [], [d[2]]),
            ("n=10 | !n=[10..20]", [Alice], [d[2], d[0]]),
            ("!(n=10 | title?)", [], []),
            ("!*", [], []),
        };
        foreach (var (query, holders, expected) in cases)
        {
            var found = await _engine.Find(_index, query, holders);
            Assert.True(expected.SequenceEqual(found), query);
        }
        // For Alice, n values 10 and 20 lie in [10..20], so two documents.
        Assert.Equal(2, (await _engine.CountDocuments(new CountDocumentsRequest { IndexName = _index, Holders = [Alice], QueryExpression = "n=[10..20]" })).DocumentsCount);

        // With a pool of one connection and a connect timeout of one second, holding that
        // connection makes the next search fail with the pool exhausted. The using block gives the
        // connection back at the end.
        var holding = new HoldingEngine(new PostgreSqlSearchEngineProviderOptions(Db.ConnectionString + ";Maximum Pool Size=1;Timeout=1").DisableDocumentsQueue());
        using var held = await holding.Hold();
        Assert.Contains("pool has been exhausted", (await Assert.ThrowsAsync<NpgsqlException>(() => holding.Find(_index, "n=10"))).Message);
    }

    [Fact]
    public async Task SortsPagesAndReturnsTokens()
    {
        var d = await PutLibrary();
        async Task<Guid[]> Sorted(string name, TokenSortField field, SortDirection direction, int start = 0, int count = 10) =>
            (await _engine.SearchDocuments(new SearchDocumentsRequest
            {
                IndexName = _index, Holders = [Alice], SortTokenName = name, SortTokenField = field, SortTokenDirection = direction,
                StartIndex = start, Count = count
            })).Documents.Select(x => x.Id).ToArray();
        // Keyword order ignores case (Alpha, beta, Gamma), while String order puts upper case
        // first (Alpha, Gamma, beta).
        Assert.Equal([d[1], d[0], d[2]], await Sorted("title", TokenSortField.Keyword, SortDirection.Ascending));
        Assert.Equal([d[1], d[2], d[0]], await Sorted("title", TokenSortField.String, SortDirection.Ascending));
        Assert.Equal([d[0], d[2], d[1]], await Sorted("title", TokenSortField.String, SortDirection.Descending));
        Assert.Equal([d[2], d[1], d[0]], await Sorted("n", TokenSortField.Number, SortDirection.Descending));
        // A document without the sort token comes last in every order shown here, ascending or
        // descending.
        Assert.Equal([d[0], d[1], d[2]], await Sorted("price", TokenSortField.Decimal, SortDirection.Ascending));
        Assert.Equal([d[1], d[0], d[2]], await Sorted("day", TokenSortField.DateTime, SortDirection.Descending));
        Assert.Equal([d[1], d[0], d[2]], await Sorted("g", TokenSortField.Uid, SortDirection.Ascending));
        // Skipping two of three documents sorted by n descending leaves only d[0] (n 10), even
        // though up to five are asked for.
        Assert.Equal([d[0]], await Sorted("n", TokenSortField.Number, SortDirection.Descending, 2, 5));

        // Bob can't see d[1], so only d[2] matches n in [20..30]. "Title" still returns the
        // lowercased title token, and Bob sees the secret.
        var found = await _engine.SearchDocuments(new SearchDocumentsRequest
        {
            IndexName = _index, Holders = [Bob], QueryExpression = "n=[20..30]", TokensToReturn = ["Title", "secret"], Count = 10
        });
        var token = found.Documents.Single().Tokens;
        Assert.Equal(["secret:s", "title:Gamma"], token.Select(t => $"{t.TokenName}:{t.StringValue}"));
    }

    [Fact]
    public async Task RankedSearchMatchesEveryGroup()
    {
        var d = await PutLibrary();
        RankedQueryExpressionGroup Group(params string[] queries) =>
            new() { RankedQueryExpressions = queries.Select(q => new RankedQueryExpression { QueryExpression = q }).ToArray() };
        // A document must match one expression in each group. Gamma fails the title group, which
        // leaves d[0] and d[1]; the default ascending sort on n gives 10 then 20.
        var found = await _engine.RankedSearchDocuments(new RankedSearchDocumentsRequest
        {
            IndexName = _index, Holders = [Alice], Count = 10, SortTokenName = "n", SortTokenField = TokenSortField.Number,
            RankedQueryExpressionGroups = [Group("n=10", "n=20", "n=30"), Group("title=\"Alpha\"", "title=\"beta\"")]
        });
        Assert.Equal([d[0], d[1]], found.Documents.Select(x => x.Id));
    }

    [Fact]
    public async Task ListsTokensByNames()
    {
        var d = await PutLibrary();
        await _engine.Put(_index, Db.Doc(Guid.NewGuid(), Db.Str("title", "beta"), Db.Num("n", 5)));
        var tokens = (await _engine.TokensByNames(new TokensByNamesRequest
        {
            IndexName = _index, Holders = [Alice], DocumentsFilter = "!n=30",
            TokensRequests =
            [
                new TokensRequest { TokenName = "Title", SortField = TokenSortField.Keyword, SortDirection = SortDirection.Descending, Count = 2 },
                new TokensRequest { TokenName = "n", SortField = TokenSortField.Number, Count = 2 }
            ]
        })).Tokens;
        // The filter drops d[2], so Gamma is gone. The two beta documents give beta a count of 2.
        // The top two n values are 5 and 10, and names are listed in order.
        Assert.Equal(["n:5:1", "n:10:1", "title:beta:2", "title:Alpha:1"],
            tokens.Select(t => $"{t.TokenName}:{t.StringValue ?? t.NumberValue.ToString()}:{t.Statistics}"));
    }

    [Fact]
    public async Task SearchesTokensByPattern()
    {
        // The Petrograd token is held by Bob, and the searches pass no holders, so it never shows.
        // The street token is not among the requested names.
        await _engine.Put(_index,
            Db.Doc(Guid.NewGuid(), new Token { TokenName = "city", StringValue = "Saint Petersburg", Terms = [new Term { Value = "Saint Petersburg" }] }, Db.Str("street", "Petrovka")),
            Db.Doc(Guid.NewGuid(), new Token { TokenName = "city", StringValue = "Petrozavodsk", Terms = [new Term { Value = "Petrozavodsk Karelia" }] }),
            Db.Doc(Guid.NewGuid(), new Token { TokenName = "city", Holders = [Bob], StringValue = "Petrograd" }));
        async Task<string[]> Search(string pattern) => (await _engine.SearchTokens(new SearchTokensRequest
        {
            IndexName = _index, Pattern = pattern, TokensRequests = [new TokensRequest { TokenName = "city", SortField = TokenSortField.String, Count = 5 }]
        })).Tokens.Select(t => t.StringValue).ToArray();
        // Matching ignores case, "Pet" matches word beginnings in both visible cities, and every
        // word of a pattern must match: "karelia petro" matches, "karelia moscow" doesn't.
        Assert.Equal(["Petrozavodsk"], await Search("petrozavodsk"));
        Assert.Equal(["Petrozavodsk", "Saint Petersburg"], await Search("Pet"));
        Assert.Equal(["Petrozavodsk"], await Search("karelia petro"));
        Assert.Empty(await Search("karelia moscow"));
    }

    [Fact]
    public async Task TellsIndexStateAndDropsIndexes()
    {
        await PutLibrary();
        var state = await _engine.GetIndexState(new GetIndexStateRequest { IndexName = _index, FullState = true });
        var version = state.Versions.Single();
        // One index version with the library's three documents and nothing left in the processing
        // queue.
        Assert.Equal((1, 3, 0), (version.Version, version.TotalDocuments, version.TasksInProcessingQueue));
        Assert.Equal("body:1:1 day:2:2 g:2:2 n:3:3 price:2:2 secret:1:1 tag:1:1 title:3:3",
            string.Join(" ", version.Tokens.Select(t => $"{t.TokenName}:{t.TotalCount}:{t.TotalLinks}")));

        await _engine.DropIndex(new DropIndexRequest { IndexName = _index });
        Assert.Empty((await _engine.GetIndexState(new GetIndexStateRequest { IndexName = _index })).Versions);
        var other = Db.NewIndex();
        await _engine.Put(other, Db.Doc(Guid.NewGuid(), Db.Num("n", 1)));
        // Dropping through the provider, with a timeout, works too; afterwards the index yields no
        // documents.
        await Db.Provider().DropIndex(new DropIndexRequest { IndexName = other, Timeout = TimeSpan.FromSeconds(30) });
        Assert.Empty(await _engine.Find(other, "*"));
    }

    [Fact]
    public async Task FindsDocumentNumbersAndRebuildsTheirSearch()
    {
        var id = Guid.NewGuid();
        // The text has an en dash; the searches below use a hyphen, in full and as the prefix
        // "аб-123", and both must still find it.
        await _engine.Put(_index, Db.Doc(id, Text("body", "Договор АБ–123/45 от 12.05.2024")));
        foreach (var pattern in new[] { "АБ-123/45", "аб-123" })
            Assert.Equal([id], await _engine.Find(_index, $"body~\"{pattern}\""));

        // Resets this index's tokens to version 0 of the number search, with a plain Russian text
        // vector, so the number search no longer works until it is rebuilt.
        await Db.Sql($"""
            update search_engine."Tokens" t set number_search_version = 0, textvalue_tsvector = to_tsvector('russian', t."TextValue")
            from search_engine."TokenDefinitions" td, search_engine."Indexes" i
            where td."Id" = t."TokenDefinitionId" and i."Id" = td."IndexId" and i."Name" = '{_index}'
            """);
        Assert.Empty(await _engine.Find(_index, "body~\"АБ-123/45\""));
        // The rebuild answers 1 here and brings the search back.
        Assert.Equal(1, await ((PostgreSqlSearchEngine)_engine).RebuildNumberSearchAsync(_index));
        Assert.Equal([id], await _engine.Find(_index, "body~\"АБ-123/45\""));
    }

    [Fact]
    public async Task PutsThroughTheQueue()
    {
        var engine = Db.Engine();
        var id = Guid.NewGuid();
        async Task Settle()
        {
            // Polls at most 100 times, 100 ms apart (about ten seconds), until the queue reports
            // no tasks.
            for (var i = 0; i < 100 && (await engine.GetIndexState(new GetIndexStateRequest { IndexName = _index })).Versions[0].TasksInProcessingQueue > 0; i++)
                await Task.Delay(100);
        }
        await engine.PutDocuments(new PutDocumentsRequest { IndexName = _index, Documents = [Db.Doc(id, Db.Str("state", "one"), Db.Num("rev", 1))] });
        await engine.PutDocuments(new PutDocumentsRequest { IndexName = _index, Documents = [Db.Doc(id, Db.Str("state", "two"))] });
        await Settle();
        // Both queued puts were applied in order, so the second replaced the first and rev is
        // gone.
        Assert.Equal("state#0:two||||||two", Describe(await Load(id, null, "state", "rev")));

        await _engine.Put(_index, Db.Doc(id, Db.Str("state", "three")));
        await engine.PutDocuments(new PutDocumentsRequest { IndexName = _index, Documents = [Db.Doc(id, Db.Str("state", "four"), Db.Num("rev", 4))] });
        await Settle();
        // The queued put after an immediate one still lands last, bringing rev back with 4.
        Assert.Equal("rev#0:|4|||||; state#0:four||||||four", Describe(await Load(id, null, "state", "rev")));
        Assert.Equal(0, (await engine.GetIndexState(new GetIndexStateRequest { IndexName = _index })).Versions[0].TasksInProcessingQueue);

        // Counts server sessions whose query is "listen test"; disposing the queued engine must
        // end one of them within about three seconds.
        static async Task<long> Listeners() => (long)(await Db.Sql("select count(*) from pg_stat_activity where query = 'listen test'"))!;
        var listeners = await Listeners();
        ((IDisposable)engine).Dispose();
        for (var i = 0; i < 30 && await Listeners() == listeners; i++)
            await Task.Delay(100);
        Assert.Equal(listeners - 1, await Listeners());
    }

    [Fact]
    public async Task CreatesTheSchemaOnFirstUseAndDestroysIt()
    {
        var provider = Db.Provider(o => o.DisableDocumentsQueue());
        await provider.DestroyEngine();
        // The schema is gone, so to_regnamespace answers null and the query answers true.
        Assert.Equal(true, await Db.Sql("select to_regnamespace('search_engine') is null"));

        var id = Guid.NewGuid();
        // The first put through a fresh engine creates the schema again, at version 18.
        await provider.CreateEngine().Put(_index, Db.Doc(id, Db.Num("n", 1)));
        Assert.Equal(18, await Db.Sql("select search_engine.\"GetSchemaVersion\"()"));
        Assert.Equal([id], await Db.Engine().Find(_index, "n=1"));

        var upgrading = new UpgradingEngine(new PostgreSqlSearchEngineProviderOptions(Db.ConnectionString).DisableDocumentsQueue());
        await upgrading.Find(_index, "*");
        // Starting from 18 with a current version of 21, the engine asks for the scripts of 19, 20
        // and 21, once each, in order.
        Assert.Equal([19, 20, 21], upgrading.Targets);
    }

    [Fact]
    public async Task QueueProcessingWaitsBetweenRetriesWhenTheEngineIsDestroyedUnderIt()
    {
        // Console output is captured to count the exceptions the queue writes, and is restored in
        // finally.
        var console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try
        {
            await Db.Engine().PutDocuments(new PutDocumentsRequest { IndexName = _index, Documents = [Db.Doc(Guid.NewGuid(), Db.Num("n", 1))] });
            await Db.Provider().DestroyEngine();
            await Task.Delay(1500);
            // After the schema drops under a queued put, at most two exceptions may show in 1.5 s,
            // so the queue waits between retries instead of retrying at once.
            Assert.InRange(output.ToString().Split("PostgresException (").Length - 1, 0, 2);
            // A put after the drop must still work, since the first write recreates the schema.
            await _engine.Put(_index, Db.Doc(Guid.NewGuid(), Db.Num("n", 2)));
        }
        finally
        {
            Console.SetOut(console);
        }
    }

    /// <summary>
    /// Exposes the protected OpenConnection so that a test can take and keep a pooled connection.
    /// </summary>
    private sealed class HoldingEngine(PostgreSqlSearchEngineProviderOptions options) : PostgreSqlSearchEngine(options)
    {
        public Task<System.Data.Common.DbConnection> Hold() => OpenConnection(false, default);
    }

    private sealed class UpgradingEngine(PostgreSqlSearchEngineProviderOptions options) : PostgreSqlSearchEngine(options)
    {
        public readonly List<int> Targets = [];

        /// <summary>
        /// Claims schema version 21 so that an engine at 18 needs three upgrades.
        /// </summary>
        protected override int CurrentSchemaVersion => 21;

        /// <summary>
        /// Records each target version and answers no scripts, so the test sees only the order of
        /// upgrade requests.
        /// </summary>
        protected override Task<IReadOnlyList<string>> LoadUpgradeSchemaScripts(int targetVersion, CancellationToken cancellation)
        {
            Targets.Add(targetVersion);
            return Task.FromResult<IReadOnlyList<string>>([]);
        }
    }
}
