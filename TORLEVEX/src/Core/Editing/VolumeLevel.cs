using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TORLEVEX.Core.Format.Korf;
using TORLEVEX.Core.Format.Pa5x;
using TORLEVEX.Core.Format.Sound;

namespace TORLEVEX.Core.Editing;

/// <summary>Makes every Sound in a SET equally loud. Only the Amp level of each oscillator changes, so the pitch
/// is never touched.</summary>
public static class VolumeLevel
{
    private const int Header = 313;
    private const int Stride = 198;
    private const int AmpLevelAt = 151;
    /// <summary>
    /// 32768 is the 0 dB full-scale word; it fits only as an unsigned 16-bit value.
    /// </summary>
    private const int MaxWord = 32768;
    /// <summary>
    /// The block type of the only Sound layout whose offsets these constants describe.
    /// </summary>
    private const uint Pa700BlockType = 0x10050038;

    /// <summary>What would change in this SET.</summary>
    public static VolumeLevelPlan Analyze(string root, double? targetDb = null)
    {
        // A full path keeps relative bank paths and the inside-the-SET check consistent.
        root = Path.GetFullPath(root);
        KmpMultisampleTable? ram = KmpMultisampleTable.LoadFromKmpFile(Path.Combine(root, "MULTISMP", "RAM.KMP"));
        string sound = Path.Combine(root, "SOUND");
        if (!Directory.Exists(sound))
        {
            return Refuse(root, "This SET has no SOUND folder.");
        }
        // Missing or unreadable PCM banks are stored as null so each file is tried only once.
        Dictionary<string, KorfDocument?> pcm = new(StringComparer.OrdinalIgnoreCase);
        Dictionary<int, double?> sampleCache = new();
        List<LevelItem> items = new();
        // Files and slots are sorted so the plan lists Sounds in a stable order.
        foreach (string path in Directory.GetFiles(sound, "*.PCG", Fs.Ci).OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
        {
            if (UserBankMap.IsDrumFile(path))
            {
                continue;
            }
            KorfDocument doc;
            // A PCG file that does not parse is left out without an item, unlike unreadable Sounds
            // inside a file.
            try { doc = KorfDocument.Load(path); } catch (InvalidDataException) { continue; }
            string rel = Path.GetRelativePath(root, path);
            foreach (KorfItem item in doc.Items.OrderBy(i => i.Slot))
            {
                if (KorgPcmDecoder.IsEncrypted(item))
                {
                    items.Add(Skip(rel, item, "locked (protected) Sound"));
                    continue;
                }
                if (item.BlockType != Pa700BlockType)
                {
                    items.Add(Skip(rel, item, "another Sound layout: only the Pa700 layout is levelled"));
                    continue;
                }
                byte[] content;
                try { content = item.Decode(); } catch (InvalidDataException) { items.Add(Skip(rel, item, "cannot be read")); continue; }
                if (!Pa700SoundParameters.TryRead(item.BlockType, content, out Pa700SoundParameters? sound700) || sound700 is null)
                {
                    items.Add(Skip(rel, item, "cannot be read"));
                    continue;
                }
                if (ram is null)
                {
                    items.Add(Skip(rel, item, "the SET has no RAM.KMP"));
                    continue;
                }
                double? loudest = null;
                string? unreadable = null;
                foreach (Pa700OscillatorParameters o in sound700.Oscillators)
                {
                    // Silent oscillators are neither measured nor rewritten, so they stay silent
                    // after levelling.
                    if (o.AmpLevelWord == 0)
                    {
                        continue; // an oscillator that makes no sound
                    }
                    foreach ((string id, int w) in new[] { (o.Basic.HighRamId, o.HighLevelWord), (o.Basic.LowRamId, o.LowLevelWord) })
                    {
                        if (w == 0)
                        {
                            continue;
                        }
                        byte[] raw = Convert.FromHexString(id);
                        if (raw.All(b => b == 0))
                        {
                            unreadable = "uses a factory (ROM) sound: it cannot be measured";
                            continue;
                        }
                        KmpMultisample? ms = ram.FindById(raw);
                        if (ms is null)
                        {
                            unreadable = "a sample it uses is missing";
                            continue;
                        }
                        double? loud = Loudness(root, ram, ms, pcm, sampleCache);
                        if (loud is null)
                        {
                            unreadable = "a sample it uses cannot be read";
                            continue;
                        }
                        // sample loudness + this layer's level + the oscillator's level.
                        double db = loud.Value + Db(w) + Db(o.AmpLevelWord);
                        // The loudest layer sets the Sound's level; layers are not summed.
                        if (loudest is null || db > loudest)
                        {
                            loudest = db;
                        }
                    }
                }
                // One unmeasurable layer skips the whole Sound even when others measured; if
                // several fail, the last reason found is reported.
                if (unreadable is not null || loudest is null)
                {
                    items.Add(Skip(rel, item, unreadable ?? "no layer makes a sound"));
                    continue;
                }
                items.Add(new LevelItem(rel, item.Slot, item.Name, loudest.Value, 0, null, ""));
            }
        }

        // Skipped Sounds take no part in choosing the target.
        List<double> measured = items.Where(i => i.Skipped is null).Select(i => i.MeasuredDb).OrderBy(x => x).ToList();
        if (measured.Count == 0)
        {
            // When nothing could be measured the plan has no target and holds only skipped items.
            return new VolumeLevelPlan { Root = root, Items = items };
        }

        // Without a given target, the median of the measured Sounds is used: -20, -14, -10 gives
        // -14; with an even count the two middle values are averaged.
        double target = targetDb ?? (measured.Count % 2 == 1 ? measured[measured.Count / 2] : (measured[measured.Count / 2 - 1] + measured[measured.Count / 2]) / 2.0);
        List<LevelItem> with = new();
        foreach (LevelItem i in items)
        {
            if (i.Skipped is not null)
            {
                with.Add(i);
                continue;
            }
            double want = target - i.MeasuredDb;
            double gain = Achievable(root, i, want, out string note);
            with.Add(i with { GainDb = gain, Note = note });
        }

        return new VolumeLevelPlan { Root = root, TargetDb = target, Items = with };
    }

    /// <summary>Writes the changed Sounds as a new SET. Only the 2 bytes of each oscillator's level change.</summary>
    public static SetEditResult Apply(VolumeLevelPlan plan, OutputOptions output)
    {
        if (!plan.CanApply)
        {
            return Fail(plan.Refused ?? "Nothing to change.");
        }
        if (output.Mode != OutputMode.NewFolder)
        {
            return Fail("Levelling always writes a new SET.");
        }
        SetEditSession session = new(plan.Root);
        int written = 0;
        foreach (IGrouping<string, LevelItem> file in plan.Items.Where(i => i.Changes).GroupBy(i => i.BankRel, StringComparer.OrdinalIgnoreCase))
        {
            KorfDocument doc = session.Open(file.Key) ?? throw new FileNotFoundException(file.Key);
            foreach (LevelItem item in file)
            {
                // Sounds are matched by slot and kind 4, the same key used in Achievable and
                // Prove.
                int i = doc.Items.FindIndex(x => x.Slot == item.Slot && x.Kind == 4);
                if (i < 0)
                {
                    return Fail($"'{item.Name}' is no longer in {file.Key}: measure again.");
                }
                KorfItem it = doc.Items[i];
                byte[] content = it.Decode();
                if (!Pa700SoundParameters.TryRead(it.BlockType, content, out Pa700SoundParameters? sound) || sound is null)
                {
                    return Fail($"'{item.Name}' cannot be read: measure again.");
                }
                // The new words are recomputed from the file's current levels and the planned
                // gain, not stored at Analyze time, so a Sound whose levels moved since measuring
                // can fail here or get different words.
                if (!NewWords(sound, item.GainDb, out List<(int Number, int Word)> updates))
                {
                    return Fail($"'{item.Name}' changed since it was measured: measure again.");
                }

                byte[] expected = (byte[])content.Clone();
                foreach ((int number, int word) in updates)
                {
                    // Oscillator numbers start at 1, so oscillator 1's level word is at 313 + 0 +
                    // 151 = 464 and oscillator 2's at 313 + 198 + 151 = 662; the word is
                    // big-endian, so both bytes at and after that offset may change.
                    int at = Header + (number - 1) * Stride + AmpLevelAt;
                    System.Buffers.Binary.BinaryPrimitives.WriteUInt16BigEndian(expected.AsSpan(at, 2), (ushort)word);
                }
                HashSet<int> changed = updates.SelectMany(w => new[] { Header + (w.Number - 1) * Stride + AmpLevelAt, Header + (w.Number - 1) * Stride + AmpLevelAt + 1 }).ToHashSet();
                // Any difference outside the planned two-byte words rejects the whole edit before
                // anything is written.
                for (int k = 0; k < content.Length; k++)
                {
                    if (content[k] != expected[k] && !changed.Contains(k))
                    {
                        return Fail($"'{item.Name}': an unexpected byte would change.");
                    }
                }
                // The edited bytes must still parse as a Pa700 Sound before they replace the item.
                if (!Pa700SoundParameters.TryRead(it.BlockType, expected, out _))
                {
                    return Fail($"'{item.Name}': the changed Sound does not validate.");
                }
                KorfItem changedItem = it.WithContent(expected);
                // Re-encoding must decode back to exactly the edited bytes, or the change is not
                // written.
                if (!changedItem.Decode().AsSpan().SequenceEqual(expected))
                {
                    return Fail($"'{item.Name}': the changed Sound does not round-trip.");
                }
                doc.Items[i] = changedItem;
                session.Touch(file.Key, it.Kind, it.Slot);
                written++;
            }
        }
        session.Note($"Volume levelling: {written} Sounds moved to the same loudness ({plan.TargetDb:0.0} dB on the measured scale). Only the Amp level of each oscillator changed.");
        SetEditResult r = session.Commit(output);
        if (!r.Success)
        {
            return r;
        }
        // The new SET is re-read before it is accepted: every changed byte must be the planned one, nothing else.
        List<string> proof = Prove(plan, r.OutputRoot);
        if (proof.Count > 0)
        {
            try
            {
                // The output is deleted only when it is not inside the source SET, so cleanup
                // never removes anything under the source; cleanup errors are ignored and the
                // proof issues are still returned.
                if (!SetEditSession.IsInside(r.OutputRoot, plan.Root))
                {
                    Directory.Delete(r.OutputRoot, true);
                    if (r.ReportPath.Length > 0)
                    {
                        File.Delete(r.ReportPath);
                    }
                }
            }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
            return new SetEditResult { Success = false, Issues = proof, Log = r.Log };
        }
        return new SetEditResult
        {
            Success = true,
            OutputRoot = r.OutputRoot,
            ReportPath = r.ReportPath,
            ChangedFiles = r.ChangedFiles,
            Log = r.Log.Concat(new[] { $"Proof: {written} Sounds read back from the new SET: the level words are as planned and no other byte of any Sound changed." }).ToList(),
        };
    }

    /// <summary>Re-reads a SET and checks that only the planned level words differ — anything else is a program failure.</summary>
    public static List<string> Prove(VolumeLevelPlan plan, string outputRoot)
    {
        List<string> issues = new();
        foreach (IGrouping<string, LevelItem> file in plan.Items.Where(i => i.Changes).GroupBy(i => i.BankRel, StringComparer.OrdinalIgnoreCase))
        {
            // Prove rereads the source SET from disk and recomputes the planned words from it, so
            // it checks the output against the original files rather than the session's in-memory
            // edits.
            KorfDocument before = KorfDocument.Load(Path.Combine(plan.Root, file.Key));
            KorfDocument after = KorfDocument.Load(Path.Combine(outputRoot, file.Key));
            foreach (LevelItem item in file)
            {
                byte[] a = before.Items.First(i => i.Slot == item.Slot && i.Kind == 4).Decode();
                KorfItem? got = after.Items.FirstOrDefault(i => i.Slot == item.Slot && i.Kind == 4);
                if (got is null)
                {
                    issues.Add($"'{item.Name}' is missing in the new SET");
                    continue;
                }
                byte[] b = got.Decode();
                // Both versions must have the same length and parse as the Pa700 layout before
                // bytes are compared.
                if (a.Length != b.Length || !Pa700SoundParameters.TryRead(Pa700BlockType, a, out Pa700SoundParameters? sa) || !Pa700SoundParameters.TryRead(Pa700BlockType, b, out Pa700SoundParameters? sb))
                {
                    issues.Add($"'{item.Name}' does not read back");
                    continue;
                }
                if (!NewWords(sa!, item.GainDb, out List<(int Number, int Word)> planned))
                {
                    issues.Add($"'{item.Name}': cannot recompute");
                    continue;
                }
                HashSet<int> changedAt = new();
                foreach ((int number, int word) in planned)
                {
                    int at = Header + (number - 1) * Stride + AmpLevelAt;
                    changedAt.Add(at);
                    changedAt.Add(at + 1);
                    if (System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(at, 2)) != word)
                    {
                        issues.Add($"'{item.Name}' oscillator {number}: level is not as planned");
                    }
                }
                for (int k = 0; k < a.Length; k++)
                {
                    if (a[k] != b[k] && !changedAt.Contains(k))
                    {
                        issues.Add($"'{item.Name}': byte {k} changed");
                        // Only the first unexpected byte is reported for each Sound.
                        break;
                    }
                }
            }
        }
        return issues;
    }

