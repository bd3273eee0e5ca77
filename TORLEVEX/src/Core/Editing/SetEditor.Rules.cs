using TORLEVEX.Core.Format.Korf;
using TORLEVEX.Core.Format.Sound;
using TORLEVEX.Core.Format.Style;
using TORLEVEX.Core.Localization;
using System.Text.RegularExpressions;

namespace TORLEVEX.Core.Editing;

/// <summary>set düzeni kuralları — GUI ve CLI aynı bunları çağırır</summary>
public static class SetLayoutRules
{
    public const uint Pa800ProgramType = 0x1001_0038u;
    public const int SoundCapacity = 128;

    /// <summary>SOUND klasöründeki PCG dosyaları Pa800 USER bank dosyalarıyla uyuşuyor mu</summary>
    public static bool IsPa800SoundLayout(string setRoot)
    {
        string sound = Path.Combine(setRoot, "SOUND");
        // a set with no SOUND folder has no bank files to conflict, so it counts as matching the
        // Pa800 layout.
        if (!Directory.Exists(sound)) return true;
        return Directory.GetFiles(sound, "*.PCG", Fs.Ci).Select(Path.GetFileName).All(f =>
            Pa800UserBanks.Values.Contains(f!, StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// hedefin style kapasitesi: LK 32 (32 ve üstü slot kullanılıyorsa 40), PA800 48.
    /// </summary>
    public static int StyleCapacity(KorfDocument? doc, KorfIndexFormat format)
    {
        // every format other than LK (the Fixed24 index) gets 48 slots, whatever the document holds.
        if (format != KorfIndexFormat.Fixed24) return 48;
        // on LK, one item in slot 32 or higher lifts the capacity from 32 to 40; a null document
        // stays at 32.
        return doc != null && doc.Items.Any(i => i.Slot >= 32)
            ? 40 : 32;
    }

    /// <summary>Pa800 USER sound bank'ları (MSB/LSB → dosya adı)</summary>
    public static readonly IReadOnlyDictionary<(byte Msb, byte Lsb), string> Pa800UserBanks = new Dictionary<(byte, byte), string>
    {
        [(121, 64)] = "USER01.PCG", [(121, 65)] = "USER02.PCG", [(120, 64)] = "USERDK.PCG",
    };

    /// <summary>bilinen dosya → bank (bilinmiyorsa null)</summary>
    public static byte? KnownSoundBank(string pcgFile) => pcgFile.ToUpperInvariant() switch
    {
        "USER01.PCG" => 9,
        "USER02.PCG" => 10,
        "USER03.PCG" => 12,
        "USER04.PCG" => 13,
        "USERDK.PCG" or "USERDK01.PCG" => 11,
        "USERDK02.PCG" => 20,
        _ => null,
    };

    /// <summary>davul kiti dosyası mı (USERDKxx)</summary>
    public static bool IsDrumBankFile(string pcgFile) =>
        Path.GetFileName(pcgFile).StartsWith("USERDK", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// yeni oluşturulacak dosyanın bank numarası: hedefteki aynı önekli dosyaların
    /// (bank − dosya no) farkı tek ise o fark + dosya no; değilse null.
    /// </summary>
    public static byte? BankNumberForNewFile(string setRoot, string relPath)
    {
        // the lazy prefix with the end anchor sends every trailing digit to n, so "USER01" splits
        // into "USER" and "01".
        Match nm = BankName.Match(Path.GetFileNameWithoutExtension(relPath));
        if (!nm.Success) return null;
        string prefix = nm.Groups["p"].Value.ToUpperInvariant();
        int index = int.Parse(nm.Groups["n"].Value);
        string dir = Path.Combine(setRoot, Path.GetDirectoryName(relPath) ?? "");
        if (!Directory.Exists(dir)) return null;
        HashSet<int> offsets = new();
        foreach (string sibling in Directory.GetFiles(dir, "*" + Path.GetExtension(relPath), Fs.Ci))
        {
            Match sm = BankName.Match(Path.GetFileNameWithoutExtension(sibling));
            if (!sm.Success || !sm.Groups["p"].Value.Equals(prefix, StringComparison.OrdinalIgnoreCase)) continue;
            try
            {
                // siblings that fail to load or carry no bank are skipped and add no offset.
                if (KorfDocument.Load(sibling).Bank is byte sb)
                    offsets.Add(sb - int.Parse(sm.Groups["n"].Value));
            }
            catch (InvalidDataException) { }
        }
        // each sibling gives bank minus its file number. For example, A1 at bank 9 and A2 at bank
        // 10 both give 8, so a new A5 gets 13. Two different offsets mean no single rule, so no
        // guess is made.
        if (offsets.Count != 1) return null; // kimliksiz aile: tahmin edilmez
        int bank = offsets.First() + index;
        // the sum can fall outside 0-255 when offsets are negative or large, and then there is no
        // bank to return.
        return bank is >= 0 and <= 255 ? (byte)bank : null;
    }

    /// <summary>
    /// Bank no kaynak dosyadan alınır. Kaynak dosya yoksa aynı köke göre
    /// aileden kestirilir.
    /// </summary>
    public static byte? BankNumberFromSource(string sourceRoot, string relPath)
    {
        string source = Path.Combine(sourceRoot, relPath);
        // a file missing from the source is estimated from its family in the same source root.
        if (!File.Exists(source)) return BankNumberForNewFile(sourceRoot, relPath);
        try { return KorfDocument.Load(source).Bank; }
        catch (InvalidDataException) { return null; }
    }

    /// <summary>
    /// aynı klasörde aynı önekli (aynı aileden) bir dosya var mı
    /// </summary>
    public static bool HasFamilyFile(string setRoot, string relPath)
    {
        Match nm = BankName.Match(Path.GetFileNameWithoutExtension(relPath));
        string dir = Path.Combine(setRoot, Path.GetDirectoryName(relPath) ?? "");
        // a name with no digit suffix has no family, so the answer is false.
        if (!nm.Success || !Directory.Exists(dir)) return false;
        string prefix = nm.Groups["p"].Value;
        return Directory.GetFiles(dir, "*" + Path.GetExtension(relPath), Fs.Ci)
            .Select(f => BankName.Match(Path.GetFileNameWithoutExtension(f)))
            .Any(f => f.Success && f.Groups["p"].Value.Equals(prefix, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// klasördeki aynı uzantılı dosyaların ortak formatı; tek bir format yoksa null.
    /// </summary>
    public static KorfIndexFormat? FormatOfSiblings(string setRoot, string relPath)
    {
        string dir = Path.Combine(setRoot, Path.GetDirectoryName(relPath) ?? "");
        if (!Directory.Exists(dir)) return null;
        HashSet<KorfIndexFormat> seen = new();
        foreach (string f in Directory.GetFiles(dir, "*" + Path.GetExtension(relPath), Fs.Ci))
        {
            try { seen.Add(KorfDocument.Load(f).Format); }
            catch (InvalidDataException) { }
        }
        // a folder with mixed formats or no readable files gives no common format.
        return seen.Count == 1 ? seen.First() : null;
    }

    /// <summary>
    /// stil çifti (data02 + settings07): ikisi de varsa yerinde değiştirilir; yarım çift
    /// silinir, sonra çift eklenir.
    /// </summary>
    public static void PutStyle(KorfDocument doc, KorfItem data02, KorfItem settings07)
    {
        int d2 = doc.Items.FindIndex(i => i.Slot == data02.Slot && i.Kind == KorfKind.Style);
        int s7 = doc.Items.FindIndex(i => i.Slot == settings07.Slot && i.Kind == KorfKind.StyleHeader);
        if (d2 >= 0 && s7 >= 0) { doc.Items[d2] = data02; doc.Items[s7] = settings07; return; } // yerinde: yama
        // a half pair left in the slot is cleared first, so the slot never ends up holding
        // duplicate blocks.
        if (d2 >= 0 || s7 >= 0) RemoveSlot(doc, data02.Slot); // artık yarım çift
        // new data goes right after the last kind-2 block and settings go to the end, which keeps
        // all data blocks ahead of all settings blocks.
        int dataStart = doc.Items.FindLastIndex(i => i.Kind == KorfKind.Style);
        int settingsStart = doc.Items.FindIndex(i => i.Kind == KorfKind.StyleHeader);
        if (dataStart >= 0 && settingsStart >= 0 && dataStart < settingsStart)
        {
            doc.Items.Insert(dataStart + 1, data02);
            doc.Items.Add(settings07);
        }
        else
        {
            doc.Items.Add(data02);
            doc.Items.Add(settings07);
        }
    }

    /// <summary>tek bloklu items (ör. pos 01/01): aynı index varsa değiştir, yoksa slot sırasına göre ekle</summary>
    public static void PutSingle(KorfDocument doc, KorfItem item)
    {
        int existing = doc.Items.FindIndex(i => i.Slot == item.Slot);
        if (existing >= 0) { doc.Items[existing] = item; return; }
        // slot-ordered insertion is used only when the list is already in non-decreasing slot
        // order; otherwise the item is appended.
        bool sorted = doc.Items.Zip(doc.Items.Skip(1)).All(p => p.First.Slot <= p.Second.Slot);
        int pos = sorted ? doc.Items.FindIndex(i => i.Slot > item.Slot) : -1;
        if (pos >= 0) doc.Items.Insert(pos, item);
        else doc.Items.Add(item);
    }

    /// <summary>
    /// removes every block of every kind in the slot and returns how many were removed.
    /// </summary>
    public static int RemoveSlot(KorfDocument doc, int slot) =>
        doc.Items.RemoveAll(i => i.Slot == slot);

    static readonly Regex BankName = new(@"^(?<p>[A-Z]+?)(?<n>\d+)$", RegexOptions.IgnoreCase);
}
