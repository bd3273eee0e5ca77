namespace TORLEVEX.Core.Format.Style;

/// <summary>
/// Chord quality codes, with chord recognition, chord suffixes and the retuning of notes to a
/// chord.
/// </summary>
public static class StyleChord
{
    public const int Major = 0;
    public const int Maj7 = 2;
    public const int Sus4 = 4;
    public const int Sus2 = 5;
    public const int Minor = 7;
    public const int Min7 = 9;
    public const int Min7b5 = 10;

    public const int Dominant7 = 12;
    public const int Dominant7b5 = 13;
    /// <summary>7sus4.</summary>
    public const int Sus7 = 14;
    public const int Dim7 = 15;
    public const int Aug = 17;

    /// <summary>Semitones in an octave, the modulus of every pitch-class calculation here.</summary>
    private const int Octave = 12;

    /// <summary>True for minor-family chords (minor, m7, m7b5, dim).</summary>
    public static bool IsMinorFamily(int type)
        => type is Minor or Min7 or Min7b5 or Dim7;

    public static string Suffix(int type) => type switch
    {
        Minor => "m",
        Min7 => "m7",
        Min7b5 => "m7b5",
        Maj7 => "maj7",
        Dominant7 => "7",
        Dominant7b5 => "7b5",
        Sus4 => "sus4",
        Sus2 => "sus2",
        Sus7 => "7sus4",
        Dim7 => "dim",
        Aug => "aug",
        _ => ""
    };

    /// <summary>
    /// Names the chord a hand is fingering. Every held pitch class is tried as the root; the
    /// reading whose chord tones cover the most held notes wins, fewer extra notes rank higher,
    /// and the lowest key's pitch class breaks ties. Accepts any key set; only keys 0..127
    /// contribute.
    /// </summary>
    public static (int Root, int ChordType) RecognizeHeld(IEnumerable<int> keys)
    {
        int[] valid = keys.Where(key => key is >= 0 and <= 127).ToArray();
        // Keys outside 0..127 have already been dropped; when none remain, the result is C major
        // (0, Major).
        if (valid.Length == 0) return (0, Major);
        // Keys are non-negative here, so the remainder is already a pitch class 0..11.
        int bass = valid.Min() % Octave;
        int[] pitches = [.. valid.Select(key => key % Octave).Distinct()];

        int root = bass;
        int type = Major;
        int bestScore = int.MinValue;
        foreach (int candidate in pitches)
        {
            HashSet<int> intervals = [.. pitches.Select(p => (p - candidate + Octave) % Octave)];
            int recognized = Recognize(intervals);
            // Each covered chord tone is worth 10, far more than the one-point bass bonus, so the
            // bass only decides between readings that cover equally. intervals.Count is the same
            // for every candidate. For C E G, root C scores 3*10-3+1=28, while root E (Minor) and
            // root G (Sus4) each score 17.
            int score = ChordTones(recognized).Count(intervals.Contains) * 10 - intervals.Count
                + (candidate == bass ? 1 : 0);
            // Strict comparison keeps the earlier candidate on an exact tie, in the order keys
            // first appear.
            if (score > bestScore)
            {
                bestScore = score;
                root = candidate;
                type = recognized;
            }
        }
        return (root, type);
    }

    /// <summary>
    /// Identifies the chord formed by <paramref name="pitchClassesFromRoot"/>, given as
    /// intervals from the root (duplicates are ignored).
    /// </summary>
    public static int Recognize(IEnumerable<int> pitchClassesFromRoot)
    {
        // A set passed in is used directly, without copying.
        IReadOnlySet<int> pcs = pitchClassesFromRoot as IReadOnlySet<int>
            ?? pitchClassesFromRoot.ToHashSet();
        bool Has(int n) => pcs.Contains(n);

        bool maj3 = Has(4), m3 = Has(3), p5 = Has(7), tTone = Has(6),
             aug5 = Has(8), m7 = Has(10), maj7 = Has(11),
             p4 = Has(5), M2 = Has(2);
        // Order matters. The sus forms need both thirds absent, Min7b5 must precede Dim7 and Min7
        // since its tones satisfy both, and Dominant7b5 must precede Dominant7.
        if (!maj3 && !m3 && p4 && m7) return Sus7;
        if (!maj3 && !m3 && p4) return Sus4;
        if (!maj3 && !m3 && M2 && p5) return Sus2;
        if (m3 && tTone && m7) return Min7b5;
        if (m3 && tTone) return Dim7;
        // Aug needs the fifth absent; with interval 7 present the set falls through to the later
        // checks.
        if (maj3 && aug5 && !p5) return Aug;
        if (m3 && m7) return Min7;
        if (maj3 && tTone && m7) return Dominant7b5;
        if (maj3 && m7) return Dominant7;
        if (maj3 && maj7) return Maj7;
        if (m3) return Minor;
        return Major;
    }

