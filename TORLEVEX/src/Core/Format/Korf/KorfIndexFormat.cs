/*
 * Labels for KORF index layouts; Unknown covers any other layout.
 */
namespace TORLEVEX.Core.Format.Korf;

public enum KorfIndexFormat
{
    Fixed24,
    Tlv,
    TlvCompact,
    Unknown
}
