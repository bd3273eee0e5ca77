/*
 * Result of a set merge: a success flag, a message, counts of merged sounds, styles and
 * multisamples, and optional source-to-target sound address allocations.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using TORLEVEX.Core.Format.Graph;
using TORLEVEX.Core.Format.Sound;

namespace TORLEVEX.Core.Format.Engine;

public sealed record SetMergeReport(
    bool Success,
    string Message,
    int MergedSoundsCount,
    int MergedStylesCount,
    int DeduplicatedMultisamplesCount,
    int AppendedMultisamplesCount,
    int AppendedSamplesCount,
    IReadOnlyDictionary<SoundAddress, SoundAddress>? SoundRemapAllocations);
