/*
 * Captures patches note by note and stores each note as a 16-bit stereo WAV in a folder named from
 * msb, lsb and program. Save trims the silence from a raw interleaved capture, writes it at Rate,
 * and then drops that note's cached take so the next Load reads the new file. TakeFor picks the
 * note's own file, or for a melodic sound the nearest file within six semitones, and Load reads
 * and caches it under the lock that Save also uses. Sequence joins every note into one mono
 * buffer.
 */
using System.Buffers.Binary;

namespace TORLEVEX.App.Audio;

public sealed class Pa700Captures
{
    public const int Rate = 44_100;
    /// <summary>
    /// The shared instance keeps its captures in a folder under local application data.
    /// </summary>
    public static Pa700Captures App { get; } = new(Path.Combine(AppSettings.DataRoot(Environment.SpecialFolder.LocalApplicationData), "pa700-captures"));

    private readonly string _root;
    /// <summary>
    /// Keyed by CacheKey and guarded by _lock; files are read outside the lock, so two threads may
    /// both read a note and the later store wins.
    /// </summary>
    private readonly Dictionary<string, Pa700Take> _loaded = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _lock = new();

    public Pa700Captures(string root) { _root = root; }
    /// <summary>
    /// The program is padded to three digits, so msb 0, lsb 0, program 5 gives "0-0-005".
    /// </summary>
    public string Folder(int msb, int lsb, int program) => Path.Combine(_root, $"{msb}-{lsb}-{program:D3}");
    public int Count(int msb, int lsb, int program)
    {
        var folder = Folder(msb, lsb, program);
        return Directory.Exists(folder) ? Directory.GetFiles(folder, "*.wav").Length : 0;
    }

    /// <summary>Every recorded note of the patch, spliced in name order with no glide between them. Null when the patch has no recordings at all. Each note contributes 350 ms, and stereo is summed to mono on arrival.</summary>
    public short[]? Sequence(int msb, int lsb, int program)
    {
        var folder = Folder(msb, lsb, program);
        if (!Directory.Exists(folder)) return null;
        var names = Directory.GetFiles(folder, "*.wav").Select(f => Path.GetFileNameWithoutExtension(f)).OrderBy(n => n).ToList();
        if (names.Count == 0) return null;
        // 15435 frames is 350 ms at 44.1 kHz (0.35 × 44100); every kept note gets exactly this
        // much room.
        var output = new List<short>(names.Count * 15435);
        foreach (var name in names)
        {
            // File names that are not whole numbers are skipped; the three-digit names sort in
            // note order.
            if (!int.TryParse(name, out var note)) continue;
            if (TakeFor(false, msb, lsb, program, note) is not { } take) continue;
            var frames = Math.Min(15435, take.Left.Length);
            var start = output.Count;
            // The slot starts as zeros, so a take shorter than 350 ms ends in silence; the take's
            // own rate is not converted.
            output.AddRange(new short[15435]);
            for (var i = 0; i < frames; i++) { var s = (take.Left[i] + take.Right[i]) / 2; output[start + i] = (short)Math.Clamp(s, short.MinValue, short.MaxValue); }
        }
        // Still null when no file name gave a playable take.
        return output.Count != 0 ? output.ToArray() : null;
    }

    /// <summary>A drum plays only its own note. Any other note with no sample of its own takes the nearest recording within six semitones, transposed the difference.</summary>
    public Pa700Take? TakeFor(bool drum, int msb, int lsb, int program, int note)
    {
        if (drum)
        {
            return Load(msb, lsb, program, note) is { } drumHit ? drumHit with { Semitones = 0 } : null;
        }
        // Starting the score at 7 lets any distance up to 6 win; with strict less-than a tie keeps
        // the lower note, so note 60 with files 57 and 63 picks 57 and shifts it up 3.
        int found = -1, score = 7;
        // The search window is clamped to MIDI notes 0 to 127.
        for (var n = Math.Max(0, note - 6); n <= Math.Min(127, note + 6); n++)
        {
            if (!File.Exists(Path.Combine(Folder(msb, lsb, program), $"{n:D3}.wav"))) continue;
            var d = Math.Abs(n - note);
            if (d < score) { score = d; found = n; }
        }
        if (found < 0) return null;
        return Load(msb, lsb, program, found) is { } take ? take with { Semitones = note - found } : null;
    }

    /// <summary>One cached take per (patch, note); saving a note drops its cached take.</summary>
    private Pa700Take? Load(int msb, int lsb, int program, int note)
    {
        var key = CacheKey(msb, lsb, program, note);
        lock (_lock) { if (_loaded.TryGetValue(key, out var hit)) return hit; }
        var path = Path.Combine(Folder(msb, lsb, program), $"{note:D3}.wav");
        // Missing or rejected files are not cached, so a later call tries the file again.
        if (!File.Exists(path)) return null;
        if (ReadWav(path) is not var (l, r, rate)) return null;
        var loaded = new Pa700Take(l, r, rate, 0);
        lock (_lock) _loaded[key] = loaded;
        return loaded;
    }
    private static string CacheKey(int msb, int lsb, int program, int note) => $"{msb}-{lsb}-{program:D3}-{note:D3}";

