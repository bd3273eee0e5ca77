namespace TORLEVEX.Core.FileViewer;

/// <summary>Result of the read-only viewer: file metadata plus an optional hex+ASCII dump of the
/// first <see cref="FileInspector.DumpLimitBytes"/> bytes.</summary>
public sealed record FileInspectionResult(
    string FileName,
    string FullPath,
    long SizeBytes,
    string Extension,
    string Kind,
    string? Block,
    string? Slot,
    IReadOnlyList<string>? Names,
    int? Count,
    string HexAsciiDump,
    string? Error);

/// <summary>Read-only viewer backend: transient in-memory read only - never extracts,
/// exports, decodes, saves or writes anything.</summary>
public static partial class FileInspector
{
    /// <summary>Largest in-memory header a viewer parse reads; files bigger than this are
    /// inspected from the first 4 MiB.</summary>
    public const int HeaderLimitBytes = 4 * 1024 * 1024;

    /// <summary>Max bytes returned as hex+ASCII in the dump.</summary>
    public const int DumpLimitBytes = 4096;

    /// <summary>Synchronous read-only inspection, bounded by <see cref="HeaderLimitBytes"/>.
    /// Unreadable or malformed files resolve to a failed result rather than throwing; only a
    /// caller-requested cancellation raises (<see cref="OperationCanceledException"/>). Honours
    /// <paramref name="cancellationToken"/> at the start and between reads.</summary>
    public static FileInspectionResult Inspect(string path, CancellationToken cancellationToken = default)
    {
        // Path checks run before the try, so a blank path throws instead of giving a failed
        // result.
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        cancellationToken.ThrowIfCancellationRequested();

        string fullPath = System.IO.Path.GetFullPath(path);
        string name = System.IO.Path.GetFileName(fullPath);
        string extension = System.IO.Path.GetExtension(fullPath).ToUpperInvariant();

        try
        {
            using FileStream stream = new(fullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            long size = stream.Length;
            if (size == 0)
            {
                return Failure(name, fullPath, size, extension, "File is empty.");
            }

            // The cast cannot overflow: the value is at most 4 MiB.
            int toRead = (int)Math.Min(size, HeaderLimitBytes);
            byte[] buffer = new byte[toRead];
            int offset = 0;
            while (offset < toRead)
            {
                cancellationToken.ThrowIfCancellationRequested();
                int read = stream.Read(buffer, offset, toRead - offset);
                // The file may have shrunk since Length was read; stop at end of stream and use
                // what arrived.
                if (read == 0)
                {
                    break;
                }

                offset += read;
            }

            // Rejects files of 1-3 bytes, and one that shrank below 4 bytes after its size was
            // read.
            if (offset < 4)
            {
                return Failure(name, fullPath, size, extension, "File is too short to inspect.");
            }

            string dump = FormatDump(buffer.AsSpan(0, Math.Min(offset, DumpLimitBytes)));
            // This path does not classify the file, so Kind is "-" and the parsed fields stay
            // null.
            return new FileInspectionResult(name, fullPath, size, extension, "-", null, null, null, null, dump, null);
        }
        catch (OperationCanceledException)
        {
            // Rethrown so cancellation reaches the caller, as documented.
            throw;
        }
        catch (FileNotFoundException)
        {
            // The size is unknown here, so 0 is reported.
            return Failure(name, fullPath, 0, extension, "File was not found.");
        }
        catch (DirectoryNotFoundException)
        {
            return Failure(name, fullPath, 0, extension, "File was not found.");
        }
        catch (UnauthorizedAccessException)
        {
            return Failure(name, fullPath, 0, extension, "File is unreadable.");
        }
        catch (IOException exception)
        {
            return Failure(name, fullPath, 0, extension, "File could not be read: " + exception.Message);
        }
        catch (Exception exception) when (exception is ArgumentException
                                       or NotSupportedException or PathTooLongException)
        {
            return Failure(name, fullPath, 0, extension, "Invalid file path: " + exception.Message);
        }
    }

    /// <summary>
    /// Failures carry an empty dump, never null.
    /// </summary>
    private static FileInspectionResult Failure(string name, string fullPath, long size, string extension, string error)
        => new(name, fullPath, size, extension, "-", null, null, null, null, string.Empty, error);
}
