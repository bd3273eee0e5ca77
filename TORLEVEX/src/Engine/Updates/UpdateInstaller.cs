using System.Security.Cryptography;
using Semver;

namespace TORLEVEX.Engine.Updates;

/// <summary>The result of swapping the program files.</summary>
public sealed record SwapResult(SwapOutcome Outcome, string Message);

/// <summary>
/// The file part of installing an update: put the verified installer's program where the running one is,
/// start it, and bring the old back if that fails.
/// </summary>
/// <remarks>
/// A program cannot replace the executable it is running from, so this runs in a second, small program first
/// (see <see cref="RunHelper"/>). Everything here is a plain file operation, so it is testable without one.
/// </remarks>
public static class UpdateInstaller
{
    /// <summary>The installer's program inside a downloaded folder: the same name as the running one.</summary>
    public const string ExeName = "KorgSetManager.exe";

    /// <summary>The helper's file name, written into the download folder.</summary>
    public const string HelperName = "KorgSetManager-update-helper.exe";

    /// <summary>The argument that starts the helper, followed by the new file, the target, the process id and the release file.</summary>
    public const string ApplyArgument = "--apply-update";

    /// <summary>Put on the main program when it is started by the helper after an update.</summary>
    public const string UpdatedArgument = "--updated";

    /// <summary>How long the helper waits for the program to close, before deciding it never will.</summary>
    private static readonly TimeSpan ExitWait = TimeSpan.FromSeconds(60);

    /// <summary>How long a started program gets to come up before it counts as started.</summary>
    private static readonly TimeSpan StartWatch = TimeSpan.FromSeconds(8);

    /// <summary>Windows still lets go of a closing process for a moment.</summary>
    private static readonly TimeSpan MoveRetryDelay = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// With 250 ms between tries, 20 tries wait 19 × 250 ms, about 4.75 s, before the last failure
    /// is thrown.
    /// </summary>
    private const int MoveTries = 20;

    /// <summary>The largest release file the helper will read.</summary>
    private const long MaxReleaseFileBytes = 65536;

