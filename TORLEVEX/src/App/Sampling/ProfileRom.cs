/*
 * Maps each family code to a recorded sound count, case-insensitively, with a later duplicate code
 * overwriting an earlier one.
 */
using System.Text.Json;
using TORLEVEX.App.Audio;
using TORLEVEX.Core.FactoryRom;
using TORLEVEX.Core.Sampling;

namespace TORLEVEX.App.Sampling;

public static class ProfileRom
{
    public static IReadOnlyDictionary<string,int> RecordedSounds(IEnumerable<string> familyCodes)
    {
        var result = new Dictionary<string,int>(StringComparer.OrdinalIgnoreCase);
        foreach (var family in familyCodes) result[family] = Count(family);
        return result;
    }

    static int Count(string familyCode)
    {
        try
        {
            // PA800 counts the sounds in its ROM bank manifest. PA700 uses the installed recorded
            // catalog when it has any recordings, and otherwise falls through to the captured
            // library registry like every other family.
            if (familyCode.Equals("PA800",StringComparison.OrdinalIgnoreCase))
                return RomBankManifest.TryLoad(Pa800RomBank.DefaultFolder)?.Sounds.Count ?? 0;
            if (familyCode.Equals("PA700",StringComparison.OrdinalIgnoreCase))
            {
                var catalog = RecordedRomCatalog.OpenInstalled();
                if (catalog is { RecordedCount: > 0 }) return catalog.RecordedCount;
            }
            return CapturedLibraryRegistry.For(familyCode)?.PresetCount ?? 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or JsonException) { return 0; }
    }
}
