/*
 * Fits money and timestamp values, and the search queries over them, to the precision and range
 * the storage uses. Money rounds to two decimals and checks the PostgreSQL money range, Timestamp
 * rounds to whole microseconds, and DateParameter truncates dates to microseconds for query
 * bounds. Normalize walks an And/Or/Not query tree and rewrites each date and decimal comparison
 * through these helpers. Values that cannot be represented become a range whose From is greater
 * than its To.
 */
using Cyriren.SearchEngine.Queries;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyriren.SearchEngine.Internals;

internal static class ScalarStorage
{
    /// <summary>
    /// The bounds are the signed 64-bit integer range expressed in cents.
    /// </summary>
    internal const decimal MaxMoney = 92233720368547758.07m;
    internal const decimal MinMoney = -92233720368547758.08m;
    /// <summary>
    /// Midpoints round away from zero: 1.005 becomes 1.01 and -1.005 becomes -1.01.
    /// </summary>
    internal static decimal Money(decimal value) => decimal.Round(value, 2, MidpointRounding.AwayFromZero);
    internal static decimal? Money(decimal? value)
    {
        if (value is null) return null;
        var money = Money(value.GetValueOrDefault());
        if (money < MinMoney || money > MaxMoney)
            throw new ArgumentOutOfRangeException(nameof(value), "Value is outside the PostgreSQL money range.");
        return money;
    }

    internal static DateTime? Timestamp(DateTime? value)
    {
        if (value is null) return null;
        // Ticks are 100 ns, so dividing by 10 gives microseconds. A remainder of exactly 5 rounds
        // to the even value, so 125 ticks give 120 and 135 give 140.
        var ticks = Math.DivRem(value.GetValueOrDefault().Ticks, 10L, out var remainder);
        if (remainder > 5 || (remainder == 5 && (ticks & 1L) == 1L)) ticks++;
        if (ticks > DateTime.MaxValue.Ticks / 10)
            throw new ArgumentOutOfRangeException(nameof(value), "Rounded timestamp is outside the .NET DateTime range.");
        return new DateTime(ticks * 10, DateTimeKind.Unspecified);
    }

    internal static DateTime DateParameter(DateTime value)
    {
        if (value == DateTime.MinValue || value == DateTime.MaxValue) return value;
        // Build the search range in the tokenizer's canonical date representation.
        var reference = new DateTime(2000, 1, 1).Ticks;
        // Integer division truncates toward the 2000-01-01 reference, so dates before it move
        // later and dates after it move earlier, each by less than one microsecond.
        return new DateTime(reference + (value.Ticks - reference) / 10 * 10);
    }
    /// <summary>
    /// MinValue and MaxValue dates pass through DateParameter unchanged. An equality on either of
    /// them, or on a decimal outside the money range, becomes a range running from the maximum down
    /// to the minimum.
    /// </summary>
    internal static Query Normalize(Query query) => query switch
    {
        AndQuery group => new AndQuery(group.Queries.Select(Normalize)),
        OrQuery group => new OrQuery(group.Queries.Select(Normalize)),
        NotQuery item => new NotQuery(Normalize(item.Query)),
        DateTimeEqualsQuery item when item.Value != DateTime.MinValue && item.Value != DateTime.MaxValue => new DateTimeEqualsQuery(item.TokenName, DateParameter(item.Value)),
        DateTimeEqualsQuery item => new DateTimeRangeQuery(item.TokenName, DateTime.MaxValue, DateTime.MinValue, RangeLimitsInclusion.Both),
        DateTimeRangeQuery range => DateRange(range),
        DecimalEqualsQuery item when Money(item.Value) is var money && money >= MinMoney && money <= MaxMoney => new DecimalEqualsQuery(item.TokenName, money),
        DecimalEqualsQuery item => new DecimalRangeQuery(item.TokenName, MaxMoney, MinMoney, RangeLimitsInclusion.Both),
        DecimalRangeQuery range => MoneyRange(range),
        _ => query
    };

    // Preserve exclusive/inclusive bounds after scaling one endpoint.
    private static Query DateRange(DateTimeRangeQuery q) =>
        q.From == DateTime.MaxValue || q.To == DateTime.MinValue
            ? new DateTimeRangeQuery(q.TokenName, DateTime.MaxValue, DateTime.MinValue, RangeLimitsInclusion.Both)
            : new DateTimeRangeQuery(
                q.TokenName,
                DateParameter(q.From),
                DateParameter(q.To),
                (q.From == DateTime.MinValue || q.RangeLimitsInclusion is RangeLimitsInclusion.Both or RangeLimitsInclusion.From)
                    ? (q.To == DateTime.MaxValue || q.RangeLimitsInclusion is RangeLimitsInclusion.Both or RangeLimitsInclusion.To)
                        ? RangeLimitsInclusion.Both : RangeLimitsInclusion.From
                    : (q.To == DateTime.MaxValue || q.RangeLimitsInclusion is RangeLimitsInclusion.Both or RangeLimitsInclusion.To)
                        ? RangeLimitsInclusion.To : RangeLimitsInclusion.Nothing);

    /// <summary>
    /// A reversed input range, or one lying wholly outside the money range, becomes the
    /// maximum-to-minimum range. Otherwise any endpoint beyond the range is clamped and made
    /// inclusive, so a From of -1e20 becomes an included MinMoney.
    /// </summary>
    private static Query MoneyRange(DecimalRangeQuery q)
    {
        var from = Money(q.From);
        var to = Money(q.To);
        if (from > MaxMoney || to < MinMoney || from > to)
            return new DecimalRangeQuery(q.TokenName, MaxMoney, MinMoney, RangeLimitsInclusion.Both);
        var fromIncluded = from < MinMoney || q.RangeLimitsInclusion is RangeLimitsInclusion.Both or RangeLimitsInclusion.From;
        var toIncluded = to > MaxMoney || q.RangeLimitsInclusion is RangeLimitsInclusion.Both or RangeLimitsInclusion.To;
        return new DecimalRangeQuery(q.TokenName, Math.Max(from, MinMoney), Math.Min(to, MaxMoney),
            fromIncluded
                ? toIncluded ? RangeLimitsInclusion.Both : RangeLimitsInclusion.From
                : toIncluded ? RangeLimitsInclusion.To : RangeLimitsInclusion.Nothing);
    }
}