    /// <summary>What is kept of a note: the silence either side is cut. The threshold is eight times the clip's opening peak, kept within 400-2500; a clip never louder than three times that, or 1200, holds nothing.</summary>
    public static Pa700Take? Trim(short[] interleaved, int rate)
    {
        if (interleaved.Length < 4 || rate < 1000) return null;
        var frames = interleaved.Length / 2;
        // The opening peak is measured over the first 10 ms, which is 441 frames at 44.1 kHz.
        var head = Math.Min(frames, rate / 100);
        var opening = 0;
        for (var i = 0; i < head * 2; i++) opening = Math.Max(opening, Math.Abs((int)interleaved[i]));
        // An opening peak of 100 gives a threshold of 800, so the clip must reach 2400; a peak of
        // 20 clamps to 400 and needs 1200.
        var threshold = Math.Clamp(opening * 8, 400, 2500);
        var loud = 0;
        for (var i = 0; i < frames * 2; i++) loud = Math.Max(loud, Math.Abs((int)interleaved[i]));
        if (loud < Math.Max(threshold * 3, 1200)) return null;
        var first = 0;
        while (first < frames && FramePeak(interleaved, first) < threshold) first++;
        var last = frames - 1;
        while (last > first && FramePeak(interleaved, last) < threshold / 2) last--;
        // Adds 2.5 ms before the onset and 40 ms after the tail, which is 110 and 1764 frames at
        // 44.1 kHz.
        first = Math.Max(0, first - rate / 400);
        last = Math.Min(frames - 1, last + rate / 25);
        var count = last - first + 1;
        var l = new short[count];
        var r = new short[count];
        for (var i = 0; i < count; i++) { l[i] = interleaved[(first + i) * 2]; r[i] = interleaved[(first + i) * 2 + 1]; }
        return new Pa700Take(l, r, rate, 0);
    }
    /// <summary>
    /// Takes the louder of the two channels; the int cast keeps Abs of -32768 in range.
    /// </summary>
    private static int FramePeak(short[] interleaved, int frame) => Math.Max(Math.Abs((int)interleaved[frame * 2]), Math.Abs((int)interleaved[frame * 2 + 1]));

    public bool Save(int msb, int lsb, int program, int note, short[] interleaved)
    {
        // Returns false and writes nothing when Trim finds no sound.
        if (Trim(interleaved, Rate) is not { } take) return false;
        var folder = Folder(msb, lsb, program);
        Directory.CreateDirectory(folder);
        WriteWav(Path.Combine(folder, $"{note:D3}.wav"), take.Left, take.Right, Rate);
        lock (_lock) _loaded.Remove(CacheKey(msb, lsb, program, note));
        return true;
    }

    public static void WriteWav(string path, short[] left, short[] right, int rate)
    {
        // Samples beyond the shorter channel are dropped.
        var frames = Math.Min(left.Length, right.Length);
        var data = frames * 4;
        // A 44-byte header for PCM format 1 with 2 channels, a byte rate of rate × 4, a block
        // align of 4 and 16 bits.
        var bytes = new byte[44 + data];
        "RIFF"u8.CopyTo(bytes); BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(4), 36 + data);
        "WAVEfmt "u8.CopyTo(bytes.AsSpan(8)); BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(16), 16);
        BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan(20), 1); BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan(22), 2);
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(24), rate); BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(28), rate * 4);
        BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan(32), 4); BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan(34), 16);
        "data"u8.CopyTo(bytes.AsSpan(36)); BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(40), data);
        for (var i = 0; i < frames; i++)
        {
            BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan(44 + i * 4), left[i]);
            BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan(46 + i * 4), right[i]);
        }
        File.WriteAllBytes(path, bytes);
    }

    public static (short[] Left, short[] Right, int Rate)? ReadWav(string path)
    {
        var b = File.ReadAllBytes(path);
        // Only the first byte and the format code are checked; the samples are taken to begin at
        // byte 44.
        if (b.Length < 44 || b[0] != 'R' || b[20] != 1) return null;
        var rate = BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(24));
        var bits = BinaryPrimitives.ReadInt16LittleEndian(b.AsSpan(34));
        if (BinaryPrimitives.ReadInt16LittleEndian(b.AsSpan(22)) != 2 || bits != 16 || rate < 1000) return null;
        // A partial frame at the end of the file is ignored.
        var frames = (b.Length - 44) / 4;
        var l = new short[frames];
        var r = new short[frames];
        for (var i = 0; i < frames; i++) { l[i] = BinaryPrimitives.ReadInt16LittleEndian(b.AsSpan(44 + i * 4)); r[i] = BinaryPrimitives.ReadInt16LittleEndian(b.AsSpan(46 + i * 4)); }
        return (l, r, rate);
    }
}
