/*
 * Declares log severity levels and the possible outcomes of a flush.
 */
namespace TORLEVEX.Core.Diagnostics;

public enum LogLevel { Info, Warning, Error }
public enum FlushOutcome { Completed, CompletedWithFailures, TimedOut, Indeterminate }