    // The level word is a fraction of maximum amplitude: 32768 = 0 dB, and halving it is 6 dB down.
    private static double Db(int word) => 20 * Math.Log10(word / 32768.0);

    /// <summary>The level that is really reached. The level word stops at 32768 (= 0 dB = maximum), so a Sound
    /// that is already near the peak cannot be made louder by raising the level: the gain it can really take is
    /// only what is left below the maximum. The applied level is recomputed at Apply, so this can never diverge
    /// from what is written.</summary>
    private static double Achievable(string root, LevelItem item, double want, out string note)
    {
        note = "";
        KorfDocument doc = KorfDocument.Load(Path.Combine(root, item.BankRel));
        KorfItem entry = doc.Items.First(i => i.Slot == item.Slot && i.Kind == 4);
        Pa700SoundParameters.TryRead(entry.BlockType, entry.Decode(), out Pa700SoundParameters? sound);
        // The gain available from an oscillator, in dB: full scale is 32768, so it is 20·log10(32768 / word).
        // The louder oscillator is the one that fixes the ceiling, the quieter one the floor.
        double maxGain = sound!.Oscillators.Where(o => o.AmpLevelWord > 0).Min(o => 20 * Math.Log10(32768.0 / o.AmpLevelWord));
        // The floor is the gain that brings an oscillator's word down to 1, the smallest word
        // NewWords accepts; a word of 16384 gives about -84.3 dB, and its ceiling is about +6.0
        // dB.
        double floorGain = sound.Oscillators.Where(o => o.AmpLevelWord > 0).Max(o => 20 * Math.Log10(1.0 / o.AmpLevelWord));
        double applied = Math.Clamp(want, floorGain, maxGain);
        // Only a cut at the ceiling gets a note; clamping at the floor is silent.
        if (applied < want - 0.05)
        {
            note = $"limited: its level is already near the maximum (wanted {want:+0.0;-0.0} dB)";
        }
        // Gains within ±0.05 dB become exactly 0, and others are rounded to 0.1 dB, which is the
        // gain Apply and Prove use.
        double rounded = Math.Round(applied, 1);
        if (rounded > maxGain)
        {
            rounded = Math.Floor(maxGain * 10) / 10;
        }
        return Math.Abs(applied) < 0.05 ? 0 : rounded;
    }

