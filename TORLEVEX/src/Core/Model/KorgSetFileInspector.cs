/*
 * Defines the check classes and results used when inspecting a SET file. It also holds fixed
 * strings for the overall verdict, the scope note and the inspector version, plus a byte-size
 * limit.
 */
using System.Diagnostics.CodeAnalysis;
using TORLEVEX.Core.Format;
using TORLEVEX.Core.Format.Codec;
using TORLEVEX.Core.SetAnalysis;

namespace TORLEVEX.Core.Model;

public enum CheckClass { Mandatory, Info }
public enum CheckResult { Pass, Fail, NotChecked, Unknown, Info }

/// <summary>Inspector version and scope wording; no catalogued external files required.</summary>
public static class OverallStatus
{
    public const string MatchesObservedStructure
        = "MATCHES OBSERVED STRUCTURE";

    public const string DoesNotMatchObservedStructure
        = "DOES NOT MATCH OBSERVED STRUCTURE";

    public const string Incomplete
        = "INCOMPLETE";

    public const string ScopeNote
        = "Compared with a structure observed in 20 files from 2 sets of unknown model; " +
            "this is not an official specification and not a validity check.";

    public const string InspectorVersion
        = "0.1";

    /// <summary>
    /// The 64L literal makes the product long: 64 × 1024 × 1024 = 67,108,864 bytes.
    /// </summary>
    public const long MaxInspectBytes
        = 64L * 1024 * 1024;
}
