/*
 * Defines a stereo probe signal with its own validity check and the result record of comparing ROM
 * captures.
 */
using System.Buffers;
using System.Numerics;

namespace TORLEVEX.Core.Sampling;

public sealed record RomProbeSignal(int Note, int Velocity, int Rate, float[] Left, float[] Right, int Onset, int HeldEnd, double NoisePeak, bool Damaged = false)
{ public void Validate() { if (Note is < 0 or > 127 || Velocity is < 1 or > 127 || Rate is < 8000 or > 192000 || Left.Length != Right.Length || Left.Length > Rate * 120L || Onset < 0 || HeldEnd <= Onset || HeldEnd > Left.Length || !double.IsFinite(NoisePeak) || NoisePeak < 0 || Left.Any(x => !float.IsFinite(x)) || Right.Any(x => !float.IsFinite(x))) throw new ArgumentException("Invalid or nonfinite ROM probe."); } }
public sealed record RomSimilarity(bool Certain, bool Equivalent, double WorstSpectrumError, double WorstLevelDb, string Reason);
