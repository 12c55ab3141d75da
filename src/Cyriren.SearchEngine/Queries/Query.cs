using System.Globalization;

namespace Cyriren.SearchEngine.Queries;

/// <summary>
/// A query over documents' tokens. <see cref="Parse"/> reads a query expression, <see cref="ToString"/> writes it back.
/// </summary>
/// <remarks>
/// Grammar, <c>!</c> binding tightest, then <c>&amp;</c>, then <c>|</c>, parentheses grouping:
/// <c>*</c> all documents; <c>name?</c> has any token "name"; <c>name#123</c> has the token of that id or value id;
/// <c>name=null</c> has no token "name"; <c>name~"text"</c> text contains; <c>name="text"</c>, <c>name=42</c>,
/// <c>name=12.50</c>, <c>name=2024-05-01T10:30:00</c>, <c>name=3f2504e0-4f89-11d3-9a0c-0305e82c3301</c> equals;
/// <c>name=[1..10]</c>, <c>name=(1.5..2.5]</c>, <c>name=[2024-01-01..2024-02-01)</c> ranges, [ ] including a bound, ( ) excluding it.
/// </remarks>
public abstract class Query
{
    /// <summary>The query all documents match.</summary>
    public static Query AllwaysQuery { get; } = new AllwaysQuery();

    public static Query operator !(Query query) => new NotQuery(query);

    public static Query operator &(Query left, Query right) =>
        new AndQuery(Items<AndQuery>(left).Concat(Items<AndQuery>(right)));

    public static Query operator |(Query left, Query right) =>
        new OrQuery(Items<OrQuery>(left).Concat(Items<OrQuery>(right)));

    private static IEnumerable<Query> Items<T>(Query query) where T : GroupQuery =>
        query is T group ? group.Queries : [query];

    /// <summary>Reads a query expression; null or blank is <see cref="AllwaysQuery"/>.</summary>
    /// <exception cref="FormatException">The expression is malformed.</exception>
    public static Query Parse(string? expression) =>
        string.IsNullOrWhiteSpace(expression) ? AllwaysQuery : new QueryParser(expression).Parse();

    /// <summary>
    /// Turns a query into an AND of groups, each group one (possibly negated) condition or an OR of them:
    /// <c>*</c> when it matches everything, <c>!*</c> when it can match nothing.
    /// </summary>
    public static Query TransformToSimpleAndGroupsQuery(Query query)
    {
        var clauses = Clauses(query, false);
        if (clauses.Count == 0)
            return AllwaysQuery;
        if (clauses.Any(c => c.Count == 0))
            return new NotQuery(AllwaysQuery);
        var groups = clauses.Select(c => c.Count == 1 ? c[0] : new OrQuery(c)).ToList();
        return groups.Count == 1 ? groups[0] : new AndQuery(groups);
    }

    // Conjunctive normal form: a list of clauses, each an OR of literals; no clause is true, an empty clause is false.
    private static List<List<Query>> Clauses(Query query, bool negate)
    {
        switch (query)
        {
            case NotQuery not:
                return Clauses(not.Query, !negate);
            case GroupQuery group when group is AndQuery != negate:
                return group.Queries.SelectMany(q => Clauses(q, negate)).Distinct(ClauseComparer.Instance).ToList();
            case GroupQuery group:
                List<List<Query>> result = [[]];
                foreach (var item in group.Queries)
                    result = result.SelectMany(left => Clauses(item, negate).Select(right => Union(left, right)))
                        .Distinct(ClauseComparer.Instance).ToList();
                return result;
            case Queries.AllwaysQuery:
                return negate ? [[]] : [];
            default:
                return [[negate ? new NotQuery(query) : query]];
        }
    }

    private static List<Query> Union(List<Query> left, List<Query> right) =>
        left.Concat(right).DistinctBy(q => q.ToString()).ToList();

    private sealed class ClauseComparer : IEqualityComparer<List<Query>>
    {
        public static readonly ClauseComparer Instance = new();
        public bool Equals(List<Query>? x, List<Query>? y) => Key(x!) == Key(y!);
        public int GetHashCode(List<Query> obj) => Key(obj).GetHashCode();
        private static string Key(List<Query> clause) => string.Join("|", clause.Select(q => q.ToString()).Order(StringComparer.Ordinal));
    }

    internal static string Format(decimal value)
    {
        var text = value.ToString(CultureInfo.InvariantCulture);
        return text.Contains('.') ? text : text + ".0";
    }

    internal static string Format(DateTime value) =>
        value.ToString("yyyy-MM-dd'T'HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture).TrimEnd('.');

    internal static string Quote(string value) =>
        "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
}

/// <summary>A group of queries.</summary>
public abstract class GroupQuery : Query
{
    protected GroupQuery(IEnumerable<Query> queries) => Queries = queries.ToList();

    public IReadOnlyList<Query> Queries { get; }

    protected string Join(string separator) =>
        string.Join(separator, Queries.Select(q => q is GroupQuery && !(this is OrQuery && q is AndQuery) ? $"({q})" : q.ToString()));
}

/// <summary>Documents that match every query.</summary>
public sealed class AndQuery(IEnumerable<Query> queries) : GroupQuery(queries)
{
    public override string ToString() => Join(" & ");
}

/// <summary>Documents that match any query.</summary>
public sealed class OrQuery(IEnumerable<Query> queries) : GroupQuery(queries)
{
    public override string ToString() => Join(" | ");
}

/// <summary>Documents that don't match the query.</summary>
public sealed class NotQuery(Query query) : Query
{
    public Query Query { get; } = query;