    private static bool NewWords(Pa700SoundParameters sound, double gainDb, out List<(int Number, int Word)> words)
    {
        words = new List<(int, int)>();
        double factor = Math.Pow(10, gainDb / 20.0);
        foreach (Pa700OscillatorParameters o in sound.Oscillators)
        {
            if (o.AmpLevelWord == 0)
            {
                continue;
            }
            int w = (int)Math.Round(o.AmpLevelWord * factor);
            // One oscillator out of the 1..32768 range rejects the whole Sound, so no Sound is
            // ever half-levelled.
            if (w < 1 || w > MaxWord)
            {
                return false;
            }
            words.Add((o.Number, w));
        }
        // A Sound with every level word at 0 yields no updates and counts as a failure.
        return words.Count > 0;
    }

    private static double? Loudness(string root, KmpMultisampleTable kmp, KmpMultisample ms, Dictionary<string, KorfDocument?> pcm, Dictionary<int, double?> cache)
    {
        double sum = 0;
        int count = 0;
        HashSet<int> used = new();
        // At least one zone is read even when the zone count is 0; a sample shared by several
        // zones is counted once.
        foreach (KmpZone zone in kmp.Zones.Skip(ms.FirstZone).Take(Math.Max(1, ms.ZoneCount)))
        {
            if (!zone.HasSample || !used.Add(zone.SampleIndex))
            {
                continue;
            }
            // The cache is shared by every Sound in one Analyze call, so a sample used by many
            // Sounds is decoded once; failures are cached as null too.
            if (!cache.TryGetValue(zone.SampleIndex, out double? db))
            {
                cache[zone.SampleIndex] = db = SampleDb(root, kmp, zone.SampleIndex, pcm);
            }
            if (db is { } value)
            {
                // Averaged in power, not in dB.
                sum += Math.Pow(10, value / 10);
                count++;
            }
        }
        // Example: samples at -6 and -12 dB have powers 0.251 and 0.063, mean 0.157, giving -8.0
        // dB rather than the -9 dB a plain dB average would give.
        return count == 0 ? null : 10 * Math.Log10(sum / count);
    }

