/*
 * Maps each CheckResult to an upper-case display label. Named members get fixed text, and any
 * other value falls back to its enum name upper-cased.
 */
namespace TORLEVEX.Core.Model;

public static class CheckResultExtensions
{
    public const string PassText = "PASS";
    public const string FailText = "FAIL";
    public const string NotCheckedText = "NOT CHECKED";
    public const string UnknownText = "UNKNOWN";
    public const string InfoText = "INFO";

    public static string ToDisplayText(this CheckResult result) => result switch
    {
        CheckResult.Pass => PassText,
        CheckResult.Fail => FailText,
        CheckResult.NotChecked => NotCheckedText,
        CheckResult.Unknown => UnknownText,
        CheckResult.Info => InfoText,
        _ => result.ToString().ToUpperInvariant(),
    };
}
