using TORLEVEX.Core.Format.Korf;
using TORLEVEX.Core.Format.Style;

namespace TORLEVEX.Core.Editing;

/// <summary>One sound reference of a style: a track of an element in the style data, or a
/// track of the style settings (<c>Element</c> is -1).</summary>
public sealed record StyleSoundUse(int Element, int Track, int Offset, SoundRef Sound, bool Played)
{
    public bool InStyleData => Element >= 0;
    public string TrackName => InStyleData
        ? StyleSettingsReader.StyleTrackNames[Track]
        : StyleTracks.TrackName(Track);
}

/// <summary>Every sound a style refers to, read from its style data and its settings.</summary>
public static class StyleSoundUses
{
    public static IReadOnlyList<StyleSoundUse> Read(byte[]? styleData, byte[]? settings)
    {
        var uses = new List<StyleSoundUse>();
        bool rhythmPlays = false;
        if (styleData != null)
            try
            {
                // Every playable entry is a use: a sound played for more than one
                // element occupies an entry each.
                foreach (var r in StyleElementSounds.Read(styleData).Where(r => r.Playable))
                    uses.Add(new StyleSoundUse(r.Element, r.Track, r.Offset,
                        new SoundRef(r.Msb, r.Lsb, r.Program), true));
                // Left false when reading throws, so every settings track then counts as played.
                rhythmPlays = uses.Count > 0;
            }
            // Style data that cannot be read yields no uses of its own.
            catch (StyleFormatException) { uses.Clear(); }
        // A settings track in the style track range counts as played only when the style data has
        // no playable entry; later tracks always do.
        if (settings != null)
            foreach (var t in StyleSettingsReader.ReadSelections(settings))
                uses.Add(new StyleSoundUse(-1, t.Ordinal, t.Offset, SoundRef.From(t),
                    Played: t.Ordinal >= StyleSettingsReader.StyleTrackNames.Count || !rhythmPlays));
        return uses;
    }

    public static IReadOnlyList<StyleSoundUse> Read(KorfDocument doc, int slot)
    {
        byte[]? Decode(byte kind)
        {
            // Only the first item of a kind in the slot is read.
            var item = doc.Items.FirstOrDefault(i => i.Kind == kind && i.Slot == slot);
            // An item that fails to decode is treated as missing.
            try { return item?.Decode(); } catch (InvalidDataException) { return null; }
        }
        return Read(Decode(KorfKind.Style), Decode(KorfKind.StyleHeader));
    }

    /// <summary>Redirects every sound whose reference is in <paramref name="map"/> to its
    /// target, in the style data (playable and non-playable entries) and in the settings.
    /// Returns how many references were written in each.</summary>
    public static (int Style, int Settings) Redirect(byte[]? styleData, byte[]? settings,
                                                     IReadOnlyDictionary<SoundRef, SoundRef> map)
    {
        int style = 0, set = 0;
        // All references are read before any write, so the map is applied once: with A→B and B→C,
        // A ends as B.
        foreach (var u in Read(styleData, settings))
        {
            // Identity mappings write and count nothing.
            if (!map.TryGetValue(u.Sound, out var to) || to == u.Sound) continue;
            if (u.InStyleData)
            {
                styleData![u.Offset + 1] = to.Msb;
                styleData[u.Offset + 2] = to.Lsb;
                styleData[u.Offset + 3] = to.Program;
                style++;
            }
            else
            {
                // Offset 5 from a settings track is left untouched.
                settings![u.Offset + 3] = to.Msb;
                settings[u.Offset + 4] = to.Lsb;
                settings[u.Offset + 6] = to.Program;
                set++;
            }
        }
        // Non-playable entries get their own pass; unreadable style data keeps every byte and
        // counts nothing.
        if (styleData != null)
            try
            {
                foreach (var r in StyleElementSounds.Read(styleData).Where(r => !r.Playable))
                {
                    if (!map.TryGetValue(new SoundRef(r.Msb, r.Lsb, r.Program), out var to)) continue;
                    styleData[r.MsbOffset] = to.Msb;
                    styleData[r.LsbOffset] = to.Lsb;
                    styleData[r.ProgramOffset] = to.Program;
                    style++;
                }
            }
            catch (StyleFormatException) { /* left alone */ }
        return (style, set);
    }

    /// <summary>Element names of the style data uses, in element order.</summary>
    public static string ElementList(IEnumerable<StyleSoundUse> uses) =>
        string.Join(", ", uses.Where(u => u.InStyleData).Select(u => u.Element).Distinct()
            .OrderBy(e => e).Select(StyleSequence.ElementName));
}
