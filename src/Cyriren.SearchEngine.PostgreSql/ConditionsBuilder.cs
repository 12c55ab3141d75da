/*
 * Turns a search query tree into a flat list of ConditionRecord rows. BuildConditions first
 * normalizes the query through ScalarStorage and then gives each member of a top-level AndQuery
 * its own group number. The private AddQuery dispatcher keeps that number through any OrQuery and
 * turns one NotQuery into an invert flag. The typed AddQuery overloads then each append one record
 * with the token name, the value in its typed column and a predicate code, all to one shared list
 * in tree order.
 */
using Cyriren.SearchEngine.DbProvider;
using Cyriren.SearchEngine.Internals;
using Cyriren.SearchEngine.Queries;
using System;
using System.Collections.Generic;

namespace Cyriren.SearchEngine.PostgreSql
{
    internal class ConditionsBuilder
    {
        public List<ConditionRecord> BuildConditions(Query query)
        {
            // Normalization runs before any type test, so the AndQuery, OrQuery and leaf checks
            // below all see the normalized tree.
            query = query is null ? query : ScalarStorage.Normalize(query);
            // A query that is unconditional after normalization yields no records at all.
            if (query is null || query is AllwaysQuery)
                return [];

            List<ConditionRecord> result = [];

            if (query is AndQuery andQuery)
            {
                // Group numbers follow the order of AndQuery.Queries: three members give groups 1,
                // 2 and 3, and every record made under the second member gets 2.
                int groupNo = 1;
                foreach (var q in andQuery.Queries)
                    AddQuery(q, groupNo++, result);
            }
            else
                AddQuery(query, 1, result);

            return result;
        }

        /// <summary>
        /// Handles one member of the top-level conjunction. An AndQuery at this depth throws
        /// InvalidOperationException, so AND may appear only at the root of the tree.
        /// </summary>
        private void AddQuery(Query query, int groupNo, List<ConditionRecord> result)
        {
            if (query is AndQuery)
                throw new InvalidOperationException("Нескомпилированный запрос.");
            else if (query is OrQuery orQuery)
            {
                // Each alternative recurses with the same group number, so nested OrQuery nodes
                // flatten into one group: A or (B or C) gives three records in the group passed
                // in.
                foreach (var q in orQuery.Queries)
                    AddQuery(q, groupNo, result);
            }
            else
            {
                bool invert = false;
                // Only one NotQuery level is unwrapped, and the inner query then goes through the
                // leaf tests with invert set. A negated GroupQuery throws here instead of being
                // expanded.
                if (query is NotQuery notQuery)
                {
                    query = notQuery.Query;
                    invert = true;
                    if (query is GroupQuery)
                        throw new InvalidOperationException("Нескомпилированный запрос.");
                }

                if (query is HasTokenQuery hasTokenQuery)
                    AddQuery(hasTokenQuery, groupNo, invert, result);
                else if (query is HasTokensQuery hasTokensQuery)
                    AddQuery(hasTokensQuery, groupNo, invert, result);
                else if (query is ContainsTextQuery containsTextQuery)
                    AddQuery(containsTextQuery, groupNo, invert, result);
                else if (query is IsNullQuery isNullQuery)
                    AddQuery(isNullQuery, groupNo, invert, result);
                else if (query is StringEqualsQuery stringEqualsQuery)
                    AddQuery(stringEqualsQuery, groupNo, invert, result);
                else if (query is NumberEqualsQuery numberEqualsQuery)
                    AddQuery(numberEqualsQuery, groupNo, invert, result);
                else if (query is GuidEqualsQuery guidEqualsQuery)
                    AddQuery(guidEqualsQuery, groupNo, invert, result);
                else if (query is DecimalEqualsQuery decimalEqualsQuery)
                    AddQuery(decimalEqualsQuery, groupNo, invert, result);
                else if (query is DateTimeEqualsQuery dateTimeEqualsQuery)
                    AddQuery(dateTimeEqualsQuery, groupNo, invert, result);
                else if (query is NumberRangeQuery numberRangeQuery)
                    AddQuery(numberRangeQuery, groupNo, invert, result);
                else if (query is DecimalRangeQuery decimalRangeQuery)
                    AddQuery(decimalRangeQuery, groupNo, invert, result);
                else if (query is DateTimeRangeQuery dateTimeRangeQuery)
                    AddQuery(dateTimeRangeQuery, groupNo, invert, result);
                else if (query is AllwaysQuery)
                {
                    // A plain AllwaysQuery member adds nothing. A negated one adds a record with
                    // an empty name, the literal "eq" predicate and no value columns set.
                    if (invert)
                        result.Add(new ConditionRecord
                        {
                            GroupNo = groupNo,
                            Name = "",
                            Predicate1 = "eq",
                        });
                }
                else
                    throw new NotSupportedException("Неподдерживаемый критерий поиска.");
            }
        }

