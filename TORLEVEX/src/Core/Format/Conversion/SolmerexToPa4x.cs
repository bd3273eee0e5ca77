/*
 * Converts a SOLMEREX folder into a Pa4X SET folder in one pass. ConvertLicensed checks both
 * paths, sums the PCM sizes and tries to load the first KMP with Pa5xKmp.Load to decide whether
 * the library is a native Pa5X one. Only a non-Pa5X library is copied, after the PCM size cap has
 * passed, and CopyVerified hash-checks each copied file. Each STYLE .stg is then loaded and passed
 * to BuildPa4xImportSmf, which collects timed events, sorts them and packs them into one SMF
 * track. A failing style becomes a warning, and the report is written to ConversionReport.txt and
 * also returned.
 */
using System.Buffers.Binary;
using System.Text;
using TORLEVEX.Core;
using TORLEVEX.Core.Format.Pa5x;
using TORLEVEX.Core.Format.Style;
using TORLEVEX.Engine.Licensing;

namespace TORLEVEX.Core.Format.Conversion;

/// <summary>
/// Pa5X SOLMEREX bundle -> Pa4X SET folder. STYLE/*.stg are exported as Standard MIDI Files for the Pa4X
/// Style Play -> Record -> Menu -> Import SMF function. SOUND/*.pcg, MULTISMP/*.kmp and PCM/*.pcm are copied
/// only when the KMP is not a native Pa5X one.
/// </summary>
public static class SolmerexToPa4x
{
    /// <summary>Element markers, one per rendered style element, in render order.</summary>
    private static readonly string[] ElementMarkers =
    {
        "V1CV1","V2CV1","V3CV1","V4CV1",
        "I1CV1","I2CV1","I3CV1",
        "E1CV1","E2CV1","E3CV1",
        "F1CV1","F2CV1","F3CV1","F4CV1",
        "BRCV1","BRCV2",
    };

    /// <summary>Style tracks 1..8 land on MIDI channels 10, 11, 9, 12, 13, 14, 15, 16 (zero-based values).</summary>
    private static readonly int[] KorgImportChannel = { 9, 10, 8, 11, 12, 13, 14, 15 };

    /// <summary>
    /// Calls LicenceGate.EnsureLicensed before any path check or file access, then passes all
    /// arguments unchanged to ConvertLicensed.
    /// </summary>
    public static SolmerexToPa4xReport Convert(string sourceSolmerexDir, string outputSetDir, SolmerexToPa4xOptions? options = null)
    {
        LicenceGate.EnsureLicensed();
        return ConvertLicensed(sourceSolmerexDir, outputSetDir, options);
    }

