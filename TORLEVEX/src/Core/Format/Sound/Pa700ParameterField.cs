/*
 * Holds one named parameter's offset, width, allowed value range and signedness within a section.
 */
namespace TORLEVEX.Core.Format.Sound
{
    public sealed record Pa700ParameterField(
        string Id,
        string Section,
        string Name,
        int Offset,
        int Width,
        int Minimum,
        int Maximum,
        bool Signed = false);
}
