/*
 * Maps a CheckClass to its upper-case display label: fixed text for Mandatory and Info, and the
 * enum name upper-cased for anything else.
 */
namespace TORLEVEX.Core.Model;

public static class CheckClassExtensions
{
    public const string MandatoryText = "MANDATORY";
    public const string InfoText = "INFO";

    public static string ToDisplayText(this CheckClass cls) => cls switch
    {
        CheckClass.Mandatory => MandatoryText,
        CheckClass.Info => InfoText,
        _ => cls.ToString().ToUpperInvariant()
    };
}