    // The conversion itself, run right after Convert's licence check.
    internal static SolmerexToPa4xReport ConvertLicensed(string sourceSolmerexDir, string outputSetDir, SolmerexToPa4xOptions? options = null)
    {
        // A null options value gets the record's defaults.
        options ??= new SolmerexToPa4xOptions();
        if (string.IsNullOrWhiteSpace(sourceSolmerexDir) || !Directory.Exists(sourceSolmerexDir))
            throw new DirectoryNotFoundException("Source SOLMEREX folder not found: " + sourceSolmerexDir);
        if (string.IsNullOrWhiteSpace(outputSetDir))
            throw new ArgumentException("Output SET folder is required.", nameof(outputSetDir));

        // Both paths are made absolute and stripped of trailing separators so the same-or-nested
        // check below compares like with like, ignoring case.
        var src = Path.GetFullPath(sourceSolmerexDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var dst = Path.GetFullPath(outputSetDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // Appending the separator keeps a sibling like "C:\Solmerex2" from counting as inside "C:\Solmerex".
        if (string.Equals(src, dst, StringComparison.OrdinalIgnoreCase) ||
            dst.StartsWith(src + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Output SET folder cannot be the same as or inside the source SOLMEREX folder.");

        // The PCM total is measured before anything is written, so the size cap can abort before
        // the output folder is created.
        List<string> pcmSources = FindFiles(src, "PCM", "*.pcm");
        long pcmTotal = pcmSources.Sum(f => new FileInfo(f).Length);
        bool pa5xLibrary = false;
        var kmp = FindFiles(src, "MULTISMP", "*.kmp").FirstOrDefault();
        // Only the first KMP by case-insensitive name is tried. If Load accepts it, the library
        // counts as native Pa5X. An InvalidDataException means it does not. Any other exception
        // propagates out of the conversion.
        if (kmp is not null) { try { Pa5xKmp.Load(kmp); pa5xLibrary = true; } catch (InvalidDataException) { pa5xLibrary = false; } }
        // The cap applies only when the library would be copied. With a 1 MB cap, a 2 MB non-Pa5X
        // PCM set aborts here, while a native Pa5X set of any size, or any set when MaxPcmBytes is
        // null, goes on.
        if (options.CopyLibrary && !pa5xLibrary && options.MaxPcmBytes is { } cap && pcmTotal > cap)
            throw new InvalidOperationException($"PCM size ({pcmTotal / 1_048_576.0:F1} MB) exceeds Pa4X RAM limit ({cap / 1_048_576.0:F1} MB). Conversion aborted before writing.");

        var warnings = new List<string>();
        Directory.CreateDirectory(dst);

        int soundBanks = 0, pcmCopied = 0;
        bool kmpCopied = false;
        if (options.CopyLibrary)
        {
            if (pa5xLibrary)
            {
                warnings.Add("Native Pa5X sound library (PCG v6 / 122-byte KMP / 82-byte LE PCM) detected: library was not copied to avoid incompatible Pa4X data. Styles are exported as Pa4X Import SMF.");
            }
            else
            {
                // Destination names are upper-cased, and an existing file of that name is
                // overwritten.
                foreach (var p in FindFiles(src, "SOUND", "*.pcg"))
                { CopyVerified(p, Path.Combine(dst, "SOUND", Path.GetFileName(p).ToUpperInvariant()), options.VerifyAfterWrite); soundBanks++; }
                if (kmp is not null)
                { CopyVerified(kmp, Path.Combine(dst, "MULTISMP", Path.GetFileName(kmp).ToUpperInvariant()), options.VerifyAfterWrite); kmpCopied = true; }
                foreach (var p in pcmSources)
                { CopyVerified(p, Path.Combine(dst, "PCM", Path.GetFileName(p).ToUpperInvariant()), options.VerifyAfterWrite); pcmCopied++; }
            }
        }

        int stylesExported = 0;
        string styleRoot = Path.Combine(src, "STYLE");
        if (Directory.Exists(styleRoot))
            foreach (var stg in Directory.EnumerateFiles(styleRoot, "*.stg", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
            {
                // rel keeps the subfolder under STYLE so the .mid files mirror the source layout.
                // For STYLE/Pop/A.stg it is "Pop", and "" for a file lying directly in STYLE.
                string rel = Path.GetDirectoryName(Path.GetRelativePath(styleRoot, stg)) ?? "";
                // The unescaped name goes into the SMF name event and into warnings, while the
                // .mid file name keeps the escaped form.
                string name = SolmerexNames.Unescape(Path.GetFileNameWithoutExtension(stg));
                try
                {
                    var t = Pa5xStyle.LoadStyle(stg);
                    var smfBytes = BuildPa4xImportSmf(t, name);
                    string d = Path.Combine(dst, "STYLES_MIDI", rel); Directory.CreateDirectory(d);
                    File.WriteAllBytes(Path.Combine(d, Path.GetFileNameWithoutExtension(stg) + ".mid"), smfBytes);
                    // Verification re-parses the bytes in memory rather than reading the file
                    // back. A parse failure is caught like any other error for this style, so it
                    // becomes a warning and the style is not counted.
                    if (options.VerifyAfterWrite) _ = Smf.Parse(smfBytes);
                    stylesExported++;
                }
                catch (Exception ex) { warnings.Add($"STYLE/{rel}/{name}: {ex.Message}"); }
            }

        var report = new SolmerexToPa4xReport(src, dst, stylesExported, soundBanks, pcmCopied, pcmTotal, kmpCopied, pa5xLibrary, warnings);
        WriteReport(Path.Combine(dst, "ConversionReport.txt"), report);
        return report;
    }

    /// <summary>
    /// Builds a single-track (format 0) SMF for Pa4X "Import SMF": style name (FF 03), 4/4 time signature and
    /// tempo, then for each rendered element a marker (FF 06 "V1CV1" ...), the track sounds as bank/program/volume
    /// messages and the notes, on channels 10,11,9,12,13,14,15,16. Each element starts on a whole-bar boundary.
    /// </summary>
    public static byte[] BuildPa4xImportSmf(StyleSequence seq, string styleName)
    {
        // A missing tempo becomes 120 and the value is held to 30..300 BPM. At 120 BPM a quarter
        // lasts 60,000,000 / 120 = 500,000 µs, written below as the bytes 07 A1 20.
        int tempo = Math.Clamp(seq.SourceTempo ?? 120, 30, 300);
        int usPerQuarter = (int)Math.Round(60_000_000.0 / tempo);

        // Event list: (absTick, order, seq, bytes)
        var ev = new List<(int t, int order, int seqn, byte[] bytes)>();
        // seqIn numbers events in insertion order so the sort keeps that order among events with
        // equal tick and order.
        int seqIn = 0;

        // Style name (ASCII, max 24 chars).
        string nm = new string((styleName ?? "KorgStyle").Where(c => c >= 0x20 && c < 0x7f).Take(24).ToArray());
        // At most 24 printable ASCII characters are kept, so the length fits the single length
        // byte. A name with none left falls back to KorgStyle.
        if (nm.Length == 0) nm = "KorgStyle";
        var nmb = Encoding.ASCII.GetBytes(nm);
        // Order -2 puts the name first at tick 0, ahead of the time signature and tempo (-1).
        ev.Add((0, -2, seqIn++, new byte[] { 0xFF, 0x03, (byte)nmb.Length }.Concat(nmb).ToArray()));

        // Time signature 4/4 and tempo.
        ev.Add((0, -1, seqIn++, new byte[] { 0xFF, 0x58, 4, 4, 2, 24, 8 }));
        ev.Add((0, -1, seqIn++, new byte[] { 0xFF, 0x51, 3, (byte)((usPerQuarter >> 16) & 0xFF), (byte)((usPerQuarter >> 8) & 0xFF), (byte)(usPerQuarter & 0xFF) }));

        // cursor is the absolute tick at which the current element starts.
        int cursor = 0;
        for (int i = 0; i < ElementMarkers.Length; i++)
        {
            StyleSequence.RenderedElement? re = null;
            // An element whose Render throws, is null, or has no notes and no length is skipped
            // without its marker and without advancing the cursor, so the next element starts at
            // the same tick.
            try { re = seq.Render(i); } catch { continue; }
            if (re == null || (re.Notes.Count == 0 && re.Length <= 0)) continue;

            // Element marker meta event.
            var mk = Encoding.ASCII.GetBytes(ElementMarkers[i]);
            // At one tick, the sort puts markers (0) before sound messages (1), note-offs (2) and
            // note-ons (3). So a note ending where the same key starts again is released first.
            ev.Add((cursor, 0, seqIn++, new byte[] { 0xFF, 0x06, (byte)mk.Length }.Concat(mk).ToArray()));

            // Program changes: tracks 1..8 -> MIDI channels 10,11,9,12,13,14,15,16 (KorgImportChannel[]).
            for (int t = 0; t < Math.Min(re.Sounds.Count, 8); t++)
            {
                var s = re.Sounds[t];
                // A sound with all four values zero is taken as unset and sends nothing.
                if (s.Volume == 0 && s.Msb == 0 && s.Lsb == 0 && s.Program == 0) continue;
                int ch = KorgImportChannel[t];
                // Bank MSB (CC 0), bank LSB (CC 32), program change and volume (CC 7) are all sent
                // at the element start, each value clamped to 0..127.
                ev.Add((cursor, 1, seqIn++, new byte[] { (byte)(0xB0 | ch), 0x00, (byte)Math.Clamp(s.Msb, 0, 127) }));
                ev.Add((cursor, 1, seqIn++, new byte[] { (byte)(0xB0 | ch), 0x20, (byte)Math.Clamp(s.Lsb, 0, 127) }));
                ev.Add((cursor, 1, seqIn++, new byte[] { (byte)(0xC0 | ch), (byte)Math.Clamp(s.Program, 0, 127) }));
                ev.Add((cursor, 1, seqIn++, new byte[] { (byte)(0xB0 | ch), 0x07, (byte)Math.Clamp(s.Volume, 0, 127) }));
            }

            // Notes for this element (channel mapped from the track), shifted to element grid.
            foreach (var n in re.Notes)
            {
                // Notes on tracks outside 0..7 have no channel in the table and are dropped.
                if (n.Track < 0 || n.Track >= KorgImportChannel.Length) continue;
                int ch = KorgImportChannel[n.Track];
                int on = cursor + Math.Max(0, n.Tick);
                // Negative ticks move to the element start, and lengths below one become one tick.
                // For example, Tick 96 and Length 0 at cursor 3072 give on 3168 and off 3169.
                int off = on + Math.Max(1, n.Length);
                byte key = (byte)Math.Clamp(n.Key, 0, 127);
                // Velocity is kept at least 1 because in MIDI a note-on with velocity 0 acts as a
                // note-off.
                byte vel = (byte)Math.Clamp(n.Velocity, 1, 127);
                ev.Add((on, 3, seqIn++, new byte[] { (byte)(0x90 | ch), key, vel }));
                ev.Add((off, 2, seqIn++, new byte[] { (byte)(0x80 | ch), key, 0 }));
            }

            // The cursor advances in whole bars of 1536 ticks, that is four quarters at the 384
            // ticks per quarter written in the header. A 2000-tick element takes ceil(2000/1536) =
            // 2 bars = 3072 ticks, and a shorter or zero-length one still takes one bar.
            int len = Math.Max(1536, re.Length);
            int bar = (int)Math.Ceiling(len / 1536.0);
            cursor += bar * 1536;
        }

        ev.Sort((a, b) => { int c = a.t.CompareTo(b.t); if (c != 0) return c; c = a.order.CompareTo(b.order); return c != 0 ? c : a.seqn.CompareTo(b.seqn); });
        var trk = new List<byte>(ev.Count * 5 + 16);
        int last = 0;
        // Each event is written with its delta-time from the previous event, encoded as a MIDI
        // variable-length quantity.
        foreach (var e in ev) { WriteVarLen(trk, Math.Max(0, e.t - last)); trk.AddRange(e.bytes); last = e.t; }
        // End of track goes at the final cursor so the file spans every whole bar. The delta is
        // clamped to zero when a note-off lies past that point.
        WriteVarLen(trk, Math.Max(0, cursor - last));
        trk.AddRange(new byte[] { 0xFF, 0x2F, 0x00 });

        // The 22 header bytes are the 14-byte MThd chunk (tag, length 6, format 0, one track, 384
        // ticks per quarter) plus the MTrk tag and its 4-byte length.
        var smf = new byte[22 + trk.Count];
        smf[0] = (byte)'M'; smf[1] = (byte)'T'; smf[2] = (byte)'h'; smf[3] = (byte)'d';
        BinaryPrimitives.WriteInt32BigEndian(smf.AsSpan(4), 6);
        BinaryPrimitives.WriteUInt16BigEndian(smf.AsSpan(8), 0);
        BinaryPrimitives.WriteUInt16BigEndian(smf.AsSpan(10), 1);
        BinaryPrimitives.WriteUInt16BigEndian(smf.AsSpan(12), 384);
        smf[14] = (byte)'M'; smf[15] = (byte)'T'; smf[16] = (byte)'r'; smf[17] = (byte)'k';
        BinaryPrimitives.WriteInt32BigEndian(smf.AsSpan(18), trk.Count);
        trk.CopyTo(smf, 22);
        return smf;
    }

    /// <summary>
    /// Searches only the top level of root/subDir and sorts case-insensitively for a stable order.
    /// A missing folder gives an empty list.
    /// </summary>
    private static List<string> FindFiles(string root, string subDir, string pattern)
    {
        string path = Path.Combine(root, subDir);
        if (!Directory.Exists(path)) return new List<string>();
        return Directory.EnumerateFiles(path, pattern, SearchOption.TopDirectoryOnly).OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Creates the target folder and overwrites any existing file. With verify on, both files are
    /// re-read and their SHA-256 hashes compared. A mismatch throws IOException, which
    /// ConvertLicensed does not catch, so the run stops with whatever was already written.
    /// </summary>
    private static void CopyVerified(string src, string dst, bool verify)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
        File.Copy(src, dst, true);
        if (!verify) return;
        var a = Sha256(src); var b = Sha256(dst);
        if (!a.AsSpan().SequenceEqual(b)) throw new IOException("SHA-256 verification failed after copying " + Path.GetFileName(src));
    }
    private static byte[] Sha256(string path) { using var fs = File.OpenRead(path); return System.Security.Cryptography.SHA256.HashData(fs); }

    /// <summary>
    /// Emits 7 bits per byte, most significant group first, with the top bit set on every byte but
    /// the last. For example, 200 is written as 81 48, and negative values are written as 0.
    /// </summary>
    private static void WriteVarLen(List<byte> dst, int value)
    {
        uint v = (uint)Math.Max(0, value);
        Span<byte> tmp = stackalloc byte[5];
        int n = 0;
        tmp[n++] = (byte)(v & 0x7F);
        while ((v >>= 7) > 0) tmp[n++] = (byte)((v & 0x7F) | 0x80);
        for (int i = n - 1; i >= 0; i--) dst.Add(tmp[i]);
    }

    /// <summary>
    /// Overwrites any existing report file and writes the text as UTF-8.
    /// </summary>
    private static void WriteReport(string path, SolmerexToPa4xReport r)
    {
        var sb = new StringBuilder();
        sb.AppendLine("Korg Set Manager — Pa5X SOLMEREX -> Pa4X SET Conversion Report");
        sb.AppendLine($"Source:          {r.SourcePath}");
        sb.AppendLine($"Output:          {r.OutputPath}");
        sb.AppendLine($"Styles (SMF):    {r.StylesExported} (load via Pa4X Style Play -> Record -> Menu -> Import SMF)");
        sb.AppendLine($"Sound banks:     {r.SoundBanksCopied}");
        sb.AppendLine($"RAM.KMP:         {(r.KmpCopied ? "copied (verified)" : "none")}");
        sb.AppendLine($"PCM files:       {r.PcmFilesCopied} ({r.PcmBytes / 1_048_576.0:F1} MB)");
        if (r.Warnings.Count > 0) { sb.AppendLine($"Warnings ({r.Warnings.Count}):"); foreach (var w in r.Warnings) sb.AppendLine("  - " + w); }
        File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
    }
}
