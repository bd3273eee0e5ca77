/*
 * Loads two embedded JSON tables, one of drum entries and one of ROM entries, each keyed by a
 * version and source number, and answers lookups against them. Each table is parsed on the first
 * Find call through a Lazy dictionary, so later calls reuse it. Every row is checked while
 * loading, and a bad range, names that differ after normalizing, or a repeated key throws
 * InvalidDataException out of that Find call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace TORLEVEX.Core.Format.Sound
{
    public static class Pa700NamedDrumReferences
    {
        /// <summary>
        /// Returns null when no row has this version and source pair.
        /// </summary>
        public static Entry? Find(int version, int source)
            => Entries.Value.GetValueOrDefault((version, source));

        private static readonly Lazy<Dictionary<(int,int), Entry>> Entries = new(() =>
        {
            using var stream = typeof(Pa700NamedDrumReferences).Assembly.GetManifestResourceStream(
                "TORLEVEX.Core.Format.Sound.Pa700NamedDrumReferences.json")!;
            var document = JsonSerializer.Deserialize<Document>(stream)!;
            var result = new Dictionary<(int,int), Entry>();
            foreach (var entry in document.Rows)
            {
                // Rows must have version 12 to 14 and a target from 0 to 1658; a failed TryAdd
                // means two rows share a key.
                if (entry.Version is < 12 or > 14 || entry.Source < 0 ||
                    entry.Target is < 0 or > 1658 || Normalize(entry.SourceName) != Normalize(entry.TargetName) ||
                    !result.TryAdd((entry.Version, entry.Source), entry))
                    throw new InvalidDataException("Invalid or ambiguous drum-source correspondence.");
            }
            return result;
        });

        /// <summary>
        /// Drops whitespace and underscores, then uppercases, so "Kick_1 a" and "KICK1A" count as
        /// the same name.
        /// </summary>
        internal static string Normalize(string value)
            => string.Concat(value.Where(c => !char.IsWhiteSpace(c) && c != '_')).ToUpperInvariant();

        public sealed record Entry(
            int Version,
            int Source,
            int Target,
            string SourceName,
            string TargetName,
            string SourceCatalog);

        private sealed record Document(
            Entry[] Rows);
    }

    public static class Pa700NamedRomReferences
    {


        static string Normalize(string value)
            => new string(value.Where(c => !char.IsWhiteSpace(c) && c != '_').ToArray())
                .ToUpperInvariant();

        public static Entry? Find(int version, int source)
            => Entries.Value.GetValueOrDefault((version, source));

        static readonly Lazy<Dictionary<(int, int), Entry>> Entries = new(() =>
        {
            using var stream = typeof(Pa700NamedRomReferences).Assembly.GetManifestResourceStream(
                "TORLEVEX.Core.Format.Sound.Pa700NamedRomReferences.json")!;
            // A null deserialization result throws here instead of failing later in the loop.
            var doc = JsonSerializer.Deserialize<Document>(stream) ?? throw new InvalidDataException("Missing source correspondence data.");
            var result = new Dictionary<(int, int), Entry>();
            foreach (var entry in doc.Rows)
            {
                // Version 19 is also allowed here, and targets run only up to 819.
                if (entry.Version is not (>= 12 and <= 14 or 19) ||
                    entry.Source < 0 || entry.Target is < 0 or > 819 || Normalize(entry.SourceName) != Normalize(entry.TargetName) ||
                    !result.TryAdd((entry.Version, entry.Source), entry))
                    throw new InvalidDataException("Invalid or ambiguous named ROM reference.");
            }
            return result;
        });

        public sealed record Entry(
            int Version,
            int Source,
            int Target,
            string SourceName,
            string TargetName,
            string SourceCatalog);

        sealed record Document(
            string Policy,
            Entry[] Rows);
    }
}
