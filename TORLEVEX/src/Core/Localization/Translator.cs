/*
 * Translates English text into Turkish, German or Bulgarian using the rows of
 * TranslationData.Entries, building one lookup table per language on first use and memoising
 * finished results per language and text. Translate and Has both run Core, which keeps the
 * surrounding whitespace and tries an exact entry first, then a template whose {n} holes are
 * matched as regex groups, then splits the text by newlines or sentence breaks and recurses into
 * each piece. The text captured by each hole is itself translated the same way, with recursion
 * depth capped by MaxDepth.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace TORLEVEX.Core.Localization;

internal static class Translator
{
    /// <summary>
    /// Prefix is the literal text before the first hole and picks the bucket; Literal counts every
    /// character outside holes and ranks competing matches.
    /// </summary>
    private sealed record Template(string Prefix, Regex Pattern, string Output, int Literal);
    private sealed class Table
    {
        public readonly Dictionary<string, string> Exact = new(StringComparer.Ordinal);
        public readonly Dictionary<string, List<Template>> ByPrefix = new(StringComparer.Ordinal);
        public readonly List<Template> Short = new();
    }

    private static readonly ConcurrentDictionary<string, Table> Tables = new();
    private static readonly ConcurrentDictionary<string, string> Memo = new();
    /// <summary>
    /// Splits only at a single space that follows ., ! or ? and precedes a capital, an opening
    /// parenthesis or a quote; the lookarounds keep the punctuation in the pieces, so only the
    /// space is dropped.
    /// </summary>
    private static readonly Regex Sentences = new(@"(?<=[.!?]) (?=[A-Z(""'])", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex Hole = new(@"\{(\d+)\}", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Templates whose leading literal has at least five characters are bucketed by those
    /// characters, and the rest go to Short, which is tried for every text.
    /// </summary>
    private const int PrefixKey = 5;
    private const int MaxDepth = 3;
    private const int MemoLimit = 20000;

    public static string Translate(string lang, string text)
    {
        var key = lang + "\u0001" + text;
        if (Memo.TryGetValue(key, out var cached)) return cached;
        var result = Core(Get(lang), text, 0);
        // The whole memo is dropped at once instead of evicting entries, and the check runs before
        // the insert, so the count can pass the limit slightly.
        if (Memo.Count > MemoLimit) Memo.Clear();
        Memo[key] = result;
        return result;
    }

    /// <summary>
    /// The exact-entry check also catches entries whose translation equals the English text; this
    /// path skips the memo.
    /// </summary>
    public static bool Has(string lang, string en)
        => Core(Get(lang), en, 0) != en || Get(lang).Exact.ContainsKey(en);

    // Exact wins, then templates, then split into lines or sentences.
    private static string Core(Table t, string text, int depth)
    {
        if (text.Length == 0) return text;
        var core = text.Trim();
        if (core.Length == 0) return text;
        // For "  Save\n", the two leading spaces, the translation of "Save" and the trailing "\n"
        // are joined back together.
        if (core.Length != text.Length)
            return text[..(text.Length - text.TrimStart().Length)]
                 + Core(t, core, depth)
                 + text[text.TrimEnd().Length..];

        if (t.Exact.TryGetValue(text, out var hit)) return hit;
        if (depth <= MaxDepth && MatchTemplate(t, text, depth) is { } filled) return filled;
        // Past the depth cap, no splitting is tried either, which ends the recursion.
        if (depth > MaxDepth) return text;

        if (text.Contains('\n')) return Pieces(t, text.Split('\n'), "\n", depth);

        var parts = Sentences.Split(text);
        return parts.Length <= 1 ? text : Pieces(t, parts, " ", depth);
    }

    // Tightest literal wins, so a more specific stem is never masked by a
    // broader holed one the parameterised list happens to store first.
    private static string? MatchTemplate(Table t, string text, int depth)
    {
        IEnumerable<Template> candidates = t.Short;
        if (text.Length >= PrefixKey
            && t.ByPrefix.TryGetValue(text[..PrefixKey], out var bucket))
            candidates = bucket.Concat(t.Short);

        Template? best = null;
        Match? bestMatch = null;
        foreach (var candidate in candidates)
        {
            // Each list is sorted by Literal in descending order, so after a match, weaker
            // candidates skip their regex. Ties keep the earlier one, but a Short template can
            // still beat a bucket match.
            if (best is not null && candidate.Literal <= best.Literal) continue;
            var match = candidate.Pattern.Match(text);
            if (!match.Success) continue;
            best = candidate;
            bestMatch = match;
        }
        if (best is null || bestMatch is null) return null;

        return Hole.Replace(best.Output, h =>
        {
            var group = bestMatch.Groups["h" + h.Groups[1].Value];
            // A hole number in the output that has no matching group in the English pattern is
            // left as literal {n}.
            return group.Success ? Core(t, group.Value, depth + 1) : h.Value;
        });
    }

    private static string Pieces(Table t, string[] parts, string separator, int depth)
    {
        var changed = false;
        var outs = new string[parts.Length];
        for (var i = 0; i < parts.Length; i++)
        {
            outs[i] = Core(t, parts[i], depth + 1);
            if (!string.Equals(outs[i], parts[i], StringComparison.Ordinal)) changed = true;
        }
        // If no piece changed, the original parts are joined again, which rebuilds the input text.
        return changed ? string.Join(separator, outs) : string.Join(separator, parts);
    }

    // Text in a language without a column stays English.
    private static Table Get(string lang)
        => Tables.GetOrAdd(lang, static l =>
        {
            // Column 0 of each row is English, so an unknown language gets an empty table.
            var col = l switch { "tr" => 1, "de" => 2, "bg" => 3, _ => -1 };
            var t = new Table();
            if (col < 0) return t;
            foreach (var row in TranslationData.Entries)
            {
                var en = row[0];
                var to = row.Length > col ? row[col] : "";
                // Rows with no English text, or no translation in this column, are skipped.
                if (en.Length == 0 || to.Length == 0) continue;
                if (!Hole.IsMatch(en))
                {
                    // If an English text appears twice, the later row overwrites the earlier one.
                    t.Exact[en] = to;
                    continue;
                }
                var template = Compile(en, to);
                if (template.Prefix.Length >= PrefixKey)
                {
                    var key = template.Prefix[..PrefixKey];
                    if (!t.ByPrefix.TryGetValue(key, out var bucket))
                        t.ByPrefix[key] = bucket = new();
                    bucket.Add(template);
                }
                else
                {
                    t.Short.Add(template);
                }
            }
            foreach (var bucket in t.ByPrefix.Values)
                bucket.Sort((a, b) => b.Literal.CompareTo(a.Literal));
            t.Short.Sort((a, b) => b.Literal.CompareTo(a.Literal));
            return t;
        });

    private static Template Compile(string en, string to)
    {
        var sb = new StringBuilder("^");
        var pos = 0;
        var literal = 0;
        var prefix = "";
        var first = true;
        foreach (Match hole in Hole.Matches(en))
        {
            var lit = en[pos..hole.Index];
            literal += lit.Length;
            if (first)
            {
                prefix = lit;
                first = false;
            }
            sb.Append(Regex.Escape(lit))
              .Append("(?<h").Append(hole.Groups[1].Value).Append(">.+?)");
            pos = hole.Index + hole.Length;
        }
        var tail = en[pos..];
        literal += tail.Length;
        sb.Append(Regex.Escape(tail)).Append('$');
        return new(prefix,
                   new(sb.ToString(), RegexOptions.Compiled | RegexOptions.Singleline
                                    | RegexOptions.CultureInvariant),
                   to,
                   literal);
    }
}