    /// <summary>
    /// Recolours a note to the chord quality and root in the default note-transposing mode (8).
    /// </summary>
    /// <returns>The recoloured key, kept inside 0 to 127; keys outside that range are returned
    /// unchanged.</returns>
    public static int Retune(int key, int chordType, int root)
        => Retune(key, chordType, root, 8);

    /// <summary>
    /// Recolours a note according to a note-transposing mode: mode 1 only shifts the note by the
    /// root, mode 7 snaps the note to the nearest chord tone, and every other mode adjusts the
    /// note to the chord quality and then shifts it by the root. Roots above 6 shift downwards.
    /// </summary>
    /// <returns>The recoloured key, kept inside 0 to 127; keys outside that range are returned
    /// unchanged.</returns>
    public static int Retune(int key, int chordType, int root, int ntt)
    {
        // Out-of-range keys bypass clamping and come back unchanged.
        if (key is < 0 or > 127) return key;
        if (ntt == 1)
            return Math.Clamp(
                key + (root > 6 ? root - Octave : root), 0, 127);
        if (ntt == 7)
            return NearestChordTone(key, chordType, root);
        // The second remainder keeps pc in 0..11. This is the key's own pitch class, taken before
        // the root shift.
        int pc = ((key % Octave) + Octave) % Octave;
        // Example: key 64 (pitch class 4), Minor, root 2: Delta gives -1 and the root gives +2, so
        // the result is 65.
        return Math.Clamp(
            key + Delta(pc, chordType) + (root > 6 ? root - Octave : root),
            0, 127);
    }

    /// <summary>
    /// Snaps a note to the nearest note belonging to the chord within six semitones, preferring
    /// the lower neighbour on a tie.
    /// </summary>
    private static int NearestChordTone(int key, int chordType, int root)
    {
        int[] tones = ChordTones(chordType);
        int best = key;
        // 99 exceeds any reachable distance, so when no chord tone lies within six semitones and
        // inside 0..127, the key is returned unchanged.
        int bestDistance = 99;
        for (int d = -6; d <= 6; d++)
        {
            int candidate = key + d;
            if (candidate is < 0 or > 127) continue;
            // Subtracting the root makes the pitch class relative to the root, matching
            // ChordTones.
            int pc = ((candidate % Octave - root) + Octave) % Octave;
            int distance = Math.Abs(d);
            if (tones.Contains(pc) && (distance < bestDistance
                || (distance == bestDistance && d < 0)))
            {
                bestDistance = distance;
                best = candidate;
            }
        }
        return best;
    }

    /// <summary>
    /// Chromatic steps applied to a note's pitch class in the default note-transposing mode,
    /// by chord type.
    /// </summary>
    private static int Delta(int pc, int type) => type switch
    {
        Major => pc == 10 ? -3 : 0,
        Minor => pc == 4 ? -1 : 0,
        Min7 => pc is 4 or 11 ? -1 : 0,
        Min7b5 => pc is 4 or 7 or 11 ? -1 : 0,
        Dominant7 => pc == 11 ? -1: 0,
        Dominant7b5 => pc is 7 or 11 ? -1 : 0,
        Dim7 => pc is 4 or 7 ? -1 : pc == 11 ? -2 : 0,
        Aug => pc == 7 ? 1 : 0,
        Sus4 => pc == 4 ? 1 : 0,
        Sus2 => pc == 4 ? -2 : 0,
        Sus7 => pc == 4 ? 1 : pc == 11 ? -1 : 0,
        _ => 0
    };

    /// <summary>
    /// The pitch classes, as steps from the root, that belong to the chord.
    /// </summary>
    private static int[] ChordTones(int type) => type switch
    {
        Minor => [0, 3, 7],
        Min7 => [0, 3, 7, 10],
        Min7b5 => [0, 3, 6, 10],
        Maj7 => [0, 4, 7, 11],
        Dominant7 => [0, 4, 7, 10],
        Dominant7b5 => [0, 4, 6, 10],
        Dim7 => [0, 3, 6, 9],
        Aug => [0, 4, 8],
        Sus4 => [0, 5, 7],
        Sus2 => [0, 2, 7],
        Sus7 => [0, 5, 7, 10],
        // major triad, also the fallback
        _ => [0, 4, 7]
    };
}