    private static double? SampleDb(string root, KmpMultisampleTable kmp, int index, Dictionary<string, KorfDocument?> pcm)
    {
        KmpPrimarySample? prim = kmp.FindPrimarySample(index);
        if (prim is null || !prim.HasPcm)
        {
            return null;
        }
        if (!pcm.TryGetValue(prim.PcmFileName, out KorfDocument? bank))
        {
            string file = Path.Combine(root, "PCM", prim.PcmFileName);
            try { bank = File.Exists(file) ? KorfDocument.Load(file) : null; } catch (InvalidDataException) { bank = null; }
            pcm[prim.PcmFileName] = bank;
        }
        KorfItem? pcmItem = bank?.Items.FirstOrDefault(i => i.Slot == prim.PcmSlot);
        if (pcmItem is null || KorgPcmDecoder.IsEncrypted(pcmItem))
        {
            return null;
        }
        try
        {
            byte[] raw = pcmItem.Decode();
            double fl = 0, fr = 0;
            // Compressed PCM needs coefficients from the primary sample's entry; uncompressed PCM
            // decodes with both set to 0.
            if (KorgPcmDecoder.IsCompressed(raw))
            {
                (fl, fr) = KorgPcmDecoder.Coefficients(prim.Raw);
            }
            Pa5xPcm pcm5 = KorgPcmDecoder.Decode(raw, fl, fr, prim.RootKey);
            int frames = Math.Min(pcm5.Left.Length, Math.Max(1, pcm5.Rate) * 2); // two seconds at most: enough for the level
            // Fewer than 64 frames is too short to measure and counts as unreadable.
            if (frames < 64)
            {
                return null;
            }
            double energy = 0;
            for (int i = 0; i < frames; i++)
            {
                double s = pcm5.Left[i] / 32768.0;
                if (pcm5.Right is not null)
                {
                    // Stereo is mixed to mono before squaring, so channels in opposite phase lower
                    // the measured level.
                    s = (s + pcm5.Right[i] / 32768.0) / 2;
                }
                energy += s * s;
            }
            double rms = Math.Sqrt(energy / frames);
            // An RMS below 1e-6 (-120 dB) is treated as silence, which makes the Sound
            // unmeasurable rather than pulling the median down.
            return rms < 1e-6 ? null : 20 * Math.Log10(rms);
        }
        catch (Exception e) when (e is InvalidDataException or ArgumentException or IndexOutOfRangeException)
        {
            return null;
        }
    }

    private static LevelItem Skip(string rel, KorfItem it, string why) => new(rel, it.Slot, it.Name, 0, 0, why, "");
    private static VolumeLevelPlan Refuse(string root, string why) => new() { Root = root, Refused = why };
    private static SetEditResult Fail(string why) => new() { Success = false, Issues = new[] { why } };
}
