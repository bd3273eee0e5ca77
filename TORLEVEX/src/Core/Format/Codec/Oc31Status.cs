/*
 * Status codes: Ok, or one named reason an OC3x check failed.
 */
using System.Diagnostics.CodeAnalysis;

namespace TORLEVEX.Core.Format.Codec;

public enum Oc31Status
{
    Ok,
    NotOc3x,
    Malformed,
    SizeMismatch,
    ChecksumMismatch,
}
