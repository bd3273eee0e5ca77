/*
 * Declares one enum of evidence levels, Verified through Unresolved.
 */
namespace TORLEVEX.Core.Format;

public enum EvidenceLevel { Verified, Observed, Hypothesis, Unknown, Unresolved }
