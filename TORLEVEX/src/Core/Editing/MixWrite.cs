using TORLEVEX.Core.Format.Korf;
using TORLEVEX.Core.Format.Style;

namespace TORLEVEX.Core.Editing;

/// <summary>
/// Writes submix volumes into a bank's KORF records.
/// The block is replaced by a copy with the faders changed, every other
/// block is kept, and the committed bank is read back and compared
/// before anything trusts it.
///
/// Only the volume field of each submix block is touched.
/// </summary>
public static class MixWrite
{
    /// <summary>
    /// Each entry gives a volume and its byte offset within the decoded content; styles and
    /// keyboard sets use different parsers.
    /// </summary>
    public static (int Volume, int VolumeOffset)[] Read(bool style, byte[] plain)
        => style
            ? Pa700StyleTrackMix.Read(plain, false).Select(t => (t.Volume, t.VolumeOffset)).ToArray()
            : PerformanceSounds.Read(plain).Select(t => (t.Volume, t.VolumeOffset)).ToArray();

    /// <param name="volumes">One value per submix block, in file order 1..n, 0–127.</param>
    public static SetEditResult Apply(string root, string bankRel, int slot, bool style, IReadOnlyList<int> volumes, OutputOptions output)
        => Apply(root, bankRel, slot, style, volumes, output, (session, o) => session.Commit(o));

    // The same, with the commit handed in: SetEditSession.Commit (behind its licence check), or the
    // write that runs right after that check.
    internal static SetEditResult Apply(string root, string bankRel, int slot, bool style, IReadOnlyList<int> volumes,
        OutputOptions output, Func<SetEditSession, OutputOptions, SetEditResult> commit)
    {
        // The source bank stays untouched, so it can serve as the reference in the read-back check
        // below.
        if (output.Mode != OutputMode.NewFolder) return Fail("The mix is always written to a new SET.");
        if (volumes.Any(v => v is < 0 or > 127)) return Fail("A volume is outside 0–127.");

        var session = new SetEditSession(root);
        var bank = session.Open(bankRel);
        if (bank is null) return Fail($"{bankRel} cannot be read.");

        // Styles look for a block of kind 7, keyboard sets for kind 1, in the given slot.
        var wanted = (byte)(style ? KorfKind.StyleHeader : 1);
        var index = bank.Items.FindIndex(i => i.Slot == slot && i.Kind == wanted);
        if (index < 0) return Fail(style
            ? "This Style has no settings block to hold a mix."
            : "This Keyboard Set is no longer in the bank.");
        var item = bank.Items[index];
        if ((item.BlockType & 0x40) != 0) return Fail("Locked (protected) data cannot be changed.");

        byte[] contents;
        try { contents = item.Decode(); } catch (InvalidDataException) { return Fail("The stored data cannot be read."); }

        var placed = Read(style, contents);
        // The count must match and every offset must have been located (not negative), or bytes
        // would go to wrong places.
        if (placed.Length != volumes.Count || placed.Any(s => s.VolumeOffset < 0))
            return Fail("The volume layout of this item is not recognised: nothing was written.");

        var changed = (byte[])contents.Clone();
        // The byte cast cannot truncate, since every volume was checked to be within 0–127.
        for (var i = 0; i < placed.Length; i++) changed[placed[i].VolumeOffset] = (byte)volumes[i];
        // Only the submix fader bytes move; everything else is carried over.
        if (changed.AsSpan().SequenceEqual(contents)) return Fail("The faders already match the SET: nothing to write.");
        if (!Read(style, changed).Select(s => s.Volume).SequenceEqual(volumes)) return Fail("The changed data does not validate.");

        var rebuilt = item.WithContent(changed);
        // The re-encoded block must decode to exactly the changed bytes.
        if (!rebuilt.Decode().AsSpan().SequenceEqual(changed)) return Fail("The changed data does not round-trip.");
        bank.Items[index] = rebuilt;
        // Marks the block as changed for the commit.
        session.Touch(bankRel, item.Kind, item.Slot);
        session.Note($"Mix written to '{item.Name}' ({bankRel} #{slot + 1}): volumes {string.Join(", ", placed.Select((s, i) => s.Volume == volumes[i] ? $"{s.Volume}" : $"{s.Volume}→{volumes[i]}"))}. Only the volume bytes changed.");

        var written = commit(session, output);
        if (!written.Success) return written;

        // The bank read back holds the change, and every other block is
        // the same as in the source.
        var back = KorfDocument.Load(Path.Combine(written.OutputRoot, bankRel));
        var source = KorfDocument.Load(Path.Combine(root, bankRel));
        // Blocks are compared by position, which relies on the bank keeping its block count and
        // order.
        var clean = back.Items.Count == source.Items.Count
            && back.Items[index].Decode().AsSpan().SequenceEqual(changed)
            && Enumerable.Range(0, back.Items.Count).All(i => i == index || back.Items[i].SameBlock(source.Items[i]));
        if (clean) return written;

        // A failed copy is only removed when it lies outside the source root, so nothing inside
        // the source is deleted.
        if (!SetEditSession.IsInside(written.OutputRoot, root))
            try { Directory.Delete(written.OutputRoot, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        return Fail("The new SET did not read back as planned; it was removed.");
    }

    static SetEditResult Fail(string why) => new() { Success = false, Issues = [why] };
}
