/*
 * Removes multisamples, drum samples and primary samples that no graph edge references, then packs
 * the survivors into new dense indices. Used IDs come from the graph's edges. Surviving
 * multisamples decide which zones stay, those zones decide which primary samples stay, and the
 * zones are then pointed at the new primary sample indices. The rebuilt lists are encoded into a
 * payload and read back, so the returned table and the report's new counts come from the re-read
 * data.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using TORLEVEX.Core.Format.Graph;
using TORLEVEX.Core.Format.Sound;

namespace TORLEVEX.Core.Format.Engine;

public static class PurgeEngine
{
    public static (KmpMultisampleTable NewTable, PurgeResult Report, Dictionary<ushort, ushort> DrumSampleRemap) PurgeUnusedSamples(
        KmpMultisampleTable currentTable, 
        DependencyGraph graph,
        byte   subType1 = 1,
        byte   subType2 = 0)
    {
        ArgumentNullException.ThrowIfNull(currentTable);
        ArgumentNullException.ThrowIfNull(graph);

        // Case-insensitive sets, so an edge target's hex ID matches an entry's IdHex regardless of
        // letter case.
        var usedMultisampleIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var usedDrumSampleIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // 1. Gather used entities from the dependency graph
        foreach (var edge in graph.Edges)
        {
            // Edges with no target are skipped, and only the two relation names below count. Their
            // prefix is stripped ("KMP:" is 4 characters, "DRUM:" is 5), and the rest is compared
            // with IdHex.
            if (edge.To == null) continue;
            if (edge.Relation == "uses multisample" && edge.To.StartsWith("KMP:"))
                usedMultisampleIds.Add(edge.To.Substring(4));
            else if (edge.Relation == "uses drum sample" && edge.To.StartsWith("DRUM:"))
                usedDrumSampleIds.Add(edge.To.Substring(5));
        }

        var survivingMultisamples = new List<KmpMultisample>();
        var removedItems = new List<string>();

        // Survivors keep their original table order; any multisample no edge names is dropped and
        // listed in the report.
        foreach (var ms in currentTable.Multisamples)
        {
            if (usedMultisampleIds.Contains(ms.IdHex))
            {
                survivingMultisamples.Add(ms);
            }
            else
            {
                removedItems.Add("MS: " + ms.Name);
            }
        }

        var survivingDrumSamples = new List<KmpDrumSample>();
        var drumSampleRemap = new Dictionary<ushort, ushort>();

        for (int i = 0; i < currentTable.DrumSamples.Count; i++)
        {
            var ds = currentTable.DrumSamples[i];
            if (usedDrumSampleIds.Contains(ds.IdHex))
            {
                // Maps each old list position to its packed position. For example, if drum samples
                // 0, 1 and 2 exist and only 0 and 2 are used, the map becomes {0→0, 2→1}.
                drumSampleRemap[(ushort)i] = (ushort)survivingDrumSamples.Count;
                survivingDrumSamples.Add(new KmpDrumSample(survivingDrumSamples.Count, ds.Name, ds.SampleId, ds.Raw));
            }
            else
            {
                removedItems.Add("DrumSample: " + ds.Name);
            }
        }

        // Rebuild zones and gather PCG sample references
        var survivingZones = new List<KmpZone>();
        var usedPcgSampleIndices = new HashSet<int>();
        var survivingMultisamplesRebuilt = new List<KmpMultisample>();

        int newZoneCursor = 0;
        foreach (var ms in survivingMultisamples)
        {
            int newFirstZone = newZoneCursor;
            int newZoneCount = 0;
            
            // Copies the multisample's contiguous zone range and skips indices outside the old
            // zone list. Each rebuilt multisample therefore gets a contiguous range starting at
            // the running cursor, with its count reduced by any skipped zones.
            for (int oldZoneIdx = ms.FirstZone; oldZoneIdx < ms.FirstZone + ms.ZoneCount; oldZoneIdx++)
            {
                if (oldZoneIdx >= 0 && oldZoneIdx < currentTable.Zones.Count)
                {
                    var zone = currentTable.Zones[oldZoneIdx];
                    survivingZones.Add(new KmpZone(survivingZones.Count, zone.SampleIndex, zone.LowKey, zone.HighKey, zone.RootKey, zone.Raw));
                    newZoneCount++;
                    
                    // Only zones that carry a sample mark a primary sample as used, and this set
                    // alone decides which primary samples survive below.
                    if (zone.HasSample)
                        usedPcgSampleIndices.Add(zone.SampleIndex);
                }
            }
            newZoneCursor += newZoneCount;
            
            survivingMultisamplesRebuilt.Add(new KmpMultisample(
                survivingMultisamplesRebuilt.Count,
                ms.Offset,
                ms.Name,
                newFirstZone,
                newZoneCount,
                ms.MultisampleId,
                ms.KeyMap,
                ms.Params,
                ms.LeadByte,
                ms.Flags));
        }

        var survivingPrimarySamples = new List<KmpPrimarySample>();
        var primarySampleRemap = new Dictionary<int, int>();

        for (int i = 0; i < currentTable.PrimarySamples.Count; i++)
        {
            var ps = currentTable.PrimarySamples[i];
            // A primary sample survives only if a surviving zone referenced its old position; the
            // others are reported as removed.
            if (usedPcgSampleIndices.Contains(i))
            {
                primarySampleRemap[i] = survivingPrimarySamples.Count;
                survivingPrimarySamples.Add(new KmpPrimarySample(
                    survivingPrimarySamples.Count, ps.Name, ps.SampleId, ps.PcmBank, ps.PcmSlot, ps.SampleRate, ps.RootKey, ps.Raw));
            }
            else
            {
                removedItems.Add("PrimarySample: " + ps.Name);
            }
        }

        // Rebind zones to new primary sample indices
        var finalZones = new List<KmpZone>(survivingZones.Count);
        for (int i = 0; i < survivingZones.Count; i++)
        {
            var oldZ = survivingZones[i];
            int newSampleIndex = oldZ.SampleIndex;
            // Zones without a sample keep their stored index, and so does any sample index that
            // has no remap entry.
            if (oldZ.HasSample && primarySampleRemap.TryGetValue(oldZ.SampleIndex, out int mappedIndex))
            {
                newSampleIndex = mappedIndex;
            }
            finalZones.Add(new KmpZone(i, newSampleIndex, oldZ.LowKey, oldZ.HighKey, oldZ.RootKey, oldZ.Raw));
        }

        // Encode and read back
        byte[] payload = KmpManagerCore.BuildDecodedPayload(
            survivingPrimarySamples, 
            survivingDrumSamples, 
            finalZones, 
            survivingMultisamplesRebuilt, 
            subType1, 
            subType2, 
            3);
            
        // Reading the encoded payload back gives the table returned to callers, parsed with the
        // same sub-types that were used to encode it.
        var newTable = KmpMultisampleTable.Read(payload, subType1, subType2);

        // The count of removed primary samples multiplied by 1024 × 64; for example, 3 removed
        // gives 196,608.
        long freedPcm = (currentTable.PrimarySamples.Count - survivingPrimarySamples.Count) * 1024L * 64L;

        var report = new PurgeResult(
            currentTable.Multisamples.Count, newTable.Multisamples.Count,
            currentTable.PrimarySamples.Count, newTable.PrimarySamples.Count,
            currentTable.DrumSamples.Count, newTable.DrumSamples.Count,
            currentTable.Zones.Count, newTable.Zones.Count,
            freedPcm, removedItems);

        // The drum remap is keyed by old list position, not by sample ID, so callers rewriting
        // index references need this map.
        return (newTable, report, drumSampleRemap);
    }
}
