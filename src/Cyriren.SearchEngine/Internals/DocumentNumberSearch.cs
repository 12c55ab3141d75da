/*
 * Extracts search lexemes for document-number-like tokens such as "A-12/3.4" from free text, and
 * matches a query pattern against them. Extract finds runs of letters and digits joined by single
 * '-', '.' or '/' separators. It keeps runs that contain a digit and do not touch '@' or follow
 * "://", then adds the whole run plus its slash segments and their dot and dash parts. Add
 * lowercases each part, maps Unicode dashes to '-', prefixes it, drops duplicates and charges it
 * against a shared memory budget.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyriren.SearchEngine.Internals;

internal static class DocumentNumberSearch
{
    internal const string Prefix = "__docnum__";
    internal const int MaxPartLength = 512;
    private static bool Digit(char c) => c is >= '0' and <= '9';
    private static bool Word(char c) => char.IsLetter(c) || Digit(c);

    private static char Normalize(char c) =>
        c is '‐' or '‑' or '‒' or '–' or '—' or '−' ? '-' : char.ToLowerInvariant(c);

    private static bool Separator(char c)
    {
        var normalized = Normalize(c);
        return normalized is '-' or '.' or '/';
    }

    internal static string[] Extract(string text, long maxEstimatedBytes = 32L * 1024 * 1024)
    {
        if (string.IsNullOrEmpty(text))
            return [];

        HashSet<string>? result = null;
        var index = 0;
        while (index < text.Length)
        {
            if (!Word(text[index]))
            {
                index++;
                continue;
            }

            var start = index;
            var hasDigit = false;
            var separatedWords = false;
            while (index < text.Length)
            {
                if (Word(text[index]))
                {
                    hasDigit |= Digit(text[index]);
                    index++;
                    continue;
                }

                // A separator continues the run only when a word character follows it, so "12."
                // ends before the dot and "1--2" breaks at the first dash.
                if (!Separator(text[index]) || index + 1 >= text.Length || !Word(text[index + 1]))
                    break;

                separatedWords = true;
                index++;
            }

            if (!hasDigit) continue;
            // Exclude URLs and emails.
            if (!separatedWords || start > 0 && text[start - 1] == '@' || index < text.Length && text[index] == '@' ||
                start >= 3 && text.AsSpan(start - 3, 3).SequenceEqual("://".AsSpan())) continue;
            result ??= new HashSet<string>(StringComparer.Ordinal);

            // For "A-12/3.4" this adds a-12/3.4, then segment a-12 with its parts a and 12, then
            // segment 3.4 with its parts 3 and 4, each prefixed.
            Add(result, text.AsSpan(start, index - start), ref maxEstimatedBytes);
            var segmentStart = start;
            for (var position = start; position <= index; position++)
            {
                if (position != index && text[position] != '/') continue;
                var segment = text.AsSpan(segmentStart, position - segmentStart);
                Add(result, segment, ref maxEstimatedBytes);
                Split(result, segment, '.', ref maxEstimatedBytes);
                Split(result, segment, '-', ref maxEstimatedBytes);
                // The '\0' case splits on '.' and '-' at once, so "1.2-3" also yields 2 on its
                // own.
                Split(result, segment, '\0', ref maxEstimatedBytes);
                segmentStart = position + 1;
            }
        }

        return result?.ToArray() ?? [];
    }

    /// <summary>
    /// The number-search lexeme of a contains-text pattern that is one document-number-like word, else null.
    /// </summary>
    internal static string? QueryLexeme(string? pattern)
    {
        // A pattern qualifies only when Extract yields its whole normalized text. So "A-12" gives
        // __docnum__a-12, while "A-12 B" or "12" gives null.
        var value = pattern?.Trim();
        if (string.IsNullOrEmpty(value) || value.Length > MaxPartLength)
            return null;
        var lexeme = Prefix + new string(value.Select(Normalize).ToArray());
        return Extract(value).Contains(lexeme) ? lexeme : null;
    }

    private static void Split(HashSet<string> result, ReadOnlySpan<char> value, char separator, ref long budget)
    {
        var partStart = 0;
        for (var index = 0; index <= value.Length; index++)
        {
            if (index != value.Length && (separator != '\0' ? Normalize(value[index]) != separator :
                Normalize(value[index]) is not ('-' or '.'))) continue;

            Add(result, value.Slice(partStart, index - partStart), ref budget);
            partStart = index + 1;
        }
    }

    private static void Add(HashSet<string> result, ReadOnlySpan<char> value, ref long budget)
    {
        if (value.IsEmpty || value.Length > MaxPartLength) return;
        Span<char> lexeme = stackalloc char[Prefix.Length + value.Length];
        Prefix.AsSpan().CopyTo(lexeme);
        for (var i = 0; i < value.Length; i++) lexeme[Prefix.Length + i] = Normalize(value[i]);
        // The span lookup checks for duplicates without allocating a string; only new lexemes
        // become strings.
        var lookup = result.GetAlternateLookup<ReadOnlySpan<char>>();
        if (lookup.Contains(lexeme)) return;
        // Cost is a fixed 64 bytes plus two per char, e.g. 92 for the 14-char __docnum__a-12. The
        // budget is passed by ref and shrinks across the whole Extract call.
        var lexemeCost = 64L + lexeme.Length * 2L;
        if (lexemeCost > budget) throw new NumberSearchCapacityException();
        budget -= lexemeCost;
        lookup.Add(lexeme);
    }
}

internal sealed class NumberSearchCapacityException : InvalidOperationException
{
    public NumberSearchCapacityException() : base("Document-number lexemes exceed their memory budget.")
    {
    }
}
