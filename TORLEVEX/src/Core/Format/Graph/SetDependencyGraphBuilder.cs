/*
 * Builds a DependencyGraph for a Style Set folder in three stages that must run in this order: the
 * multisample table in MULTISMP\RAM.KMP, then the user program banks under SOUND, then the style
 * files under STYLE. Each stage adds nodes under string IDs with prefixes such as SAMPLE:, KMP:,
 * DRUM:, PCG:, STY: and FAC:. Later stages link to IDs built the same way earlier, so the formats
 * must stay in step. The decoded RAM table and the slot-to-program dictionary are the state
 * carried forward between stages. When a target is absent, the code adds a placeholder node with
 * IsRealized false, or an edge with a null target and Unresolved evidence, and it records
 * unreadable files in graph.Issues instead of throwing.
 */
using TORLEVEX.Core.Format.Codec;
using TORLEVEX.Core.Format.Korf;
using TORLEVEX.Core.Format.Sound;
using TORLEVEX.Core.Format.Style;

namespace TORLEVEX.Core.Format.Graph;

/// <summary>
/// Builds the dependency graph of a Style Set (SET folder) from its files
/// alone: a style's soundbank block says which RAM multisample (KMP ID) and
/// which AWM2 user program (bank + program) each track plays
/// (<c>Docs/OC31_DECODER_AND_STYLE_SOUNDS.md</c> §5; evidence EXP-01).
/// </summary>
public static class SetDependencyGraphBuilder
{
    /// <param name="programToMultisampleEvidence">
    /// Evidence tier of the program-to-multisample edges.</param>
    public static DependencyGraph Build(
        string setPath,
        EvidenceLevel programToMultisampleEvidence = EvidenceLevel.Verified)
    {
        // Only the path string is checked. A folder without RAM.KMP, the bank files or a STYLE
        // directory is skipped by the existence checks below, not reported, and gives a graph with
        // fewer nodes.
        ArgumentException.ThrowIfNullOrWhiteSpace(setPath);
        var graph = new DependencyGraph();

        // 1. MULTISMP\RAM.KMP: every multisample in the SET, by ID.
        KmpMultisampleTable? ramTable = null;
        // If this file is absent, ramTable stays null. Every RAM multisample or drum ID that a
        // program references later then becomes a "missing" placeholder at confidence 0.8.
        var ramKmp = Path.Combine(setPath, "MULTISMP", "RAM.KMP");
        if (File.Exists(ramKmp))
        {
            var bytes = ReadShared(ramKmp);
            var container = KorfContainer.Parse(bytes);
            // Only the first content block is the table; its decode parameters sit at
            // bytes 57 and 58 of the file.
            var contentBlock = container.ContentBlocks.FirstOrDefault();
            if (contentBlock is not null)
            {
                // When the file is too short to hold these bytes, the defaults are 1 for the first
                // stride page selector and 0 for the second.
                byte subType1 = bytes.Length > 57 ? bytes[57] : (byte)1;
                byte subType2 = bytes.Length > 58 ? bytes[58] : (byte)0;
                // Type-24 blocks carry the table verbatim.
                byte[]? raw = null;
                // The byte three past the block's start is the block type. Any type other than 24
                // is treated as encoded and passed to Oc31Decoder, and a failed decode is logged
                // and leaves ramTable null.
                if (bytes[contentBlock.Offset + 3] == 24)
                {
                    raw = bytes[contentBlock.PayloadOffset..(contentBlock.PayloadOffset + contentBlock.PayloadLength)];
                }
                else
                {
                    var dec = Oc31Decoder.Decode(bytes, contentBlock.PayloadOffset, contentBlock.PayloadLength);
                    if (dec.IsOk)
                        raw = dec.Data;
                    else
                        graph.Issues.Add($"RAM.KMP: {dec.Status} {dec.Error}");
                }
                if (raw is not null)
                    ramTable = KmpMultisampleTable.Read(raw, subType1, subType2);
            }
            else
            {
                // A RAM.KMP with no content block yields no table, only the container's own issues
                // joined into one message.
                graph.Issues.Add("RAM.KMP: " + string.Join("; ", container.Issues));
            }
        }
        if (ramTable is not null)
        {
            // An inconsistent table is still used to build nodes; its issues are only copied into
            // the graph with a RAM.KMP prefix.
            if (!ramTable.IsConsistent)
                graph.Issues.AddRange(ramTable.Issues.Select(i => $"RAM.KMP: {i}"));
            foreach (var ps in ramTable.PrimarySamples)
            {
                // Sample IDs are keyed by index, in the same format the zone loop below builds, so
                // zone edges land on these nodes.
                var sampleId = $"SAMPLE:{ps.Index}";
                graph.AddNode(new DependencyNode(sampleId, DependencyNodeType.SampleDefinition,
                    string.IsNullOrEmpty(ps.Name) ? $"sample #{ps.Index}" : ps.Name,
                    $"MULTISMP\\RAM.KMP sample {ps.Index}"));
                if (ps.HasPcm)
                {
                    // The PCM resource ID combines the PCM file name and slot, so any sample with
                    // the same file and slot yields the same ID.
                    var pcgId = $"PCM:{ps.PcmFileName}#{ps.PcmSlot}";
                    graph.AddNode(new DependencyNode(pcgId, DependencyNodeType.PcmResource,
                        $"{ps.PcmFileName} slot {ps.PcmSlot}", "PCM\\" + ps.PcmFileName));
                    graph.AddEdge(new DependencyEdge(sampleId, pcgId, "stored in pcm",
                        EvidenceLevel.Verified, 1.0, EvidenceSources.KmpZones));
                }
            }
            // Drum samples are referenced by the ID their drum-kit layers carry.
            foreach (var ds in ramTable.DrumSamples)
            {
                // This ID format matches the one built for drum-kit layers in the bank stage,
                // which lets those edges reach these nodes.
                var drumId = $"DRUM:{ds.IdHex}";
                graph.AddNode(new DependencyNode(drumId, DependencyNodeType.SampleDefinition,
                    string.IsNullOrEmpty(ds.Name) ? $"drum sample #{ds.Index}" : ds.Name,
                    $"MULTISMP\\RAM.KMP drum {ds.Index}"));
            }
            foreach (var m in ramTable.Multisamples)
            {
                var mid = $"KMP:{m.IdHex}";
                graph.AddNode(new DependencyNode(mid, DependencyNodeType.Multisample, m.Name,
                    $"MULTISMP\\RAM.KMP #{m.Ordinal}"));
                // Zones run from FirstZone up to FirstZone + ZoneCount - 1. For example, FirstZone
                // 4 and ZoneCount 3 give ZONE:4, ZONE:5 and ZONE:6, and a ZoneCount of 0 gives
                // none.
                for (int zi = m.FirstZone; zi < m.FirstZone + m.ZoneCount; zi++)
                {
                    var zid = $"ZONE:{zi}";
                    graph.AddNode(new DependencyNode(zid, DependencyNodeType.Zone, $"zone {zi}",
                        @"MULTISMP\RAM.KMP"));
                    graph.AddEdge(new DependencyEdge(mid, zid, "has zone", EvidenceLevel.Verified,
                        1.0, EvidenceSources.KmpZones));
                    // An index outside the zone list gives null rather than an exception and so
                    // falls through to the unresolved edge below.
                    var zone = zi >= 0 && zi < ramTable.Zones.Count ? ramTable.Zones[zi] : null;
                    if (zone is not null && zone.HasSample)
                    {
                        var sid = $"SAMPLE:{zone.SampleIndex}";
                        // A zone may point at a sample index the primary list did not produce.
                        // This creates a plain node for it so the edge has a target, without
                        // replacing a named node made earlier.
                        if (!graph.TryGetNode(sid, out _))
                            graph.AddNode(new DependencyNode(sid, DependencyNodeType.SampleDefinition,
                                $"sample #{zone.SampleIndex}", @"MULTISMP\RAM.KMP"));
                        graph.AddEdge(new DependencyEdge(zid, sid, "uses sample",
                            EvidenceLevel.Verified, 1.0, EvidenceSources.KmpZones));
                    }
                    else
                    {
                        graph.AddEdge(new DependencyEdge(zid, null, "uses sample",
                            EvidenceLevel.Unresolved, 0.0, EvidenceSources.KmpZones,
                            "zone has no sample assigned"));
                    }
                }
            }
        }

        // 2. PCG user banks: every program slot in SET\SOUND\*.PCG, by (file, slot).
        //    A program's oscillator layers carry the KMP ID of the sample they use
        //    (PcgAwm2Program, EXP-01).
        var userBanks = UserBankMap.For(setPath);
        // Maps (PCG file name, slot) to the program node ID so the style stage can point at the
        // same node. A repeated key keeps the last ID.
        var programNodesBySlot = new Dictionary<(string File, int Slot), string>();
        foreach (var pcgFile in userBanks.Files)
        {
            var path = Path.Combine(setPath, "SOUND", pcgFile);
            // A bank file the map lists but the folder lacks is skipped without an issue. Styles
            // that select it are handled later through userBanks.Contains.
            if (!File.Exists(path)) continue;
            var bytes = ReadShared(path);
            var container = KorfContainer.Parse(bytes);
            var idx = KorfIndex.Parse(bytes, container);
            // A bank whose index does not parse contributes no program nodes; the container and
            // index issues are logged together.
            if (!idx.IsValid)
            {
                graph.Issues.Add($"{pcgFile}: " + string.Join("; ", container.Issues.Concat(idx.Issues)));
                continue;
            }
            var blocks = container.ContentBlocks.ToList();
            // Drum-kit banks hold drum-kit programs, not melodic AWM2 programs.
            bool drumFile = UserBankMap.IsDrumFile(pcgFile);
            for (int k = 0; k < idx.Records.Count; k++)
            {
                var r = idx.Records[k];
                var progId = $"PCG:{pcgFile}#{r.Slot}";
                var progType = drumFile ? DependencyNodeType.DrumKitProgram : DependencyNodeType.UserProgram;
                graph.AddNode(new DependencyNode(progId, progType, r.Name, $"SOUND\\{pcgFile} slot {r.Slot}"));
                programNodesBySlot[(pcgFile, r.Slot)] = progId;
                // The k-th index record is paired with the k-th content block, so record order and
                // block order must match.
                var cb = blocks[k];
                string layerEdgeKind = drumFile ? "uses drum sample" : "uses multisample";
                // A foreign or unrecognised block type still gets its program node, but only an
                // Unresolved edge naming the hex type.
                if (PcgProgramFormats.IsForeign(cb.TypeId) || !PcgProgramFormats.IsKnown(cb.TypeId))
                {
                    graph.AddEdge(new DependencyEdge(progId, null, layerEdgeKind,
                        EvidenceLevel.Unresolved, 0.0,
                        EvidenceSources.PcgToKmp,
                        "program block type " + cb.TypeHex + " is not a known program format"));
                    continue;
                }
                byte[]? payload = null;
                // Bit 0x20 of the type chooses the path: clear means the payload is stored as is,
                // set means it is decoded by Oc31Decoder. A failed decode leaves payload null,
                // which ends in a "layout not understood" edge below.
                if ((cb.TypeId & 0x20u) == 0)
                    payload = bytes[cb.PayloadOffset..(cb.PayloadOffset + cb.PayloadLength)];
                else
                {
                    var dec = Oc31Decoder.Decode(bytes, cb.PayloadOffset, cb.PayloadLength);
                    if (dec.IsOk) payload = dec.Data;
                }
                if (drumFile)
                {
                    IReadOnlyList<DrumKitLayer> kitLayers;
                    if (payload is not null
                        && PcgProgramFormats.TryReadDrumKit(cb.TypeId, payload, out kitLayers))
                    {
                        // Only RAM layers are linked, and grouping by IdHex gives one edge per
                        // distinct drum sample per program, even when several layers share it.
                        foreach (var layer in kitLayers.Where(l => l.IsRam)
                            .GroupBy(l => l.IdHex).Select(g => g.First()))
                        {
                            var drumId = $"DRUM:{layer.IdHex}";
                            // With no RAM table, every drum ID counts as unknown. The edge stays
                            // Verified, but its confidence drops from 1.0 to 0.8 and it carries a
                            // note.
                            bool drumKnown = ramTable?.FindDrumSampleById(layer.DrumSampleId) is not null;
                            if (!drumKnown)
                                graph.AddNode(new DependencyNode(drumId, DependencyNodeType.SampleDefinition,
                                    "(missing drum sample)", "not in this SET", IsRealized: false));
                            graph.AddEdge(new DependencyEdge(progId, drumId, "uses drum sample",
                                EvidenceLevel.Verified,
                                drumKnown ? 1.0 : 0.8,
                                EvidenceSources.PcgToKmp,
                                drumKnown ? "" : "drum sample ID not found in MULTISMP\\RAM.KMP"));
                        }
                        // A kit that was read ends here, so drum programs never reach the melodic
                        // reader below.
                        continue;
                    }
                    graph.AddEdge(new DependencyEdge(progId, null, layerEdgeKind,
                        EvidenceLevel.Unresolved, 0.0,
                        EvidenceSources.PcgToKmp,
                        "drum kit layout not understood"));
                    continue;
                }
                IReadOnlyList<OscillatorLayer> layers;
                if (payload is null
                    || !PcgProgramFormats.TryReadMelodic(cb.TypeId, payload, out layers))
                {
                    graph.AddEdge(new DependencyEdge(progId, null, layerEdgeKind,
                        EvidenceLevel.Unresolved, 0.0,
                        EvidenceSources.PcgToKmp,
                        "program layout not understood"));
                    continue;
                }
                // As with drum kits, RAM layers are deduplicated by IdHex. ROM layers produce no
                // edge.
                foreach (var layer in layers.Where(l => l.IsRam)
                    .GroupBy(l => l.IdHex).Select(g => g.First()))
                {
                    var sampleId = "KMP:" + layer.IdHex;
                    bool known = ramTable?.FindById(layer.MultisampleId) is not null;
                    if (!known)
                        graph.AddNode(new DependencyNode(sampleId, DependencyNodeType.Multisample,
                            "(missing multisample)", "not in this SET", IsRealized: false));
                    // The evidence tier comes from the caller's parameter, while confidence is 1.0
                    // for an ID found in the RAM table and 0.8 for a placeholder.
                    graph.AddEdge(new DependencyEdge(progId, sampleId, "uses multisample",
                        programToMultisampleEvidence, known ? 1.0 : 0.8,
                        EvidenceSources.PcgToKmp,
                        known ? "" : "multisample ID not found in MULTISMP\\RAM.KMP"));
                }
            }
        }

        // 3. STYLE\*.STY files: settings blocks give the per-track sound selections
        //    (OC31_DECODER_AND_STYLE_SOUNDS.md §3). A style's own sound element overrides its
        //    settings' per-track selections for the tracks it carries.
        var stylesDir = Path.Combine(setPath, "STYLE");
        if (Directory.Exists(stylesDir))
        {
            // Sorting the names case-insensitively makes the order in which styles are added the
            // same whatever order the file system returns.
            foreach (var stylePath in Directory.EnumerateFiles(stylesDir, "*.STY", Fs.Ci)
                .OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
            {
                var bytes = ReadShared(stylePath);
                var container = KorfContainer.Parse(bytes);
                var idx = KorfIndex.Parse(bytes, container);
                var styFile = Path.GetFileName(stylePath);
                if (!idx.IsValid)
                {
                    graph.Issues.Add($"{styFile}: " + string.Join("; ", container.Issues.Concat(idx.Issues)));
                    continue;
                }
                var blocks = container.ContentBlocks.ToList();
                // Kind 2 records are the styles' local records; they carry the style names.
                var localNames = idx.Records.Where(r => r.Kind == 2)
                    .GroupBy(r => r.Slot)
                    .ToDictionary(g => g.Key, g => g.First().Name);
                for (int k = 0; k < idx.Records.Count; k++)
                {
                    var r = idx.Records[k];
                    // Kind 7 records are style settings blocks.
                    if (r.Kind != 7) continue;
                    var styleId = $"STY:{styFile}#{r.Slot}";
                    graph.AddNode(new DependencyNode(styleId, DependencyNodeType.Style,
                        localNames.GetValueOrDefault(r.Slot, r.Name),
                        $"STYLE\\{styFile} slot {r.Slot}"));
                    // As in the bank stage, the index record and the content block share position
                    // k.
                    var scb = blocks[k];
                    // Settings blocks always go through Oc31Decoder, whatever their type bits, and
                    // a failure leaves the style with one Unresolved edge.
                    var dec = Oc31Decoder.Decode(bytes, scb.PayloadOffset, scb.PayloadLength);
                    if (!dec.IsOk)
                    {
                        graph.AddEdge(new DependencyEdge(styleId, null, "uses sound",
                            EvidenceLevel.Unresolved, 0.0,
                            EvidenceSources.Oc31, $"settings block not decodable: {dec.Status}"));
                        continue;
                    }
                    foreach (var sel in PlayedSelections(bytes, idx, blocks, r.Slot, scb.TypeId, dec.Data))
                    {
                        // An ordinal past the named style tracks is labelled "STS track" rather
                        // than indexing out of range.
                        var trackDoc = sel.Ordinal < StyleSettingsReader.StyleTrackNames.Count
                            ? "track " + StyleSettingsReader.StyleTrackNames[sel.Ordinal]
                            : "STS track";
                        if (!sel.IsUserBank)
                        {
                            // Factory flash: a fixed fact, independent of SET (§6 correction).
                            var facId = $"FAC:{sel.Msb}/{sel.Lsb}/{sel.Program}";
                            graph.AddNode(new DependencyNode(facId, DependencyNodeType.FactorySound,
                                facId, "keyboard ROM", IsRealized: true));
                            graph.AddEdge(new DependencyEdge(styleId, facId, trackDoc,
                                EvidenceLevel.Verified, 1.0,
                                EvidenceSources.StyleTracks));
                            continue;
                        }
                        // A bank select the user-bank map cannot place gives an Unresolved edge,
                        // and no program node is created.
                        var file = userBanks.FileFor(sel.Msb, sel.Lsb);
                        if (file is null)
                        {
                            graph.AddEdge(new DependencyEdge(styleId, null, trackDoc,
                                EvidenceLevel.Unresolved, 0.0,
                                EvidenceSources.UserBanksPa800,
                                $"bank {sel.Msb}/{sel.Lsb} #{sel.Program} is not a known user bank"));
                            continue;
                        }
                        // A slot the bank stage never saw gets a placeholder. Its label tells
                        // apart a bank file the map contains, shown as an empty slot, from one
                        // absent from the SET.
                        if (!programNodesBySlot.TryGetValue((file, sel.Program), out var progId))
                        {
                            progId = $"PCG:{file}#{sel.Program}";
                            bool onDisk = userBanks.Contains(file);
                            graph.AddNode(new DependencyNode(progId,
                                UserBankMap.IsDrumFile(file) ? DependencyNodeType.DrumKitProgram : DependencyNodeType.UserProgram,
                                onDisk ? "(empty slot)" : "(bank not in this SET)",
                                onDisk ? $"SOUND\\{file} slot {sel.Program}" : "not in this SET",
                                IsRealized: false));
                        }
                        // This edge is only a hypothesis, at 0.9, because which file a bank select
                        // means depends on the detected bank layout.
                        graph.AddEdge(new DependencyEdge(styleId, progId, trackDoc,
                            EvidenceLevel.Hypothesis, 0.9,
                            EvidenceSources.UserBanksPa800,
                            $"{sel.Msb}/{sel.Lsb} → {file} ({(userBanks.Layout == SoundBankLayout.Pa800 ? "Pa800" : "extended")} mapping)"));
                    }
                }
            }
        }
        // The graph is returned even when Issues is not empty, so callers have to check Issues
        // themselves.
        return graph;
    }

    /// <summary>The sound each track of a style actually plays: the settings' own
    /// selections, overridden by the style's own sound element where it lists a track.</summary>
    private static IEnumerable<TrackSoundSelection> PlayedSelections(
        byte[] file, KorfIndex ix, IReadOnlyList<KorfBlock> content, int slot, uint settingsType, byte[] settings)
    {
        // These are the settings block's own per-track selections, and every return path starts
        // from them.
        var own = StyleSettingsReader.ReadSelections(settings);
        int secondaryTracks = StyleSettingsReader.StyleTrackNames.Count;

        // When the style uses its saved sounds and every native track record agrees with
        // the settings' own selections, those selections stand as they are.
        var decodedNative = NativeStyleSettings.Read(settingsType, settings);
        // The shortcut needs all of the following: UseSavedSounds is exactly true, the native
        // tracks number the same as the named style tracks, each has a sound, the settings list
        // has at least as many entries, and each position matches on MSB, LSB and program. Zip
        // pairs the lists by position. Only then is the local record left undecoded.
        if (decodedNative.UseSavedSounds == true
            && decodedNative.Tracks.Count == secondaryTracks
            && decodedNative.Tracks.All(t => t.Sound is not null)
            && own.Take(secondaryTracks).Count() == secondaryTracks
            && decodedNative.Tracks.Zip(own).All(pair =>
                pair.First.Sound!.Msb == pair.Second.Msb
                && pair.First.Sound!.Lsb == pair.Second.Lsb
                && pair.First.Sound!.Program == pair.Second.Program))
        {
            return own;
        }

        IReadOnlyList<ElementSoundRecord>? elements = null;
        // Finds the first kind 2 record with the same slot, or -1 if none exists. Its position is
        // then used as an index into the content blocks.
        int localRecord = Enumerable.Range(0, ix.Records.Count)
            .FirstOrDefault(k => ix.Records[k].Kind == 2 && ix.Records[k].Slot == slot, -1);
        if (localRecord >= 0 && localRecord < content.Count)
        {
            var cb = content[localRecord];
            var dec = Oc31Decoder.Decode(file, cb.PayloadOffset, cb.PayloadLength);
            if (dec.IsOk)
            {
                // A StyleFormatException is treated as having no element sounds, and records that
                // are not Playable are dropped before use.
                try { elements = StyleElementSounds.Read(dec.Data).Where(r => r.Playable).ToList(); }
                catch (StyleFormatException) { elements = null; }
            }
        }
        // With nothing playable from the element, the settings' selections are returned unchanged.
        if (elements is null || elements.Count == 0)
            return own;
        // Element-sound programs replace the secondary tracks they list; the settings' other
        // entries are kept.
        return elements
            .GroupBy(r => (r.Track, r.Msb, r.Lsb, r.Program))
            .Select(g => g.First())
            .Select(r => new TrackSoundSelection(r.Track, r.Offset, 0, 127, r.Msb, r.Lsb, r.Program))
            .Concat(own.Where(s => s.Ordinal >= secondaryTracks || !elements.Any(e => e.Track == s.Ordinal)))
            .ToList();
    }

    /// <summary>Shared read so a file another reader holds open doesn't block the rebuild.</summary>
    private static byte[] ReadShared(string path)
    {
        // FileShare.Read lets other handles keep the file open for reading, but opening fails
        // while another handle holds write access.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The length is read once, and ReadExactly throws if the stream delivers fewer bytes than
        // that.
        var buf = new byte[fs.Length];
        fs.ReadExactly(buf);
        return buf;
    }

    /// <summary>Pa800 user-bank files by bank select (MSB, LSB).</summary>
    public static readonly IReadOnlyDictionary<(int, int), string> Pa800UserBanks =
        new Dictionary<(int, int), string>
        {
            // Keys are (MSB, LSB) bank-select pairs. For example, a bank select of 121/65 resolves
            // to USER02.PCG.
            [(121, 64)] = "USER01.PCG",
            [(121, 65)] = "USER02.PCG",
            [(120, 64)] = "USERDK.PCG",
        };
}