    public override string ToString() => Query is GroupQuery ? $"!({Query})" : $"!{Query}";
}

/// <summary>All documents.</summary>
public sealed class AllwaysQuery : Query
{
    public override string ToString() => "*";
}

/// <summary>A condition on the tokens of a name.</summary>
public abstract class TokenQuery(string tokenName) : Query
{
    public string TokenName { get; } = tokenName;
}

/// <summary>Documents that hold the token of that database id or value id.</summary>
public sealed class HasTokenQuery(string tokenName, long tokenId) : TokenQuery(tokenName)
{
    public long TokenId { get; } = tokenId;
    public override string ToString() => $"{TokenName}#{TokenId.ToString(CultureInfo.InvariantCulture)}";
}

/// <summary>Documents that hold any token of the name.</summary>
public sealed class HasTokensQuery(string tokenName) : TokenQuery(tokenName)
{
    public override string ToString() => $"{TokenName}?";
}

/// <summary>Documents that hold no token of the name.</summary>
public sealed class IsNullQuery(string tokenName) : TokenQuery(tokenName)
{
    public override string ToString() => $"{TokenName}=null";
}

/// <summary>Documents whose token's text or terms contain the pattern.</summary>
public sealed class ContainsTextQuery(string tokenName, string pattern) : TokenQuery(tokenName)
{
    public string Pattern { get; } = pattern;
    public override string ToString() => $"{TokenName}~{Quote(Pattern)}";
}

/// <summary>Documents with a token of the string value.</summary>
public sealed class StringEqualsQuery(string tokenName, string value) : TokenQuery(tokenName)
{
    public string Value { get; } = value;
    public override string ToString() => $"{TokenName}={Quote(Value)}";
}

/// <summary>Documents with a token of the number value.</summary>
public sealed class NumberEqualsQuery(string tokenName, long value) : TokenQuery(tokenName)
{
    public long Value { get; } = value;
    public override string ToString() => $"{TokenName}={Value.ToString(CultureInfo.InvariantCulture)}";
}

/// <summary>Documents with a token of the guid value.</summary>
public sealed class GuidEqualsQuery(string tokenName, Guid value) : TokenQuery(tokenName)
{
    public Guid Value { get; } = value;
    public override string ToString() => $"{TokenName}={Value}";
}

/// <summary>Documents with a token of the decimal value.</summary>
public sealed class DecimalEqualsQuery(string tokenName, decimal value) : TokenQuery(tokenName)
{
    public decimal Value { get; } = value;
    public override string ToString() => $"{TokenName}={Format(Value)}";
}

/// <summary>Documents with a token of the date-time value.</summary>
public sealed class DateTimeEqualsQuery(string tokenName, DateTime value) : TokenQuery(tokenName)
{
    public DateTime Value { get; } = value;
    public override string ToString() => $"{TokenName}={Format(Value)}";
}

/// <summary>Which bounds of a range are included.</summary>
public enum RangeLimitsInclusion
{
    Both,
    From,
    To,
    Nothing
}

/// <summary>A condition on a range of token values.</summary>
public abstract class RangeQuery<T>(string tokenName, T from, T to, RangeLimitsInclusion rangeLimitsInclusion) : TokenQuery(tokenName)
{
    public T From { get; } = from;
    public T To { get; } = to;
    public RangeLimitsInclusion RangeLimitsInclusion { get; } = rangeLimitsInclusion;

    protected abstract string Format(T value);

    public override string ToString() =>
        $"{TokenName}={(RangeLimitsInclusion is RangeLimitsInclusion.Both or RangeLimitsInclusion.From ? '[' : '(')}" +
        $"{Format(From)}..{Format(To)}{(RangeLimitsInclusion is RangeLimitsInclusion.Both or RangeLimitsInclusion.To ? ']' : ')')}";
}

/// <summary>Documents with a token whose number value is in the range.</summary>
public sealed class NumberRangeQuery(string tokenName, long from, long to, RangeLimitsInclusion rangeLimitsInclusion)
    : RangeQuery<long>(tokenName, from, to, rangeLimitsInclusion)
{
    protected override string Format(long value) => value.ToString(CultureInfo.InvariantCulture);
}

/// <summary>Documents with a token whose decimal value is in the range.</summary>
public sealed class DecimalRangeQuery(string tokenName, decimal from, decimal to, RangeLimitsInclusion rangeLimitsInclusion)
    : RangeQuery<decimal>(tokenName, from, to, rangeLimitsInclusion)
{
    protected override string Format(decimal value) => Query.Format(value);
}

/// <summary>Documents with a token whose date-time value is in the range.</summary>
public sealed class DateTimeRangeQuery(string tokenName, DateTime from, DateTime to, RangeLimitsInclusion rangeLimitsInclusion)
    : RangeQuery<DateTime>(tokenName, from, to, rangeLimitsInclusion)
{
    protected override string Format(DateTime value) => Query.Format(value);
}
