/*
 * Holds one codec call's outcome: a status, optional marker, declared and produced sizes, output
 * bytes and error text.
 */
using System.Buffers;
using System.Buffers.Binary;

namespace TORLEVEX.Core.Format.Codec;
using static BinaryPrimitives;

/// <summary>Result of one codec call.</summary>
public sealed record Oc31Result(
    Oc31Status Status, string? Marker, int DeclaredSize, int Produced, byte[]? Data, string? Error)
{
    /// <summary>
    /// True only for the Ok status; any other status is a failure even when Data is set.
    /// </summary>
    public bool IsOk => Status == Oc31Status.Ok;
}
