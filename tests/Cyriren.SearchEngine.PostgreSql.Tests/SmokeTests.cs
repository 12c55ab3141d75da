namespace Cyriren.SearchEngine.Tests;

public class SmokeTests
{
    [Fact]
    public async Task PutAndSearch()
    {
        var engine = Db.Engine();
        var index = Db.NewIndex();
        var a = Guid.NewGuid();
        var b = Guid.NewGuid();
        await engine.Put(index, Db.Doc(a, Db.Str("kind", "book"), Db.Num("pages", 100)), Db.Doc(b, Db.Str("kind", "film"), Db.Num("pages", 5)));
        Assert.Equal([b, a], await engine.Find(index, "*"));
        Assert.Equal([a], await engine.Find(index, "kind=\"book\""));
        Assert.Equal([a], await engine.Find(index, "pages=[10..200]"));
        Assert.Equal([b], await engine.Find(index, "!pages=[10..200]"));
        var count = await engine.CountDocuments(new CountDocumentsRequest { IndexName = index, QueryExpression = "kind?" });
        Assert.Equal(2, count.DocumentsCount);
        var loaded = await engine.LoadDocuments(new LoadDocumentsRequest { IndexName = index, DocumentsIds = [a], TokensToReturn = ["kind"], WithTerms = true });
        Assert.Equal("book", loaded.Documents.Single().Tokens.Single().StringValue);
    }
}
