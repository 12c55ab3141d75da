/*
 * Holds one flat search condition as a mutable record, and each property's PgName attribute gives
 * it a PostgreSQL field name equal to the property name. Paired columns hold either a single value
 * or the two bounds of a range, and each bound has its own predicate code.
 */
using NpgsqlTypes;
using System;

namespace Cyriren.SearchEngine.PostgreSql
{
    internal record ConditionRecord
    {
        /// <summary>
        /// Records share this number when they come from the same member of a top-level AND, and
        /// that includes every alternative of an OR.
        /// </summary>
        [PgName(nameof(GroupNo))]
        public int GroupNo { get; set; }

        [PgName(nameof(TokenId))]
        public int? TokenId { get; set; }

        [PgName(nameof(ValueId))]
        public long? ValueId { get; set; }

        [PgName(nameof(Guid))]
        public Guid? Guid { get; set; }

        [PgName(nameof(Name))]
        public string Name { get; set; }

        [PgName(nameof(Text))]
        public string Text { get; set; }

        [PgName(nameof(String))]
        public string String { get; set; }

        [PgName(nameof(Integer1))]
        public long? Integer1 { get; set; }

        [PgName(nameof(Integer2))]
        public long? Integer2 { get; set; }

        [PgName(nameof(Money1))]
        public decimal? Money1 { get; set; }

        [PgName(nameof(Money2))]
        public decimal? Money2 { get; set; }

        [PgName(nameof(DateTime1))]
        public DateTime? DateTime1 { get; set; }

        [PgName(nameof(DateTime2))]
        public DateTime? DateTime2 { get; set; }

        [PgName(nameof(Predicate1))]
        public string Predicate1 { get; set; }

        [PgName(nameof(Predicate2))]
        public string Predicate2 { get; set; }
    }
}
