using System.Globalization;
using System.Text;

namespace TORLEVEX.Core.Sampling;

/// <summary>
/// Splits one sample at chosen archive frames into as many new samples as there are parts, in one
/// new folder — the source is never modified or moved. Frame positions stay relative to the
/// source file.
/// </summary>
public static class TimeSliceExport
{
    /// <summary>The name of the text file written next to the parts when asked for.</summary>
    public const string PointsFileName = "slice points.txt";

    /// <summary>
    /// The chop points that should be used, as given, in ascending order and without doubles — the
    /// ends of the range are not chops and a point outside the range has no place.
    /// </summary>
    public static IReadOnlyList<int> Normalize(IEnumerable<int> points, int start, int end)
        => [.. points.Where(p => p > start && p < end).Distinct().Order()];

    /// <summary>
    /// The part of <paramref name="start"/>..<paramref name="end"/> between one chop and the next,
    /// in ascending frame order, tiling the range with no overlap and nothing left out.
    /// </summary>
    public static IReadOnlyList<SliceRange> Slices(IEnumerable<int> points, int start, int end)
    {
        // An empty or reversed range gives no parts at all, rather than one empty part.
        if (end <= start) return [];
        var cut = Normalize(points, start, end);
        var slices = new List<SliceRange>(cut.Count + 1);
        var at = start;
        foreach (var p in cut)
        {
            slices.Add(new(at, p));
            at = p;
        }
        // The last part is always added, so no chops give one part covering the whole range.
        // Points {30, 10, 30, 0} over 0..50 give 0..10, 10..30 and 30..50.
        slices.Add(new(at, end));
        return slices;
    }

    /// <summary>
    /// The file name of part <paramref name="index"/> — zero based —, beside the other
    /// <paramref name="count"/> parts: the source name with its number added as <c>_01</c>,
    /// <c>_02</c>, and so on, padded so that the names sort in the same order as the numbers.
    /// </summary>
    public static string SliceFileName(string name, int index, int count)
    {
        // Drops the last four characters of the name, the extension it is expected to end with; a
        // name shorter than four characters throws here.
        var stem = TakeEdit.FileName(name)[..^4];
        // The padding grows with the part count. With 9 parts the names run _01.._09; with 150
        // parts they run _001.._150. Index 0 becomes _01.
        var width = Math.Max(2, count.ToString(CultureInfo.InvariantCulture).Length);
        return $"{stem}_{(index + 1).ToString("D" + width, CultureInfo.InvariantCulture)}.wav";
    }

    /// <summary>
    /// The chops, in the form of the text file written next to the parts: a header, then one line
    /// per part with the name it was written under, its first frame, its length in frames and its
    /// start in seconds. Numbers are written in the invariant culture.
    /// </summary>
    public static string PointsText(
        string sourceName, int rate, int channels, IReadOnlyList<SliceRange> slices,
        IReadOnlyList<string> fileNames)
    {
        var inv = CultureInfo.InvariantCulture;
        var sb = new StringBuilder();
        // Lines always end in CR LF, whatever the platform.
        sb.Append("Korg Set Manager - Time Slice").Append("\r\n");
        sb.Append("Source: ").Append(sourceName).Append("\r\n");
        sb.Append(inv, $"Rate: {rate} Hz, channels: {channels}, slices: {slices.Count}").Append("\r\n");
        sb.Append("Columns: file; first frame; frames; start in seconds (frames are counted in the source file)")
            .Append("\r\n");
        // fileNames needs at least one entry per slice.
        for (var i = 0; i < slices.Count; i++)
            sb.Append(inv, $"{fileNames[i]}; {slices[i].Start}; {slices[i].Frames}; " +
                      $"{slices[i].Start / (double)rate:0.######}").Append("\r\n");
        return sb.ToString();
    }

    /// <summary>The outcome of an export: the new folder and the names of the parts written in it.</summary>
    public sealed record Result(string Folder, IReadOnlyList<string> Files, bool WrotePoints);

