using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using TORLEVEX.Core.Format.Sound;

namespace TORLEVEX.Core.Format.Engine;

/// <summary>
/// Represents a fully resolved sound bank address with MSB, LSB, and Program Change.
/// </summary>
public readonly record struct SoundAddress(int Msb, int Lsb, int Program)
{
    /// <summary>Returns true if this address belongs to the User Bank (MSB 120/121, LSB 64..72).</summary>
    public bool IsUserBank => (Msb == 120 || Msb == 121) && Lsb >= 64 && Lsb <= 72;

    /// <summary>Returns the target file name based on the user bank coordinates.</summary>
    public string FileTarget
    {
        get
        {
            // Addresses outside the user bank have no target file and yield an empty string.
            if (!IsUserBank) return "";
            // LSB 64..72 gives numbers 01..09; e.g. MSB 121 with LSB 65 gives USER02.PCG.
            if (Msb == 121) return $"USER{(Lsb - 63):D2}.PCG";
            // For MSB 120, LSB 64 has no number suffix, while LSB 65 gives USERDK02.PCG.
            return Lsb == 64 ? "USERDK.PCG" : $"USERDK{(Lsb - 63):D2}.PCG";
        }
    }
}

/// <summary>
/// Holds the complete set of mapping changes to apply to a target .ASET container.
/// </summary>
public sealed class RemapPlan
{
    /// <summary>Map from source sound address to target sound address.</summary>
    public Dictionary<SoundAddress, SoundAddress> SoundMap { get; } = new();

    /// <summary>Map from source multisample hex ID string to its workstation binary signature.</summary>
    public Dictionary<string, byte[]> MultisampleMap { get; } = new(System.StringComparer.OrdinalIgnoreCase);

    /// <summary>Map from source drum sample index (ushort) to target index.</summary>
    public Dictionary<ushort, ushort> DrumSampleIndexMap { get; } = new();

    /// <summary>Map from source drum sample hex ID string to its target 8-byte ID.</summary>
    public Dictionary<string, byte[]> DrumSampleIdMap { get; } = new(System.StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A later remap for the same source address replaces the earlier one.
    /// </summary>
    public void AddSoundRemap(SoundAddress from, SoundAddress to) => SoundMap[from] = to;
    public void AddMultisampleRemap(ReadOnlySpan<byte> fromId, ReadOnlySpan<byte> toId) => MultisampleMap[Convert.ToHexString(fromId)] = toId.ToArray();
    public void AddDrumSampleRemap(ushort fromIdx, ushort toIdx, ReadOnlySpan<byte> fromId, ReadOnlySpan<byte> toId)
    {
        DrumSampleIndexMap[fromIdx] = toIdx;
        // The index mapping is always recorded, but the ID mapping only when both IDs are
        // non-empty.
        if (!fromId.IsEmpty && !toId.IsEmpty)
            DrumSampleIdMap[Convert.ToHexString(fromId)] = toId.ToArray();
    }
}

/// <summary>
/// Binary patching core that rewires Settings, program and drum kit payload references in-place.
/// </summary>
public static class RemapEngine
{
    /// <summary>
    /// Remaps sound references inside the Settings block.
    /// Each 14-byte entry after the 34-byte header holds MSB at +0, LSB at +1 and Program at +2, which are remapped in-place.
    /// </summary>
    public static bool RemapStyleSettings(byte[] settingsDecoded, IReadOnlyDictionary<SoundAddress, SoundAddress> soundMap)
    {
        ArgumentNullException.ThrowIfNull(settingsDecoded);
        ArgumentNullException.ThrowIfNull(soundMap);

        // 146 bytes is the 34-byte header plus eight 14-byte entries; anything shorter is left
        // untouched.
        if (soundMap.Count == 0 || settingsDecoded.Length < 146) return false;
        bool changed = false;

        // Trailing bytes short of a full entry are ignored; e.g. 150 bytes gives 8 entries with 2
        // bytes left over.
        int trackCount = (settingsDecoded.Length - 34) / 14;
        for (int i = 0; i < trackCount; i++)
        {
            int offset = 34 + i * 14;
            
            // Read MSB, LSB, Prog at +0, +1, +2.
            int msb = settingsDecoded[offset];
            int lsb = settingsDecoded[offset + 1];
            int prog = settingsDecoded[offset + 2];

            var originalAddr = new SoundAddress(msb, lsb, prog);
            // Each entry is looked up once by its original value, so chained mappings such as A→B
            // and B→C don't cascade in one call.
            if (soundMap.TryGetValue(originalAddr, out var newAddr))
            {
                settingsDecoded[offset] = (byte)newAddr.Msb;
                settingsDecoded[offset + 1] = (byte)newAddr.Lsb;
                settingsDecoded[offset + 2] = (byte)newAddr.Program;
                changed = true;
            }
        }

        return changed;
    }