        /// <summary>
        /// The id lands in exactly one column: if SearchEngine.IsValueId accepts it, it is stored
        /// as ValueId and TokenId stays null; otherwise it is narrowed to int and stored as
        /// TokenId.
        /// </summary>
        private void AddQuery(HasTokenQuery query, int groupNo, bool invert, List<ConditionRecord> result)
        {
            result.Add(new ConditionRecord
            {
                GroupNo = groupNo,
                Name = query.TokenName,
                ValueId = SearchEngine.IsValueId(query.TokenId) ? query.TokenId : null,
                TokenId = SearchEngine.IsValueId(query.TokenId) ? null : ((int)query.TokenId),
                Predicate1 = (invert ? FilterPredicate.Nht : FilterPredicate.Ht).ToString(),
            });
        }

        private void AddQuery(HasTokensQuery query, int groupNo, bool invert, List<ConditionRecord> result)
        {
            result.Add(new ConditionRecord
            {
                GroupNo = groupNo,
                Name = query.TokenName,
                Predicate1 = (invert ? FilterPredicate.Nhts : FilterPredicate.Hts).ToString(),
            });
        }

        private void AddQuery(IsNullQuery query, int groupNo, bool invert, List<ConditionRecord> result)
        {
            result.Add(new ConditionRecord
            {
                GroupNo = groupNo,
                Name = query.TokenName,
                Predicate1 = (invert ? FilterPredicate.Nnul : FilterPredicate.Null).ToString(),
            });
        }

        /// <summary>
        /// Text holds the trimmed pattern after two Replace passes on double spaces: four spaces
        /// become two and then one, while longer runs can keep more than one space. A null pattern
        /// leaves Text null through the null-conditional chain, and String gets QueryLexeme of the
        /// untrimmed pattern.
        /// </summary>
        private void AddQuery(ContainsTextQuery query, int groupNo, bool invert, List<ConditionRecord> result)
        {
            result.Add(new ConditionRecord
            {
                GroupNo = groupNo,
                Name = query.TokenName,
                Text = query.Pattern?.Trim()?.Replace("  ", " ")?.Replace("  ", " "),
                String = DocumentNumberSearch.QueryLexeme(query.Pattern),
                Predicate1 = (invert ? FilterPredicate.NCnt : FilterPredicate.Cnts).ToString(),
            });
        }

        /// <summary>
        /// The equality overloads differ only in which column takes the value: DateTime1, Money1,
        /// Guid, Integer1 or String. Each uses Eq, or Neq when negated.
        /// </summary>
        private void AddQuery(DateTimeEqualsQuery query, int groupNo, bool invert, List<ConditionRecord> result)
        {
            result.Add(new ConditionRecord
            {
                GroupNo = groupNo,
                Name = query.TokenName,
                DateTime1 = query.Value,
                Predicate1 = (invert ? FilterPredicate.Neq : FilterPredicate.Eq).ToString(),
            });
        }

        private void AddQuery(DecimalEqualsQuery query, int groupNo, bool invert, List<ConditionRecord> result)
        {
            result.Add(new ConditionRecord
            {
                GroupNo = groupNo,
                Name = query.TokenName,
                Money1 = query.Value,
                Predicate1 = (invert ? FilterPredicate.Neq : FilterPredicate.Eq).ToString()
            });
        }

