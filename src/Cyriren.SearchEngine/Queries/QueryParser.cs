/*
 * Recursive-descent parser that turns a query expression into a Query tree while moving one cursor
 * through the text. ParseOr joins ParseAnd results on '|', ParseAnd joins ParseNot results on '&',
 * and ParseNot handles '!', parentheses and '*' before ParseCondition, so '!' binds tightest. Word
 * or QuotedString cut out values and Scalar types them. Take and Expect skip white space first,
 * and every failure is a FormatException with the text and cursor.
 */
using System.Globalization;
using System.Text;

namespace Cyriren.SearchEngine.Queries;

/// <summary>
/// Reads a query expression (see <see cref="Query"/>).
/// </summary>
internal sealed class QueryParser(string text)
{
    /// <summary>
    /// The cursor is never reset, so an instance reads its text once; a second Parse starts at the
    /// end and fails for lack of a token name.
    /// </summary>
    private int _position;

    public Query Parse()
    {
        var query = ParseOr();
        SkipSpaces();
        // All of the text must be consumed: in "a=1 )" the stray ')' fails here.
        if (_position < text.Length)
            throw Error("unexpected '" + text[_position] + "'");
        return query;
    }

    private Query ParseOr()
    {
        List<Query> items = [ParseAnd()];
        while (Take('|'))
            items.Add(ParseAnd());
        // A single operand comes back unwrapped, so "a=1" yields a NumberEqualsQuery rather than a
        // one-item OrQuery.
        return items.Count == 1 ? items[0] : new OrQuery(items);
    }

    private Query ParseAnd()
    {
        List<Query> items = [ParseNot()];
        while (Take('&'))
            items.Add(ParseNot());
        return items.Count == 1 ? items[0] : new AndQuery(items);
    }

    private Query ParseNot()
    {
        if (Take('!'))
            return new NotQuery(ParseNot());
        if (Take('('))
        {
            var query = ParseOr();
            Expect(')');
            return query;
        }
        if (Take('*'))
            return Query.AllwaysQuery;
        return ParseCondition();
    }

    private Query ParseCondition()
    {
        SkipSpaces();
        var start = _position;
        // Names may hold letters, digits, '_', '.' and '-', and keep the case they were written
        // in.
        while (_position < text.Length && (char.IsLetterOrDigit(text[_position]) || text[_position] is '_' or '.' or '-'))
            _position++;
        if (_position == start)
            throw Error("a token name expected");
        var name = text[start.._position];
        if (Take('?'))
            return new HasTokensQuery(name);
        if (Take('#'))
        {
            var value = Word();
            return long.TryParse(value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var id)
                ? new HasTokenQuery(name, id) : throw Error("a token id expected");
        }
        if (Take('~'))
            return new ContainsTextQuery(name, QuotedString());
        Expect('=');
        SkipSpaces();
        if (Peek('"'))
            return new StringEqualsQuery(name, QuotedString());
        if (Peek('[') || Peek('('))
            return ParseRange(name);
        var word = Word();
        if (word == "null")
            return new IsNullQuery(name);
        return Scalar(word) switch
        {
            Guid guid => new GuidEqualsQuery(name, guid),
            DateTime dateTime => new DateTimeEqualsQuery(name, dateTime),
            decimal number => new DecimalEqualsQuery(name, number),
            long number => new NumberEqualsQuery(name, number),
            _ => throw Error("a value expected")
        };
    }

    private Query ParseRange(string name)
    {
        var fromIncluded = text[_position++] == '[';
        var from = Scalar(Word());
        // Word stops before "..", so both dots are taken here; in "[1.5..2.5]" Word returns "1.5"
        // because its first dot is followed by a digit.
        Expect('.');
        Expect('.');
        var to = Scalar(Word());
        SkipSpaces();
        if (!Peek(']') && !Peek(')'))
            throw Error("']' or ')' expected");
        var toIncluded = text[_position++] == ']';
        var inclusion = fromIncluded
            ? toIncluded ? RangeLimitsInclusion.Both : RangeLimitsInclusion.From
            : toIncluded ? RangeLimitsInclusion.To : RangeLimitsInclusion.Nothing;
        // Case order matters: two longs make a NumberRangeQuery, and a long with a decimal widens
        // both, so "[1..2.5]" is a DecimalRangeQuery from 1 to 2.5; mixed or null bounds fail.
        return (from, to) switch
        {
            (long f, long t) => new NumberRangeQuery(name, f, t, inclusion),
            (decimal or long, decimal or long) => new DecimalRangeQuery(name, Convert.ToDecimal(from), Convert.ToDecimal(to), inclusion),
            (DateTime f, DateTime t) => new DateTimeRangeQuery(name, f, t, inclusion),
            _ => throw Error("range bounds of one type expected")
        };
    }

    private object? Scalar(string word)
    {
        // Guids are tried first, and the date test precedes the '.' test because a date-time with
        // fractional seconds, like 2024-05-01T10:30:00.5, also contains a dot.
        if (Guid.TryParse(word, out var guid))
            return guid;
        if (word.Length >= 10 && word[4] == '-' && word[7] == '-' &&
            DateTime.TryParse(word, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dateTime))
            return dateTime;
        if (word.Contains('.'))
            return decimal.TryParse(word, NumberStyles.Number, CultureInfo.InvariantCulture, out var number) ? number : null;
        // "42" reads as long 42; a value outside long's range, or any other text, gives null.
        return long.TryParse(word, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var integer) ? integer : null;
    }

    private string Word()
    {
        SkipSpaces();
        var start = _position;
        // Words end at white space, '&', '|', '(', ')', ']' or the start of "..", but not at '['
        // or a quote.
        while (_position < text.Length && !char.IsWhiteSpace(text[_position]) && text[_position] is not ('&' or '|' or ')' or ']' or '(')
            && !(text[_position] == '.' && _position + 1 < text.Length && text[_position + 1] == '.'))
            _position++;
        if (_position == start)
            throw Error("a value expected");
        return text[start.._position];
    }

    private string QuotedString()
    {
        SkipSpaces();
        Expect('"');
        var result = new StringBuilder();
        while (_position < text.Length && text[_position] != '"')
        {
            // A backslash takes the next character literally, undoing Query.Quote: \" gives " and
            // \\ gives \.
            if (text[_position] == '\\' && _position + 1 < text.Length)
                _position++;
            result.Append(text[_position++]);
        }
        Expect('"');
        return result.ToString();
    }

    private bool Peek(char c) => _position < text.Length && text[_position] == c;

    private bool Take(char c)
    {
        SkipSpaces();
        if (!Peek(c))
            return false;
        _position++;
        return true;
    }

    private void Expect(char c)
    {
        if (!Take(c))
            throw Error($"'{c}' expected");
    }

    private void SkipSpaces()
    {
        while (_position < text.Length && char.IsWhiteSpace(text[_position]))
            _position++;
    }

    private FormatException Error(string message) =>
        new($"Query expression '{text}': {message} at position {_position}.");
}
