using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using TORLEVEX.Core.Explorer;
using TORLEVEX.Core.Inventory;

namespace TORLEVEX.Core.FileViewer;

/// <summary>
/// Един ред във File Viewer. Име, път, размер и разпознан KORG тип.
/// В сравнение с ExplorerItem добавя Version и Model, които засега стоят "—".
/// </summary>
public sealed record FileViewerEntry(
    int Id,
    string Name,
    string FullPath,
    string Version,
    string Model,
    string Type,
    long SizeBytes,
    DateTime LastWriteTime)
{
    /// <summary>Удобен конструктор от път. Name се замества с FileName.</summary>
    public static FileViewerEntry Create(int id, string path)
    {
        // Ако е директория (SET), третираме като папка.
        if (Directory.Exists(path))
        {
            var info = new DirectoryInfo(path);
            // A folder counts as a SET only by its ".SET" name suffix, in any case. Folders always
            // get size 0, so they add nothing to TotalBytes.
            bool isSet = info.Name.EndsWith(".SET", StringComparison.OrdinalIgnoreCase);
            return new FileViewerEntry(
                Id: id,
                Name: info.Name,
                FullPath: info.FullName,
                Version: "—",
                Model: "—",
                Type: isSet ? "KORG SET Folder" : "Folder",
                SizeBytes: 0,
                LastWriteTime: info.LastWriteTime);
        }

        var fileInfo = new FileInfo(path);
        // The extension keeps its leading dot and is upper-cased before classifying, e.g. "a.sty"
        // gives ".STY". A name with no extension gives "", which is shown as "File".
        var ext = fileInfo.Extension.ToUpperInvariant();
        var type = KorgResourceClassifier.Classify(ext);

        string typeDisplay;
        if (type != KorgResourceType.Unknown)
        {
            typeDisplay = KorgResourceClassifier.GetDisplayName(type);
        }
        else
        {
            // Unknown / All file формат: показва разширението, ако има такова. В противен случай "File".
            typeDisplay = string.IsNullOrEmpty(ext) ? "File" : $"{ext} File";
        }

        // A path that is neither an existing folder nor an existing file still yields an entry,
        // with size 0 and DateTime.MinValue, which the report prints as "—".
        return new FileViewerEntry(
            Id: id,
            Name: fileInfo.Name,
            FullPath: fileInfo.FullName,
            Version: "—",
            Model: "—",
            Type: typeDisplay,
            SizeBytes: fileInfo.Exists ? fileInfo.Length : 0,
            LastWriteTime: fileInfo.Exists ? fileInfo.LastWriteTime : DateTime.MinValue);
    }

    /// <summary>Разширението (с главни, в Viewer таблицата е отделна колона).</summary>
    public string Extension => Path.GetExtension(Name).ToUpperInvariant();

    /// <summary>Удобен текст за Size — "1.2 MB", "450 KB", "0 B".</summary>
    public string FormattedSize => ExplorerItem.FormatBytes(SizeBytes);

    /// <summary>Размер в мегабайти.</summary>
    public double SizeMb => SizeBytes > 0 ? SizeBytes / 1048576.0 : 0;

    /// <summary>Дали това е .STY файл.</summary>
    public bool IsStyFile => Extension.Equals(".STY", StringComparison.OrdinalIgnoreCase);

    /// <summary>Дали това е директория (SET папка).</summary>
    public bool IsSetDirectory => Directory.Exists(FullPath) && Name.EndsWith(".SET", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Модел на File Viewer прозореца. Обвива колекцията от добавени файлове/папки и операциите върху нея:
/// AddFile, AddPathOrDirectory, Clear, Filter, GenerateReport.
/// </summary>
public sealed class FileViewerModel
{
    private readonly List<FileViewerEntry> _entries = new();
    /// <summary>
    /// Paths are compared ignoring case, so "C:\A.STY" and "c:\a.sty" count as one entry.
    /// </summary>
    private readonly HashSet<string> _paths = new(StringComparer.OrdinalIgnoreCase);
    private int _nextId = 1;

    /// <summary>Всички добавени файлове/папки. Само за read — за добавяне/премахване ползвай Add*/Clear.</summary>
    public IReadOnlyList<FileViewerEntry> Entries => _entries;

    /// <summary>Брой — UI-то ползва това за StatusBar.</summary>
    public int TotalFiles => _entries.Count;

    /// <summary>Общ размер в байтове.</summary>
    public long TotalBytes => _entries.Sum(e => e.SizeBytes);

    /// <summary>Общ размер в мегабайти.</summary>
    public double TotalMb => TotalBytes > 0 ? TotalBytes / 1048576.0 : 0;
    
    /// <summary>Формат "123.45 MB".</summary>
    public string FormattedTotalMb => TotalMb.ToString("F2", CultureInfo.InvariantCulture) + " MB";

    /// <summary>
    /// Добавя един файл или папка. Дубликати (пътища без значение на регистъра) не се пазят повторно.
    /// Връща true ако е добавен, false ако е вече в списъка или не съществува.
    /// </summary>
    public bool AddFile(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        // Normalising first makes a relative and an absolute form of the same path match in
        // _paths.
        var full = Path.GetFullPath(path);
        if (_paths.Contains(full)) return false;
        if (!File.Exists(full) && !Directory.Exists(full)) return false;

        // Ids are taken only on a successful add, so they rise without gaps and repeat only after
        // Clear.
        var entry = FileViewerEntry.Create(_nextId++, full);
        _entries.Add(entry);
        // _entries and _paths must change together; Clear resets both along with the id counter.
        _paths.Add(full);
        return true;
    }

    /// <summary>
    /// Добавя файл или всички файлове в папка (по избор рекурсивно). Връща броя добавени записи.
    /// Тихо пропуска директории, които нямат права за достъп.
    /// </summary>
    public int AddPathOrDirectory(string path, bool recursive = true)
    {
        if (string.IsNullOrWhiteSpace(path)) return 0;
        var full = Path.GetFullPath(path);

        if (File.Exists(full))
            return AddFile(full) ? 1 : 0;

        if (Directory.Exists(full))
        {
            var n = 0;
            var option = new EnumerationOptions
            {
                RecurseSubdirectories = recursive,
                IgnoreInaccessible = true,
                AttributesToSkip = 0,
                MatchType = MatchType.Win32
            };
            try
            {
                // Inaccessible folders are skipped; if enumeration still fails partway, files added
                // before the error stay added and are counted in n.
                foreach (var f in Directory.EnumerateFiles(full, "*.*", option))
                {
                    if (AddFile(f)) n++;
                }
            }
            catch (Exception)
            {
                // Без права за достъп — тихо игнорираме.
            }
            // If nothing was added (an empty folder, every file already listed, or enumeration
            // failing before any file), the folder itself is added as one entry.
            if (n == 0 && !_paths.Contains(full) && AddFile(full)) n++; // фолбек — добави папката
            return n;
        }

        return 0;
    }

    /// <summary>Изчиства целия списък и нулира номерацията.</summary>
    public void Clear()
    {
        _entries.Clear();
        _paths.Clear();
        _nextId = 1;
    }

    /// <summary>
    /// Търси по Name, Type, Version, Model (case-insensitive) или по точно съвпадение с Id.
    /// </summary>
    public IReadOnlyList<FileViewerEntry> Filter(string query)
    {
        // A blank query returns the live list itself; any other query returns a new snapshot.
        if (string.IsNullOrWhiteSpace(query)) return _entries;
        var q = query.Trim();
        return _entries
            .Where(e =>
                e.Name.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                e.Type.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                e.Version.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                e.Model.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                e.Id.ToString().Equals(q, StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    /// <summary>
    /// Генерира текстов отчет за всички отворени файлове. Опционално заглавие на отчета.
    /// </summary>
    public string GenerateReport(string? title = null)
    {
        var sb = new StringBuilder();
        sb.AppendLine("================================================================================");
        sb.AppendLine("                    KORG PA FILE VIEWER - FILES REPORT                          ");
        sb.AppendLine("================================================================================");
        sb.AppendLine($"Title:               {title ?? "KORG PA File Viewer Export"}");
        sb.AppendLine($"Generated At:        {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine($"Total Files:         {TotalFiles:N0}");
        // MB here means 1,048,576 bytes with an invariant period, e.g. 1,572,864 bytes gives "1.50
        // MB".
        sb.AppendLine($"Total Size:          {ExplorerItem.FormatBytes(TotalBytes)} ({FormattedTotalMb})");
        sb.AppendLine("--------------------------------------------------------------------------------");
        sb.AppendLine(string.Format("{0,-6} | {1,-32} | {2,-10} | {3,-10} | {4,-24}",
            "ID", "Име (Name)", "Version", "Model", "Type"));
        sb.AppendLine(new string('-', 92));

        foreach (var e in _entries)
        {
            // Names over 32 characters become 29 characters plus "...", so they fill exactly the
            // 32-wide column.
            string name = e.Name.Length > 32 ? e.Name.Substring(0, 29) + "..." : e.Name;
            sb.AppendLine(string.Format("{0,-6} | {1,-32} | {2,-10} | {3,-10} | {4,-24}",
                e.Id, name, e.Version, e.Model, e.Type));
        }
        sb.AppendLine();
        sb.AppendLine("--------------------------------------------------------------------------------");
        sb.AppendLine("FULL FILE DETAILS");
        sb.AppendLine("--------------------------------------------------------------------------------");
        foreach (var e in _entries)
        {
            sb.AppendLine($"[ID {e.Id}] {e.Name}");
            sb.AppendLine($"     Full Path:     {e.FullPath}");
            sb.AppendLine($"     Type:          {e.Type}");
            sb.AppendLine($"     Version:       {e.Version}");
            sb.AppendLine($"     Model:         {e.Model}");
            sb.AppendLine($"     Size:          {e.SizeBytes:N0} bytes ({e.FormattedSize})");
            // DateTime.MinValue marks a file that did not exist when it was added.
            sb.AppendLine($"     Modified:      {(e.LastWriteTime != DateTime.MinValue ? e.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss") : "—")}");
            sb.AppendLine();
        }

        return sb.ToString();
    }
}
