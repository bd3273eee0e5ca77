namespace TORLEVEX.Core.Format.Style;

/// <summary>Decoded semantic model for one parsed style event.</summary>
public enum StyleEventKind
{
    /// <summary>
    /// FlaggedOff and FlaggedOn are kinds of their own, not flags on Off and On.
    /// </summary>
    Off, On, PolyAt, Cc, Program, ChanAt, Bend, FlaggedOff, FlaggedOn, Meta
}
