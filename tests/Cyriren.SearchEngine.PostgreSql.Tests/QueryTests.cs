/*
 * Covers the query language: each expression kind parses to its type and prints back unchanged,
 * operators build trees, and malformed input is rejected with a position. The transform rewrites
 * queries into and-groups of or-terms, and ConditionsBuilder flattens those into the rows sent to
 * PostgreSQL, with FilterPredicate names as codes.
 */
using Cyriren.SearchEngine.DbProvider;
using Cyriren.SearchEngine.PostgreSql;
using Cyriren.SearchEngine.Queries;

namespace Cyriren.SearchEngine.Tests;

/// <summary>
/// Query expressions: parsing, printing, operators, the transform and the conditions sent to PostgreSQL.
/// </summary>
public class QueryTests
{
    /// <summary>
    /// Printing must reproduce the input exactly and survive a second parse; the last rows show
    /// that &amp; binds tighter than |.
    /// </summary>
    [Theory]
    [InlineData("*", typeof(AllwaysQuery))]
    [InlineData("a?", typeof(HasTokensQuery))]
    [InlineData("a#-5", typeof(HasTokenQuery))]
    [InlineData("a=null", typeof(IsNullQuery))]
    [InlineData("a~\"x \\\"y\\\" \\\\ z\"", typeof(ContainsTextQuery))]
    [InlineData("doc.no-1_b=\"s\"", typeof(StringEqualsQuery))]
    [InlineData("a=-42", typeof(NumberEqualsQuery))]
    [InlineData("a=12.50", typeof(DecimalEqualsQuery))]
    [InlineData("a=2024-05-01T10:30:00.5", typeof(DateTimeEqualsQuery))]
    [InlineData("a=3f2504e0-4f89-11d3-9a0c-0305e82c3301", typeof(GuidEqualsQuery))]
    [InlineData("a=[1..10]", typeof(NumberRangeQuery))]
    [InlineData("a=(1.5..2.0]", typeof(DecimalRangeQuery))]
    [InlineData("a=[2024-01-01T00:00:00..2024-02-01T12:00:00)", typeof(DateTimeRangeQuery))]
    [InlineData("!a?", typeof(NotQuery))]
    [InlineData("!(a? & b?)", typeof(NotQuery))]
    [InlineData("a? & b? & (c? | d?)", typeof(AndQuery))]
    [InlineData("a? | b? & c?", typeof(OrQuery))]
    public void ParsesAndPrintsEveryKind(string expression, Type type)
    {
        var query = Query.Parse(expression);
        Assert.IsType(type, query);
        Assert.Equal(expression, query.ToString());
        Assert.Equal(expression, Query.Parse(query.ToString()).ToString());
    }

    [Fact]
    public void ReadsValuesAndBuildsWithOperators()
    {
        // Blank input yields the shared AllwaysQuery instance.
        Assert.Same(Query.AllwaysQuery, Query.Parse("  "));
        Assert.Equal(12.5m, ((DecimalEqualsQuery)Query.Parse("a = 12.5")).Value);
        // A whole decimal prints with one fractional digit, so it parses back as a decimal rather
        // than a number.
        Assert.Equal("a=12.0", new DecimalEqualsQuery("a", 12m).ToString());
        var range = (DateTimeRangeQuery)Query.Parse("a=(2024-01-01..2024-02-01]");
        // ( excludes the lower bound and ] includes the upper, giving To; a date-only bound is
        // accepted.
        Assert.Equal((new DateTime(2024, 1, 1), RangeLimitsInclusion.To), (range.From, range.RangeLimitsInclusion));
        Assert.Equal(RangeLimitsInclusion.Nothing, ((NumberRangeQuery)Query.Parse("a=(1..2)")).RangeLimitsInclusion);
        // Token ids beyond the int range parse as long.
        Assert.Equal(10_000_000_000L, ((HasTokenQuery)Query.Parse("a#10000000000")).TokenId);

        // !* starts an or-accumulation, and the operators keep the tree as written rather than
        // simplifying it.
        var weights = !Query.AllwaysQuery;
        weights |= Query.Parse("a?");
        weights |= Query.Parse("b?");
        Assert.Equal("* & (!* | a? | b?) & c?", (Query.AllwaysQuery & weights & Query.Parse("c?")).ToString());
        Assert.Equal("!(a? | b?)", (!(Query.Parse("a?") | Query.Parse("b?"))).ToString());
    }