        private void AddQuery(GuidEqualsQuery query, int groupNo, bool invert, List<ConditionRecord> result)
        {
            result.Add(new ConditionRecord
            {
                GroupNo = groupNo,
                Name = query.TokenName,
                Guid = query.Value,
                Predicate1 = (invert ? FilterPredicate.Neq : FilterPredicate.Eq).ToString()
            });
        }

        private void AddQuery(NumberEqualsQuery query, int groupNo, bool invert, List<ConditionRecord> result)
        {
            result.Add(new ConditionRecord
            {
                GroupNo = groupNo,
                Name = query.TokenName,
                Integer1 = query.Value,
                Predicate1 = (invert ? FilterPredicate.Neq : FilterPredicate.Eq).ToString()
            });
        }

        private void AddQuery(StringEqualsQuery query, int groupNo, bool invert, List<ConditionRecord> result)
        {
            result.Add(new ConditionRecord
            {
                GroupNo = groupNo,
                Name = query.TokenName,
                String = query.Value,
                Predicate1 = (invert ? FilterPredicate.Neq : FilterPredicate.Eq).ToString()
            });
        }

        /// <summary>
        /// Gives the lower-bound code, which is inclusive for Both or From, with an n prefix when
        /// negated. For example, From with invert gives "ngte", and To without invert gives "gt".
        /// </summary>
        private static string LeftPredicate(RangeLimitsInclusion limits, bool invert)
        {
            bool inclusive = limits is RangeLimitsInclusion.Both or RangeLimitsInclusion.From;
            return invert ? (inclusive ? "ngte" : "ngt") : (inclusive ? "gte" : "gt");
        }

        /// <summary>
        /// The upper-bound code ignores negation: Both or To gives "lte" and anything else gives
        /// "lt", so a negated range differs from a plain one only in Predicate1.
        /// </summary>
        private static string RightPredicate(RangeLimitsInclusion limits)
        {
            return limits is RangeLimitsInclusion.Both or RangeLimitsInclusion.To ? "lte" : "lt";
        }

        /// <summary>
        /// The range overloads put From with Predicate1 in the first typed column and To with
        /// Predicate2 in the second. For example, a non-negated DateTime range with Both gives
        /// DateTime1 = From with "gte" and DateTime2 = To with "lte".
        /// </summary>
        private void AddQuery(DateTimeRangeQuery q, int groupNo, bool invert, List<ConditionRecord> result)
        {
            result.Add(new ConditionRecord
            {
                GroupNo = groupNo,
                Name = q.TokenName,
                DateTime1 = q.From,
                DateTime2 = q.To,
                Predicate1 = LeftPredicate(q.RangeLimitsInclusion, invert),
                Predicate2 = RightPredicate(q.RangeLimitsInclusion),
            });
        }

        /// <summary>
        /// Same layout, using Money1 and Money2.
        /// </summary>
        private void AddQuery(DecimalRangeQuery q, int groupNo, bool invert, List<ConditionRecord> result)
        {
            result.Add(new ConditionRecord
            {
                GroupNo = groupNo,
                Name = q.TokenName,
                Money1 = q.From,
                Money2 = q.To,
                Predicate1 = LeftPredicate(q.RangeLimitsInclusion, invert),
                Predicate2 = RightPredicate(q.RangeLimitsInclusion),
            });
        }

        /// <summary>
        /// Same layout, using Integer1 and Integer2.
        /// </summary>
        private void AddQuery(NumberRangeQuery q, int groupNo, bool invert, List<ConditionRecord> result)
        {
            result.Add(new ConditionRecord
            {
                GroupNo = groupNo,
                Name = q.TokenName,
                Integer1 = q.From,
                Integer2 = q.To,
                Predicate1 = LeftPredicate(q.RangeLimitsInclusion, invert),
                Predicate2 = RightPredicate(q.RangeLimitsInclusion),
            });
        }
    }
}
