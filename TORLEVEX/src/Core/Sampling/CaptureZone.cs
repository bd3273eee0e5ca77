using System.Text.Json.Serialization;

namespace TORLEVEX.Core.Sampling;

/// <summary>
/// One point of a zone's optional gain curve.
/// </summary>
public sealed record VelocityGainPoint(int Velocity, double Gain);

/// <summary>
/// プリセットの元となった capture Zone と、その Zone ごとの WAV に含まれる
/// ルート / Velocity 層の定義。
/// </summary>
public sealed record CaptureZone(
    int LowKey,
    int HighKey,
    int LowVelocity,
    int HighVelocity,
    int[] Roots,
    int[] Velocities)
{
    /// <summary>
    /// A null curve is omitted when writing; JSON lacking it reads back as null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public VelocityGainPoint[]? GainCurve { get; init; }
}

/// <summary>Instrument Meta 由来の capture Zone 定義を保持する外部契約</summary>
public sealed record PresetCaptureZones(
    string PresetId,
    string Evidence,
    CaptureZone[] Zones);
