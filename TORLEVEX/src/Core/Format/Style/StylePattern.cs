/*
 * Holds one pattern's kind, length, raw body, chord type and root.
 */
using System.Buffers.Binary;

namespace TORLEVEX.Core.Format.Style;

public sealed record StylePattern(string Kind, int Length, byte[] Body, int ChordType = 0, int ChordRoot = 0);
