/*
 * Checks internal helpers against literal expectations: DocumentNumberSearch turns free text into
 * prefixed document-number lexemes and a search term into a single lexeme, while PatchHelper
 * converts API documents to entities and diffs two entities into a patch.
 */
using Cyriren.SearchEngine.Internals;

namespace Cyriren.SearchEngine.Tests;

/// <summary>
/// Document-number lexemes and the incremental patch of a re-put document.
/// </summary>
public class InternalsTests
{
    [Fact]
    public void ExtractsDocumentNumbersAndTheirQueryLexeme()
    {
        // The dash becomes a hyphen and letters are lowercased. The number yields itself, its
        // leading parts and its segments, and the date yields itself and its parts, while the link
        // and the mail address add nothing.
        var lexemes = DocumentNumberSearch.Extract("Договор АБ–123/45 от 12.05.2024, see http://x.ru/a-1 or mail a-1@x.ru, 2024");
        Assert.Equal("05 12 12.05.2024 123 2024 45 аб аб-123 аб-123/45",
            string.Join(" ", lexemes.Select(x => x[DocumentNumberSearch.Prefix.Length..]).Order(StringComparer.Ordinal)));

        Assert.Equal(DocumentNumberSearch.Prefix + "аб-123/45", DocumentNumberSearch.QueryLexeme("  АБ—123/45 "));
        // A bare number, a space inside the term or null give no lexeme.
        Assert.Null(DocumentNumberSearch.QueryLexeme("123"));
        Assert.Null(DocumentNumberSearch.QueryLexeme("АБ-123 45"));
        Assert.Null(DocumentNumberSearch.QueryLexeme(null));
    }

    private static readonly Guid Alice = Guid.Parse("00000000-0000-0000-0000-00000000000a");
    private static readonly Guid Bob = Guid.Parse("00000000-0000-0000-0000-00000000000b");

    private static DocumentEntity Entity(Guid[] holders, params Token[] tokens) =>
        PatchHelper.ConvertApiDocumentToDocumentEntity(new Document { Id = Alice, Holders = holders, Tokens = tokens });

    /// <summary>
    /// Shows each holder by its last hex digit, and null prints "null" so it differs from an empty
    /// list, which prints "".
    /// </summary>
    private static string Holders(Guid[]? holders) => holders is null ? "null" : string.Join(",", holders.Select(h => h.ToString()[^1]));

    [Fact]
    public void ConvertsDocumentsAndDiffsHoldersAndTokens()
    {
        var old = Entity([], Db.Str("A", "x"), new Token { TokenName = "b", StringValue = "y", Holders = [Alice] }, Db.Num("gone", 1));
        var changed = Entity([Bob, Alice],
            Db.Str("a", "x2"), new Token { TokenName = "b", StringValue = "y", Holders = [Bob] }, Db.Num("c", 3),
            new Token { TokenName = "hidden", StringValue = "z", Holders = [Guid.NewGuid()] },
            new Token { TokenName = "t", Terms = [new Term { Value = "Red, green" }, new Term { Value = "Blue  sky", SplitRule = TermSplitRule.SpaceSplit }] },
            new Token { TokenName = "t", Terms = [new Term { Value = "A-b", SplitRule = TermSplitRule.KeepAsIs }] });
        // Names are lowercased, the token held only by an outside holder is dropped, and both t
        // tokens merge into one.
        Assert.Equal("a,b,c,t", string.Join(",", changed.Tokens.Select(t => t.Name)));
        // Default splitting breaks "Red, green" apart, SpaceSplit splits on spaces and KeepAsIs
        // keeps "a-b" whole; all terms are lowercased and sorted.
        Assert.Equal(["a-b", "blue", "green", "red", "sky"], changed.Tokens[3].Terms);

        var patch = PatchHelper.BuildDiffPatch(changed, old);
        // The old document was public, so both holders count as added and none as removed.
        Assert.Equal(("a,b", "null"), (Holders(patch.AddedHolders), Holders(patch.RemovedHolders)));
        // Token a changed value, b's holder changed from Alice to Bob, c and t are new and gone
        // was dropped; hidden never appears.
        Assert.Equal("a:x2: / b:y:b a / c:3:null / gone:1: null / t::null",
            string.Join(" / ", patch.Tokens.Select(t => $"{t.Name}:{t.String}{t.Int}:{Holders(t.AddedHolders)} {Holders(t.RemovedHolders)}".Trim())));

        // Equal entities, or a null old entity, yield no patch.
        Assert.Null(PatchHelper.BuildDiffPatch(changed, changed));
        Assert.Null(PatchHelper.BuildDiffPatch(changed, null));
        // Making Alice's document public only removes Alice.
        var toPublic = PatchHelper.BuildDiffPatch(Entity([], Db.Str("a", "x2")), Entity([Alice], Db.Str("a", "x2")));
        Assert.Equal(("null", "a"), (Holders(toPublic.AddedHolders), Holders(toPublic.RemovedHolders)));
    }
}
