/*
 * Represents a sound as an MSB/LSB/program triple and checks style-track sounds against a target's
 * samples. SoundRef parses a triple from text or copies it from a track's sound selection.
 * StyleTracks names track ordinals and gives the byte offsets of the three values inside a track
 * record. TryGetRamIds decodes a sound block and collects its RAM sample ids, and RamWarnings
 * compares those ids with the target RAM.KMP tables to build localized warnings. RemapPair links a
 * source sound to a replacement, with a flag to enable or disable it.
 */
using TORLEVEX.Core.Format.Korf;
using TORLEVEX.Core.Format.Sound;
using TORLEVEX.Core.Format.Style;
using TORLEVEX.Core.Localization;
using System.Globalization;

namespace TORLEVEX.Core.Editing;

/// <summary>
/// Ses = MSB/LSB/PROGRAM üçlüsü (3 bayt).
/// </summary>
public readonly record struct SoundRef(byte Msb, byte Lsb, byte Program)
{
    public bool IsUser => Lsb >= 0x40; // banks 0x40+ are user defined
    public bool IsDrum => Msb == 120;  // bank 120 = drums
    public override string ToString() => $"{Msb}/{Lsb}/{Program}";

    /// <summary>«121/64/0», «121-64-0», «121 64 0»</summary>
    public static bool TryParse(string? text, out SoundRef value)
    {
        value = default;
        if (string.IsNullOrWhiteSpace(text)) return false;
        // Empty entries are dropped, so repeated or mixed separators such as "121 / 64  0" still
        // give exactly three parts.
        string[] parts = text.Split(new[] { '/', '.', '-', ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
        // NumberStyles.None rejects signs and surrounding whitespace, so "+5" fails while
        // "121/64/0" gives m=121, l=64, p=0.
        if (parts.Length != 3 || !byte.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out byte m)
            || !byte.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out byte l)
            || !byte.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out byte p)) return false;
        // A byte accepts up to 255, so "200/0/0" parses but is rejected here.
        if (m > 127 || l > 127 || p > 127) return false; // MIDI değerleri 0-127
        value = new SoundRef(m, l, p);
        return true;
    }

    public static SoundRef From(TrackSoundSelection s) => new(s.Msb, s.Lsb, s.Program);
}

/// <summary>
/// Style trackleri: track adları, MSB/LSB/PROGRAM bayt konumları ve ses bloklarının
/// sample bağımlılıkları.
/// </summary>
public static class StyleTracks
{
    /// <summary>track adı; bilinen adlardan sonrakiler STSx.y</summary>
    public static string TrackName(int ordinal) => ordinal < StyleSettingsReader.StyleTrackNames.Count
        ? StyleSettingsReader.StyleTrackNames[ordinal]
        : $"STS{(ordinal - StyleSettingsReader.StyleTrackNames.Count) / 4 + 1}.{(ordinal - StyleSettingsReader.StyleTrackNames.Count) % 4 + 1}";

    /// <summary>MSB mutlak offset (track kaydı +3)</summary>
    public static int MsbOffset(TrackSoundSelection s) => s.Offset + 3;
    public static int LsbOffset(TrackSoundSelection s) => s.Offset + 4;
    /// <summary>
    /// LSB sits at +4 and program at +6, so the byte at +5 is not part of the triple.
    /// </summary>
    public static int ProgramOffset(TrackSoundSelection s) => s.Offset + 6;

    /// <summary>
    /// ses bloğunun kullandığı RAM sample id'leri: (multisample, drum sample).
    /// </summary>
    public static bool TryGetRamIds(KorfItem program, bool drumKit,
        out IReadOnlyCollection<string> multisampleIds, out IReadOnlyCollection<string> drumSampleIds)
    {
        // Both outputs are set to empty collections first, so every early false return still
        // leaves them non-null.
        multisampleIds = Array.Empty<string>();
        drumSampleIds = Array.Empty<string>();
        byte[] bytes;
        try { bytes = program.Decode(); }
        catch (InvalidDataException) { return false; }
        // This check runs after decoding, so a block that fails to decode returns false before its
        // type is checked.
        if (PcgProgramFormats.IsForeign(program.BlockType)) return false; // başkasının ses bloğu: layout doğrulanamaz
        if (drumKit)
        {
            if (!PcgProgramFormats.TryReadDrumKit(program.BlockType, bytes, out var drum)) return false;
            // Only RAM layers count, and the HashSet removes duplicate ids, so two layers sharing
            // one sample need it once.
            drumSampleIds = drum.Where(l => l.IsRam).Select(l => l.IdHex).ToHashSet();
            return true;
        }
        if (PcgProgramFormats.TryReadMelodic(program.BlockType, bytes, out var oscs))
        {
            multisampleIds = oscs.Where(l => l.IsRam).Select(l => l.IdHex).ToHashSet();
            return true;
        }
        return false;
    }

    /// <summary>
    /// ses bloğunun sample id'lerini hedef RAM.KMP multisample/drum tablolarıyla doğrular.
    /// </summary>
    public static List<string> RamWarnings(KorfItem program, bool drumKit, KmpMultisampleTable? targetKmp,
        bool targetIsPa800 = true)
    {
        List<string> warnings = new();
        // A protected block gets only this warning; its type and samples are not examined.
        if (KorgPcmDecoder.IsEncrypted(program))
        {
            warnings.Add(Loc.T("ses bloğu korumalı; sample bağımlılıkları doğrulanamadı, blok aynen kopyalanır"));
            return warnings;
        }
        // A foreign block and an unusual Pa800 type are exclusive warnings; when targetIsPa800 is
        // false, only foreign blocks are flagged.
        if (PcgProgramFormats.IsForeign(program.BlockType))
            warnings.Add(Loc.T("ses formatı {0} başka bir modelden: Pa800'de 'Remap' gösterip sessiz kalabilir", program.BlockTypeHex));
        else if (targetIsPa800 && program.BlockType != SetLayoutRules.Pa800ProgramType)
            warnings.Add(Loc.T("ses blok tipi {0} (Pa800'ün olağan tipi 10010038 değil)", program.BlockTypeHex));
        if (!TryGetRamIds(program, drumKit, out var need, out var needDs))
        {
            warnings.Add(Loc.T("sesin sample bağımlılıkları okunamadı"));
            return warnings;
        }
        if (need.Count == 0 && needDs.Count == 0) return warnings; // internal sample kullanıyor
        // With no target table both sets are empty, so every RAM id the sound needs counts as
        // missing.
        HashSet<string> haveMs = targetKmp == null ? new()
            : targetKmp.Multisamples.Select(m => m.IdHex).ToHashSet();
        HashSet<string> haveDs = targetKmp == null ? new()
            : targetKmp.DrumSamples.Select(m => m.IdHex).ToHashSet();
        // Example: three needed multisamples with one present, plus two needed drum samples with
        // none present, gives 2 + 2 = 4 missing.
        int missing = need.Count(id => !haveMs.Contains(id)) + needDs.Count(id => !haveDs.Contains(id));
        if (missing > 0) warnings.Add(Loc.T("hedef RAM.KMP'de {0} sample eksik (bu sürüm sample aktarmıyor; ses eksik çalabilir)", missing));
        return warnings;
    }
}

/// <summary>ses eşleme çifti: From → To; On ile etkin ya da pasif.</summary>
public sealed record RemapPair(SoundRef From, SoundRef To, bool On = true);