    /// <summary>
    /// Remaps the 8-byte multisample signatures of both layers of each program record (first at +186, stride 179, layers 12 bytes apart).
    /// </summary>
    public static bool RemapMelodicProgram(byte[] programDecoded, IReadOnlyDictionary<string, byte[]> msMap)
    {
        ArgumentNullException.ThrowIfNull(programDecoded);
        ArgumentNullException.ThrowIfNull(msMap);

        if (msMap.Count == 0) return false;
        // Only the record count is taken from the layout; if it can't be read, nothing is changed.
        if (!PcgProgramLayout.TryRead(programDecoded, out int primaryCount, out _)) return false;

        bool changed = false;

        for (int i = 0; i < primaryCount; i++)
        {
            for (int layer = 0; layer < 2; layer++)
            {
                // E.g. record 1, layer 1 sits at 186 + 179 + 12 = 377.
                int absoluteOffset = PcgProgramLayout.HeaderLength + (PcgProgramLayout.OscillatorLength * i) + (PcgProgramLayout.LayerLength * layer);

                string currentId = Convert.ToHexString(programDecoded.AsSpan(absoluteOffset, 8));

                if (msMap.TryGetValue(currentId, out var newSig))
                {
                    // Exactly 8 bytes are copied, so each target signature must be at least 8
                    // bytes long.
                    Array.Copy(newSig, 0, programDecoded, absoluteOffset, 8);
                    changed = true;
                }
            }
        }

        return changed;
    }

    /// <summary>
    /// Remaps placement metadata inside a drum kit.
    /// Placed slots have 20-byte records whose start depends on the payload length:
    /// a flag at +0 == 0x01, a 16-bit BE Sample Index at +2, and a 64-bit Sample ID at +12.
    /// </summary>
    public static bool RemapDrumKit(byte[] drumKitDecoded, IReadOnlyDictionary<ushort, ushort> sampleIndexMap, IReadOnlyDictionary<string, byte[]> drumSampleIdMap)
    {
        ArgumentNullException.ThrowIfNull(drumKitDecoded);
        ArgumentNullException.ThrowIfNull(sampleIndexMap);
        ArgumentNullException.ThrowIfNull(drumSampleIdMap);

        if (!PcgDrumKitLayout.TryRead(drumKitDecoded, out var placements)) return false;

        bool changed = false;

        const int DefaultRecordStart = 2671;

        int startOffset = DefaultRecordStart;
        // The start offset is picked from the payload length: the length minus a base must be a
        // multiple of 20. Unmatched lengths keep 2671.
        if (drumKitDecoded.Length >= 5231 && (drumKitDecoded.Length - 5231) % 20 == 0) startOffset = 2671;
        else if (drumKitDecoded.Length >= 5226 && (drumKitDecoded.Length - 5226) % 20 == 0) startOffset = 2666;
        else if (drumKitDecoded.Length >= 3726 && (drumKitDecoded.Length - 3726) % 20 == 0) startOffset = 1166;
        else if (drumKitDecoded.Length >= 4202 && (drumKitDecoded.Length - 4202) % 20 == 0) startOffset = 1642;

        // The loop count comes from the parsed placements, but record positions come only from
        // startOffset.
        for (int i = 0; i < placements.Count; i++)
        {
            int recordOffset = startOffset + i * 20;
            // Records that would run past the payload end stop the scan, leaving later placements
            // unchanged.
            if (recordOffset + 20 > drumKitDecoded.Length) break;

            byte flag = drumKitDecoded[recordOffset];
            // Slots whose flag isn't 0x01 are left exactly as they are.
            if (flag != 0x01) continue;

            // Remap 16-bit Sample Index at +2
            ushort oldIdx = BinaryPrimitives.ReadUInt16BigEndian(drumKitDecoded.AsSpan(recordOffset + 2, 2));
            // Index and ID are remapped independently, so a record may change in either, both or
            // neither.
            if (sampleIndexMap.TryGetValue(oldIdx, out var newIdx))
            {
                BinaryPrimitives.WriteUInt16BigEndian(drumKitDecoded.AsSpan(recordOffset + 2, 2), newIdx);
                changed = true;
            }

            // Remap 64-bit Sample ID at +12
            string idHex = Convert.ToHexString(drumKitDecoded.AsSpan(recordOffset + 12, 8));
            if (drumSampleIdMap.TryGetValue(idHex, out var newSampleId))
            {
                Array.Copy(newSampleId, 0, drumKitDecoded, recordOffset + 12, 8);
                changed = true;
            }
        }

        return changed;
    }
}
