using TORLEVEX.Core.Editing;
using TORLEVEX.Core.Format.Conversion;
using TORLEVEX.Engine.Licensing;

namespace TORLEVEX.Engine;

/// <summary>
/// Convert: Pa4X SET → Pa5X SOLMEREX and back, into a new folder, with a report. Read-only on the source:
/// the set is never written, and the output must not be inside it.
/// </summary>
public static class ConvertService
{
    public static ConvertSetInspection Inspect(string path) => ConvertSetDetector.Inspect(path);

    /// <summary>
    /// The suggested name for the new output folder: the source name without its extension,
    /// plus ".SOLMEREX" towards Pa5X or "_Pa4X_ImportSMF" towards Pa4X.
    /// </summary>
    public static string OutputName(string sourcePath, bool toPa5x)
    {
        // Trimming the ending separator lets "Show.SET\" give "Show" rather than an empty name.
        // Only the last extension is dropped: "Show.SET" gives "Show_Pa4X_ImportSMF" or
        // "Show.SOLMEREX".
        string name = Path.GetFileNameWithoutExtension(Path.GetFileName(Path.TrimEndingDirectorySeparator(sourcePath)));
        // A drive root such as "C:\" has no file name, hence the fallback.
        if (name.Length == 0)
            name = "Converted";
        return toPa5x ? name + ".SOLMEREX" : name + "_Pa4X_ImportSMF";
    }

    /// <summary>
    /// Why the output cannot be written, or null when it can: never inside the source set (or holding it),
    /// never inside another set, never on top of a file, never into a folder that exists and has content.
    /// </summary>
    public static string? OutputRefusal(string sourceRoot, string output)
    {
        string full = Path.GetFullPath(output);
        // Never inside the set, never over the set either (the same rule run the other way):
        // writing into the source, or into a folder that holds it, changes the very thing the
        // conversion is read from.
        if (SetEditSession.IsInside(full, sourceRoot)
            || SetEditSession.IsInside(Path.GetFullPath(sourceRoot), full))
            return "The output folder must not be inside the SET that is being converted (or contain it).";
        // The output folder itself may not exist yet, so its parent is what gets checked for lying
        // inside another set.
        string? parent = Path.GetDirectoryName(full);
        if (!string.IsNullOrEmpty(parent) && WriteGuard.InsideSetRefusal(parent) is { } parentRefusal)
            return parentRefusal;
        if (File.Exists(full))
            return "A file with that name exists. Choose another output folder.";
        // An existing empty folder is accepted.
        if (Directory.Exists(full) && Directory.EnumerateFileSystemEntries(full).Any())
            return "That folder already exists and is not empty. The converter never writes into something that exists: choose another folder.";
        return null;
    }

    /// <summary>
    /// Convert the inspected Pa4X SET into <paramref name="outputSolmerexFolder"/> (which must not exist,
    /// or be empty). Returns the structured report; throws on refusal (with the plain reason).
    /// </summary>
    public static Pa4xToSolmerexReport Convert(string sourceSet, string outputSolmerexFolder)
    {
        // The licence is checked before the source is inspected or anything is written.
        LicenceGate.EnsureLicensed();
        ConvertSetInspection inspection = ConvertSetDetector.Inspect(sourceSet);
        if (!inspection.IsSupported || !inspection.IsPa4xSet)
            throw new InvalidOperationException(inspection.RejectReasonEn
                ?? "Only a Pa4X SET can be converted to a Pa5X SOLMEREX.");

        // The check uses the resolved root from the inspection, not the path as passed in.
        string? refusal = OutputRefusal(inspection.ResolvedRoot, outputSolmerexFolder);
        if (refusal is not null)
            throw new InvalidOperationException(refusal);

        return Pa4xToSolmerex.Convert(inspection.ResolvedRoot, outputSolmerexFolder);
    }

    /// <summary>
    /// The other way: a Pa5X SOLMEREX → a Pa4X SET, with its report. Read-only on the source; the drive
    /// capacity is 1.5 GB, and a folder the conversion just created is removed when the conversion fails.
    /// </summary>
    public static SolmerexToPa4xReport ConvertToPa4x(string sourceSolmerex, string outputFolder, bool copyLibrary = true)
    {
        LicenceGate.EnsureLicensed();
        ConvertSetInspection inspection = ConvertSetDetector.Inspect(sourceSolmerex);
        if (!inspection.IsSupported || !inspection.IsPa5xSolmerex)
            throw new InvalidOperationException(inspection.RejectReasonEn
                ?? "Only a Pa5X SOLMEREX can be converted to Pa4X.");

        string? refusal = OutputRefusal(inspection.ResolvedRoot, outputFolder);
        if (refusal is not null)
            throw new InvalidOperationException(refusal);

        // Recorded after OutputRefusal, so an existing folder here is always empty. On failure it
        // is kept, and only a folder the conversion created is deleted.
        bool existed = Directory.Exists(outputFolder);
        try
        {
            return SolmerexToPa4x.Convert(inspection.ResolvedRoot, outputFolder, new SolmerexToPa4xOptions(
                MaxPcmBytes: 1610612736, CopyLibrary: copyLibrary));
        }
        catch
        {
            if (!existed)
                try { Directory.Delete(outputFolder, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            // A bare throw rethrows the original exception with its stack trace.
            throw;
        }
    }
}