    /// <summary>The folder downloaded releases are kept in.</summary>
    public static string UpdatesRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "KorgSetManager", "updates");

    /// <summary>The folder a release's files are downloaded into.</summary>
    public static string FolderFor(SemVersion version) => Path.Combine(UpdatesRoot, version.ToString());

    /// <summary>
    /// The file beside a downloaded installer that holds the signed manifest and its signature, for the
    /// helper to check again.
    /// </summary>
    public const string ReleaseFileName = "release.json";

    /// <summary>The publisher's public key the helper checks the release file with.</summary>
    private const string UpdatePublicJwk = "{\"kty\":\"EC\",\"crv\":\"P-256\",\"x\":\"8DswaOkastiVa3I2aPz-tdkWcMlO19CIaTSqT2i8vFk\",\"y\":\"pXteqfmygPaR56huS_g1ku9dJmV1B05oJILKLQ5DeiQ\"}";

    /// <summary>
    /// Copies the running program as <see cref="HelperName"/> into the download folder and starts it, then
    /// returns: the caller closes afterwards.
    /// </summary>
    public static void StartHelper(string runningExe, string newExe, UpdateManifest release)
    {
        // the manifest that was checked, with its signature: the helper checks it again
        if (release.SignedManifest is null || release.Signature is null)
        {
            // Without the signed manifest and its signature, the helper has nothing to check again
            // and refuses the release.
            throw new InvalidOperationException("The release was not verified.");
        }

        var folder  = Path.GetDirectoryName(newExe)!;
        var records = Path.Combine(folder, ReleaseFileName);

        // The names "manifest" and "signature" are the ones VerifyRequest reads back. It accepts
        // this file only as release.json in the signed version's own update folder.
        File.WriteAllText(records, System.Text.Json.JsonSerializer.Serialize(new
        {
            manifest  = release.SignedManifest,
            signature = release.Signature,
        }));

        var helper = Path.Combine(folder, HelperName);
        // The helper runs from a copy, so its own process does not hold the file it replaces.
        // Overwrite replaces a helper left by an earlier update.
        File.Copy(runningExe, helper, overwrite: true);

        // ArgumentList passes each path as one argument even when it holds spaces. The order must
        // match the positions RunHelper reads after the flag.
        var psi = new System.Diagnostics.ProcessStartInfo(helper) { UseShellExecute = false };
        psi.ArgumentList.Add(ApplyArgument);
        psi.ArgumentList.Add(newExe);
        psi.ArgumentList.Add(runningExe);
        // The id is written with invariant digits because RunHelper parses it with
        // NumberStyles.None, which allows no sign, spaces or separators.
        psi.ArgumentList.Add(Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture));
        psi.ArgumentList.Add(records);

        System.Diagnostics.Process.Start(psi);
    }

    /// <summary>
    /// The helper's own work: <c>--apply-update &lt;newExe&gt; &lt;target&gt; &lt;pid&gt; &lt;releaseFile&gt;</c>.
    /// </summary>
    /// <remarks>
    /// Nothing the caller says is taken on trust: the release file must carry the publisher's signature,
    /// checked with <see cref="UpdatePublicJwk"/>, and the paths are checked by <see cref="VerifyRequest"/>.
    /// </remarks>
    public static int RunHelper(IReadOnlyList<string> args)
    {
        var arguments = args.ToList();
        var at        = arguments.IndexOf(ApplyArgument);

        // At least four values must follow the first occurrence of the flag. With the flag at
        // index 0, five items pass and four return 2.
        if (at < 0 || at + 4 >= args.Count
            || !int.TryParse(args[at + 3], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var pid))
        {
            // Exit code 2 means the request was refused before anything was touched, 1 means the
            // new program is not in place, and 0 means the update succeeded.
            return 2;
        }

        var newExe      = args[at + 1];
        var target      = args[at + 2];
        var releaseFile = args[at + 4];

        // The real version and identity readers are passed in. VerifyRequest takes them as
        // delegates so a test can give others.
        var (release, refusal) = VerifyRequest(newExe, target, releaseFile, UpdatesRoot, UpdatePublicJwk,
                                 InstalledVersion, IsThisProgram);

        // the process waited for must be the program at the target
        if (release is null || refusal is not null || !IsTheWaitedProcess(pid, target))
        {
            return 2;
        }

        // This returns after a minute at most, whether or not the process ended. The retries in
        // Swap then cover a file that is still held.
        WaitForExit(pid, ExitWait);

        // the hash is the one the signed release recorded, so the file that goes in is the installer the
        // publisher signed, not merely one that is named like one
        var result = Swap(newExe, target, release.Sha256,
            StartAndWatch,
            release.Size);

        return result.Outcome == SwapOutcome.Updated ? 0 : 1;
    }

    /// <summary>Whether a release names an installer that may go onto this program.</summary>
    /// <remarks>
    /// Nothing here is believed as given: the paths are resolved, the release record is checked by the
    /// publisher's key, the installer must lie in the folder of the signed version, and the program it
    /// replaces must identify itself as this one, not be named like it.
    /// </remarks>
    public static (UpdateManifest? Release, string? Refusal) VerifyRequest(
        string newExe, string target, string releaseFile,
        string updatesRoot, string updatePublicJwk,
        Func<string, SemVersion?> installedVersion,
        Func<string, bool> isThisProgram)
    {
        // what the release says about itself, which a rewritten file cannot fake
        UpdateManifest release;
        string         folder;

        try
        {
            // a file this large is no release record: the helper would read the whole of it before the
            // signature has ever been checked
            if (!IsPlainLocalPath(releaseFile) || !File.Exists(releaseFile)
                || new FileInfo(releaseFile).Length > MaxReleaseFileBytes)
            {
                // The 64 KiB cap is checked before anything is read.
                return (null, "The release information is missing.");
            }

            // A "manifest" or "signature" that is not a string makes GetString throw
            // InvalidOperationException, and the catch below turns that into a refusal.
            using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(releaseFile));
            var signed    = doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object
                         && doc.RootElement.TryGetProperty("manifest", out var mv)   ? mv.GetString() : null;
            var signature = doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object
                         && doc.RootElement.TryGetProperty("signature", out var sv) ? sv.GetString() : null;

            release = UpdateManifest.Verify(signed, signature, updatePublicJwk);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
                                    or System.Text.Json.JsonException or InvalidOperationException
                                    or UpdateVerificationException)
        {
            // Every read or signature failure in the block above ends here, with its own message
            // appended.
            return (null, "The release information is not signed by us: " + e.Message);
        }

        // the signed version pins the folder, not the caller, so a file named as that version's installer
        // is still refused beside a different version
        folder = Path.Combine(Path.GetFullPath(updatesRoot), release.Version.ToString());

        // the two files are plain local paths of their own, and the installer is the one the signed
        // version's folder holds
        if (!IsPlainLocalPath(newExe) || !SamePath(newExe, Path.Combine(folder, ExeName)))
        {
            // For version 2.3.0, only updatesRoot\2.3.0\KorgSetManager.exe passes, so an installer
            // taken from another version's folder is refused.
            return (null, "The new program is not in the update folder of the signed version.");
        }

        if (!SamePath(releaseFile, Path.Combine(folder, ReleaseFileName)))
        {
            return (null, "The release information is not in the update folder of the signed version.");
        }

        // the destination is a plain local path and always `KorgSetManager.exe`
        if (!IsPlainLocalPath(target)
            || !string.Equals(Path.GetFileName(target), ExeName, StringComparison.OrdinalIgnoreCase))
        {
            return (null, "The program to replace is not a plain local path to KorgSetManager.exe.");
        }

        // The program to replace must never be one of the downloaded copies under the update
        // folder.
        if (IsInside(target, updatesRoot))
        {
            return (null, "The program to replace lies in the update folder.");
        }

        // Reparse points on the target, its folder or the installer are refused. IsLink also
        // counts attributes it cannot read as a link.
        if (!File.Exists(target) || IsLink(target) || IsLink(Path.GetDirectoryName(target)!)
            || IsLink(newExe))
        {
            return (null, "The program to replace was not found, or it is a link.");
        }

        // named like Korg Set Manager still means another program until it says what it is
        if (!isThisProgram(target))
        {
            return (null, "The file to replace is not Korg Set Manager.");
        }

        // a replay of an old release is never an update, whatever else matches
        var current = installedVersion(target);

        // A version that cannot be read is refused, not taken as older.
        if (current is null)
        {
            return (null, "The version of the installed program cannot be read.");
        }

        // An equal version is refused too, so the same release cannot be applied twice.
        if (SemVersion.ComparePrecedence(release.Version, current) <= 0)
        {
            return (null, $"Version {release.Version} is not newer than the installed {current}.");
        }

        return (release, null);
    }

    /// <summary>
    /// Whether a path names a file on this PC outright: fully qualified, not a network name, and already in
    /// its resolved form. `C:\a\..\Windows\notepad.exe` is refused, because it resolves to another path.
    /// </summary>
    private static bool IsPlainLocalPath(string path)
    {
        // A path starting with two slashes of either kind is a network or device name and is
        // refused.
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path)
            || path.StartsWith(@"\\", StringComparison.Ordinal)
            || path.StartsWith("//", StringComparison.Ordinal))
        {
            return false;
        }

        try
        {
            // The comparison is ordinal, so any path that GetFullPath rewrites, such as one with
            // "." or ".." segments, is refused.
            return string.Equals(Path.GetFullPath(path), path, StringComparison.Ordinal);
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }

    /// <summary>
    /// Case is ignored, as it is in Windows file names.
    /// </summary>
    private static bool SamePath(string a, string b)
        => string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether a path lies under a folder, matched on whole folder names.</summary>
    private static bool IsInside(string path, string folder)
    {
        var separator = Path.DirectorySeparatorChar;
        // The separator is appended so that a sibling such as "updates-old" does not count as
        // inside "updates".
        return Path.GetFullPath(path).StartsWith(Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)) + separator,
                                                 StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsLink(string path)
    {
        try { return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return true; }
    }

    /// <summary>The version of an installed Korg Set Manager program, read from its own file.</summary>
    public static SemVersion? InstalledVersion(string exe)
        => SemVersion.TryParse(System.Diagnostics.FileVersionInfo.GetVersionInfo(exe).ProductVersion
                                 ?.Split('+')[0], out var version) ? version : null;

    /// <summary>Whether a program is Korg Set Manager rather than one named like it.</summary>
    public static bool IsThisProgram(string exe)
        => string.Equals(System.Diagnostics.FileVersionInfo.GetVersionInfo(exe).ProductName,
                         "Korg Set Manager", StringComparison.Ordinal);

    /// <summary>Whether the process the update waits for is the program at the target.</summary>
    private static bool IsTheWaitedProcess(int pid, string target)
    {
        try
        {
            using var process = System.Diagnostics.Process.GetProcessById(pid);
            var name = process.MainModule?.FileName;

            // A process whose main module path is unknown is accepted. One that shows a path must
            // be the target.
            return name is null || SamePath(name, target);
        }
        catch (ArgumentException)
        {
            return true;
        }            // gone already: nothing to wait for
        catch (InvalidOperationException)
        {
            return true;
        }    // exited meanwhile: nothing to wait for
        catch (System.ComponentModel.Win32Exception)
        {
            return false;
        }  // cannot be told apart: decline
    }

    /// <summary>
    /// Puts the verified installer's program where the running one is, with one watched start: if the new
    /// program does not come up, the old one comes back.
    /// </summary>
    /// <remarks>
    /// The running executable is locked against writing but may be moved aside, so: old file out of the way,
    /// the new copied in, it is started. Every step is a plain file operation, so it can run from a test.
    /// </remarks>
    public static SwapResult Swap(string newExe, string target, string? expectedSha256,
        Func<string, bool> launch,
        long? expectedSize = null)
    {
        if (!File.Exists(newExe))
        {
            return new SwapResult(SwapOutcome.NotChanged, "The downloaded program is missing.");
        }

        // the installer must have the size and hash the signed release recorded
        if ((expectedSize is not null && new FileInfo(newExe).Length != expectedSize.Value)
            || (expectedSha256 is not null && !HashMatches(newExe, expectedSha256)))
        {
            return new SwapResult(SwapOutcome.NotChanged,
                "The downloaded program does not match the signed release. Nothing was changed.");
        }

        if (!File.Exists(target))
        {
            return new SwapResult(SwapOutcome.NotChanged, "The program file to replace was not found.");
        }

        var old = target + ".old";

        try
        {
            // A ".old" file left by an earlier run is removed first, because File.Move without
            // overwrite fails on an existing file.
            if (File.Exists(old)) File.Delete(old);
            // The running file can be moved aside even though it cannot be written. The retries
            // cover a closing process that still holds it.
            Retry(() => File.Move(target, old));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return new SwapResult(SwapOutcome.NotChanged, "The program file could not be moved aside: " + e.Message);
        }

        try
        {
            // The file is copied, not moved, so the installer stays in the update folder.
            // Overwrite is off because the target was just moved away.
            Retry(() => File.Copy(newExe, target, false));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // half a file in place would be a broken program: the old one goes back instead
            RollBack(target, old);
            // The restored program is started again, but its result does not change the outcome:
            // the swap still reports RolledBack.
            launch(target);
            return new SwapResult(SwapOutcome.RolledBack, "The new program could not be put in place, the old one is back: " + e.Message);
        }

        // what was put in place is what the publisher signed, and not merely a file of the right size
        if (expectedSha256 is not null && !HashMatches(target, expectedSha256))
        {
            RollBack(target, old);
            launch(target);
            return new SwapResult(SwapOutcome.RolledBack, "The copied program does not match the signed release, the old one is back.");
        }

        if (!launch(target))
        {
            RollBack(target, old);
            launch(target);
            return new SwapResult(SwapOutcome.RolledBack, "The new program did not start, the old one is back.");
        }

        return new SwapResult(SwapOutcome.Updated, "Updated.");
    }

    /// <summary>Puts the previous program file back.</summary>
    private static void RollBack(string target, string old)
    {
        if (File.Exists(target))
        {
            // Whatever reached the target is deleted before the old file moves back, because that
            // move does not overwrite.
            Retry(() => File.Delete(target));
        }

        Retry(() => File.Move(old, target));
    }

    private static bool HashMatches(string file, string sha256)
    {
        using var stream = File.OpenRead(file);
        return string.Equals(Convert.ToHexStringLower(SHA256.HashData(stream)), sha256.Trim(),
                             StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Windows still holds a just-closed program for a moment, so a failed action is tried again.</summary>
    private static void Retry(Action action)
    {
        // Only IOException and UnauthorizedAccessException are retried. On the last try, and for
        // any other exception, the error leaves this method.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                action();
                return;
            }
            catch (IOException) when (attempt < MoveTries)
            {
                Thread.Sleep(MoveRetryDelay);
            }
            catch (UnauthorizedAccessException) when (attempt < MoveTries)
            {
                Thread.Sleep(MoveRetryDelay);
            }
        }
    }

    /// <summary>Waits for a process to leave; one already gone is not a problem, there is nothing to wait for.</summary>
    private static void WaitForExit(int pid, TimeSpan timeout)
    {
        try
        {
            using var process = System.Diagnostics.Process.GetProcessById(pid);
            // This returns at the timeout even if the process is still running. A process that is
            // already gone throws, and that is ignored.
            process.WaitForExit(timeout);
        }
        catch (ArgumentException)
        {
        }
        catch (InvalidOperationException)
        {
        }
    }

    /// <summary>
    /// Starts the program and waits a moment: one that ends straight away with an error did not survive
    /// starting, which is what rolls the update back.
    /// </summary>
    /// <remarks>
    /// A program that keeps running is the normal case and counts as started.
    /// </remarks>
    private static bool StartAndWatch(string exe)
    {
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo(exe) { UseShellExecute = false };
            psi.ArgumentList.Add(UpdatedArgument);

            using var startedProgram = System.Diagnostics.Process.Start(psi);

            if (startedProgram is null)
            {
                return false;
            }

            // A program still running after 8 s counts as started. One that exits sooner counts
            // only with exit code 0, so exiting with code 1 after 2 s rolls the update back.
            return !startedProgram.WaitForExit(StartWatch) || startedProgram.ExitCode == 0;
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or IOException or InvalidOperationException)
        {
            return false;
        }
    }
}
