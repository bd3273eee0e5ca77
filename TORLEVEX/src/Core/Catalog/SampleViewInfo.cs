namespace TORLEVEX.Core.Catalog;

/// <summary>
/// A sample as the sample editor reports it: the Korg structure, read rather
/// than imitated.
///
/// Every field here either comes from a reader or is <c>null</c> when the
/// header does not hold it. Category, gain, tune and a loop on/off flag are
/// not read; <see cref="CategoryReason"/>, <see cref="LoopFlagReason"/>,
/// <see cref="GainReason"/> and <see cref="TuneReason"/> say why.
/// </summary>
public sealed record SampleViewInfo(
    int Index,
    string Name,
    string IdHex,
    SampleType Type,
    int? Rate,
    int? Bits,
    int? Channels,
    int? Frames,
    double? Seconds,
    long? StoredBytes,
    int? LoopStart,
    int? LoopEnd,
    SampleLoopKind LoopKind,
    int? RootKey,
    string PcmFile,
    int Slot,
    // Why no waveform is drawn for this sample.
    string WaveRefusal)
{
    public const string CategoryReason =
        "a sample row stores no category (only drum samples do)";

    public const string LoopFlagReason =
        "the sample table stores loop start and end, but no on/off flag";

    public const string GainReason = "not read: no verified gain field";

    public const string TuneReason = "not read: no verified tune field";

    /// <summary>
    /// Its decoder's level and first frames are not modelled, so it is
    /// valid but not faithful — and a waveform is drawn only from
    /// faithful PCM.
    /// </summary>
    public const string ApproximateReason =
        "8-bit compressed sample: the decoder is approximate (its level and " +
        "first frames are not modelled), so no waveform is drawn rather than " +
        "a wrong one";

    /// <summary>
    /// True when the audio block is compressed.
    /// </summary>
    public bool Compressed => Type == SampleType.Compressed;

    // Why a sample's header could not be read.
    public string? HeaderReason => Type switch
    {
        SampleType.Locked => "locked block: header not readable",
        SampleType.NoAudio => "no readable PCM record in this SET",
        _ => null,
    };

    /// <summary>
    /// The refusal text is supplied by the caller, because whether a waveform can be drawn is not
    /// decided from the header here.
    /// </summary>
    public static SampleViewInfo Of(SampleInfo s, string waveRefusal)
    {
        // The frame count doubles as the header flag: a negative value means no header was read,
        // so every header-derived field becomes null.
        var header = s.Frames >= 0;
        int? Hdr(int h) => header ? h : null;

        // A loop whose bounds do not fit inside the frames is reported as
        // no loop rather than guessed.
        var loopOk = header && s.LoopStart >= 0 && s.LoopEnd > s.LoopStart
                           && s.LoopEnd < s.Frames;
        // Unknown without a header, OutOfRange when the bounds do not fit. With 1000 frames, a loop of
        // 0..999 is WholeSample and 0..500 is Inside.
        var kind = !header ? SampleLoopKind.Unknown
                 : !loopOk ? SampleLoopKind.OutOfRange
                 : (s.LoopStart == 0 && s.LoopEnd == s.Frames - 1)
                     ? SampleLoopKind.WholeSample
                     : SampleLoopKind.Inside;

        // Rate and StoredBytes do not depend on the header flag. Casting RootKey to uint turns a
        // negative value into a huge one, so a single comparison rejects both negatives and keys
        // above 127.
        return new SampleViewInfo(
            Index: s.Index,
            Name: s.Name,
            IdHex: s.IdHex,
            Type: s.Type,
            Rate: s.Rate > 0 ? s.Rate : null,
            Bits: s.Bits > 0 && header ? s.Bits : null,
            Channels: header ? s.Channels : null,
            Frames: Hdr(s.Frames),
            Seconds: header && s.Rate > 0 ? s.Seconds : null,
            StoredBytes: s.Bytes > 0 ? s.Bytes : null,
            LoopStart: header ? s.LoopStart : null,
            LoopEnd: header ? s.LoopEnd : null,
            LoopKind: kind,
            RootKey: (uint)s.RootKey <= 127 ? s.RootKey : null,
            PcmFile: s.PcmFile,
            Slot: s.Slot,
            WaveRefusal: waveRefusal);
    }
}