    /// <summary>
    /// Writes the parts of <paramref name="wav"/> at <paramref name="slices"/> as new samples in a
    /// new folder inside <paramref name="parentFolder"/> — call it with <see cref="Slices"/> and
    /// the chops used. Every part must fit the audio and be longer than zero frames. The folder is
    /// named after the source file and is taken by number when one already exists by that name;
    /// every file is written under a temporary name first, and a failure in the middle removes
    /// what was already written.
    /// </summary>
    public static Result Export(
        string parentFolder, string name, EditableWav wav, IReadOnlyList<SliceRange> slices,
        bool writePoints, string sourceName)
    {
        ArgumentNullException.ThrowIfNull(wav);
        if (slices.Count == 0)
            throw new ArgumentException("There is nothing to write.", nameof(slices));
        // End <= Start rejects zero-length parts, so every file holds at least one frame.
        if (slices.Any(s => s.Start < 0 || s.End > wav.Frames || s.End <= s.Start))
            throw new ArgumentOutOfRangeException(nameof(slices), "A slice does not fit the audio.");
        var parent = Path.GetFullPath(parentFolder);
        if (!Directory.Exists(parent))
            throw new DirectoryNotFoundException($"The folder does not exist: {parent}");

        var folder = NewFolder(parent, TakeEdit.FileName(name)[..^4]);
        // The names are built once so that the files and the points text always agree.
        var fileNames = slices.Select((_, i) => SliceFileName(name, i, slices.Count)).ToArray();
        var written = new List<string>();
        try
        {
            for (var i = 0; i < slices.Count; i++)
            {
                var part = new EditableWav(wav.Rate, wav.Channels,
                    TakeEdit.Trim(wav.Samples, wav.Channels, slices[i].Start, slices[i].End));
                WriteNew(Path.Combine(folder, fileNames[i]), EditableWavWriter.Encode(part), written);
            }
            if (writePoints)
                WriteNew(Path.Combine(folder, PointsFileName),
                    Encoding.UTF8.GetBytes(PointsText(sourceName, wav.Rate, wav.Channels, slices, fileNames)), written);
            return new Result(folder, fileNames, writePoints);
        }
        catch
        {
            // Delete errors are swallowed so the original exception is the one rethrown. The
            // non-recursive folder delete fails, and is ignored, when the folder still holds
            // anything.
            foreach (var path in written)
                try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            try { Directory.Delete(folder); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            throw;
        }
    }

    /// <summary>A new empty folder, by number — "Name slices", then "Name slices (2)" and so on.</summary>
    private static string NewFolder(string parent, string stem)
    {
        // Numbers 1 to 999 are tried; after that the export gives up.
        for (var n = 1; n < 1000; n++)
        {
            var folder = Path.Combine(parent, n == 1 ? stem + " slices" : $"{stem} slices ({n})");
            // A file with the folder's name also counts as taken.
            if (File.Exists(folder) || Directory.Exists(folder)) continue;
            Directory.CreateDirectory(folder);
            return folder;
        }
        throw new IOException("Too many folders with this name already exist; choose another place.");
    }

    /// <summary>
    /// Writes the new file with a temporary name beside it and gives the final name only when all
    /// the bytes are there, so nothing is left half written.
    /// </summary>
    private static void WriteNew(string path, byte[] bytes, List<string> written)
    {
        // The dot prefix and the GUID keep the temporary name apart from every part name. It sits
        // in the same folder, so the move only renames the file.
        var temp = Path.Combine(Path.GetDirectoryName(path)!, $".{Path.GetFileName(path)}.{Guid.NewGuid():N}.tmp");
        try
        {
            File.WriteAllBytes(temp, bytes);
            // With overwrite set to false, an existing file under the final name makes this throw
            // instead of being replaced.
            File.Move(temp, path, false);
            // A path is recorded only after the move, so the cleanup deletes only files this call
            // created.
            written.Add(path);
        }
        finally
        {
            // After a successful move the temporary file is gone; only a failed write or move
            // leaves it behind.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
}