    /// <summary>
    /// Each case must fail with a FormatException whose message names a position; the range case
    /// mixes a number and a date bound.
    /// </summary>
    [Theory]
    [InlineData("a=")]
    [InlineData("a? &")]
    [InlineData("(a?")]
    [InlineData("a=[1..2024-01-01]")]
    [InlineData("a~\"open")]
    [InlineData("a? b?")]
    public void RejectsMalformedExpressions(string expression) =>
        Assert.Contains("position", Assert.Throws<FormatException>(() => Query.Parse(expression)).Message);

    /// <summary>
    /// The transform pushes negation inward and distributes | over &amp;, dropping double negation,
    /// * in and-groups, !* in or-groups and duplicate terms; * absorbs an or and !* absorbs an and.
    /// </summary>
    [Theory]
    [InlineData("!(a? & b?)", "!a? | !b?")]
    [InlineData("a? | b? & c?", "(a? | b?) & (a? | c?)")]
    [InlineData("!(a? | !b=1) & c=null", "!a? & b=1 & c=null")]
    [InlineData("* & a?", "a?")]
    [InlineData("* | a?", "*")]
    [InlineData("!* | a? | a?", "a?")]
    [InlineData("!* & a?", "!*")]
    [InlineData("!(a? | !*)", "!a?")]
    [InlineData("!!*", "*")]
    public void TransformsToSimpleAndGroups(string expression, string expected) =>
        Assert.Equal(expected, Query.TransformToSimpleAndGroupsQuery(Query.Parse(expression)).ToString());

    /// <summary>
    /// Transforms before building, then prints each condition's group, predicates, name, ids, text,
    /// string and both bounds.
    /// </summary>
    private static string Conditions(string expression) => string.Join(" ; ", new ConditionsBuilder()
        .BuildConditions(Query.TransformToSimpleAndGroupsQuery(Query.Parse(expression)))
        .Select(c => $"{c.GroupNo} {c.Predicate1} {c.Predicate2} {c.Name} {c.TokenId}{c.ValueId} {c.Text}|{c.String} {c.Integer1}{c.Money1}{c.DateTime1:s} {c.Integer2}{c.Money2}{c.DateTime2:s}".TrimEnd()));

    /// <summary>
    /// Operands of | share a group, each operand of &amp; gets the next group number, and * yields
    /// no conditions. Contains text collapses whitespace, and text shaped like a document number
    /// also carries its prefixed lexeme. 1.005 becomes 1.01, and ranges map to lower and upper
    /// predicates, with negation marking only the lower one.
    /// </summary>
    [Theory]
    [InlineData("*", "")]
    [InlineData("a#5 | !a#10000000000", "1 Ht  a 5 | ; 1 Nht  a 10000000000 |")]
    [InlineData("a? & !b? & c=null & !d=null", "1 Hts  a  | ; 2 Nhts  b  | ; 3 Null  c  | ; 4 Nnul  d  |")]
    [InlineData("a~\"  x  y \" & !b~\"АБ-12/3\"", "1 Cnts  a  x y| ; 2 NCnt  b  АБ-12/3|__docnum__аб-12/3")]
    [InlineData("!a=\"s\" | a=7 | a=1.005 | a=2024-01-01", "1 Neq  a  |s ; 1 Eq  a  | 7 ; 1 Eq  a  | 1.01 ; 1 Eq  a  | 2024-01-01T00:00:00")]
    [InlineData("a=[1..10) & !b=(1..10] & c=(1.5..2.5) & !d=[1..2]", "1 gte lt a  | 1 10 ; 2 ngt lte b  | 1 10 ; 3 gt lt c  | 1.5 2.5 ; 4 ngte lte d  | 1 2")]
    public void BuildsTheConditionsSentToPostgreSql(string expression, string expected) =>
        Assert.Equal(expected, Conditions(expression));

    /// <summary>
    /// FilterPredicate's names, in declaration order, must be exactly these fourteen codes.
    /// </summary>
    [Fact]
    public void FilterPredicatesAreTheConditionsNames() =>
        Assert.Equal("Cnts NCnt Eq Neq Lt Lte Gt Gte Ht Nht Hts Nhts Null Nnul", string.Join(" ", Enum.GetNames<FilterPredicate>()));
}
