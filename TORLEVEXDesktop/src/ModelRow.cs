/*
 * One row in the per-model memory table, with its verdict tone and percent.
 */
namespace TORLEVEX.Desktop;

public sealed record ModelRow(string Model, string Ram, string Verdict, string Tone, double Percent);
