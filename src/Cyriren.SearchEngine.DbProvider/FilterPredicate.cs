/*
 * Declares an internal enum of fourteen filter predicate values, visible only within this
 * assembly.
 */
namespace Cyriren.SearchEngine.DbProvider;

internal enum FilterPredicate { Cnts, NCnt, Eq, Neq, Lt, Lte, Gt, Gte, Ht, Nht, Hts, Nhts, Null, Nnul }
