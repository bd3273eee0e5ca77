/*
 * Tallies quality flags for one capture run from each take's analysis, keyed by take id. Every
 * count re-scans the stored analyses on each read, and Summary combines the counts, asking for a
 * rerecord when any take is clipped or missing a channel.
 */
using TORLEVEX.Core.Sampling;
using System.Collections.Generic;
using System.Linq;

namespace TORLEVEX.App.Sampling;

/// <summary>
/// Quality summary for one capture run, counted from each take's <see cref="AudioAnalysis"/>.
/// </summary>
public sealed class CaptureQuality
{
    readonly Dictionary<string, AudioAnalysis> _takes = [];

    public void Clear() => _takes.Clear();
    /// <summary>
    /// A second receipt for the same take id overwrites the first, so Total counts distinct takes,
    /// not Add calls.
    /// </summary>
    public void Add(TakeReceipt receipt) => _takes[receipt.Take.Id] = receipt.Analysis;

    public int Total => _takes.Count;
    public int Clipped => _takes.Values.Count(a => a.ClippedSamples > 0);
    public int Silent => _takes.Values.Count(a => a.Silent);
    public int MissingChannel => _takes.Values.Count(a => a.MissingChannel);
    public int ReleaseCapped => _takes.Values.Count(a => a.ReleaseCapped);

    /// <summary>
    /// One take flagged both clipped and missing-channel adds 2 to this sum, but any nonzero sum
    /// selects the same rerecord message.
    /// </summary>
    public string Summary => Total is 0
        ? "No takes checked in this run."
        : $"{Total} takes checked · {Clipped} clipped · {Silent} silent · {MissingChannel} missing channel · {ReleaseCapped} release warnings. "
          + (Clipped + MissingChannel > 0
              ? "Clipped/missing-channel takes must be rerecorded before registration."
              : "Listen to confirm the sound and its attack/release.");
}
