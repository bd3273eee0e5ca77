using TORLEVEX.Core.Catalog;
using TORLEVEX.Core.Format.Korf;
using TORLEVEX.Core.Format.Sound;
using TORLEVEX.Core.Localization;

namespace TORLEVEX.Core.Editing;

/// <summary>Bir SOUND sesinin STYLE'larda nerelerde kullanıldığı. Kaç stilde ve kaç parçada
/// çaldığı ile birkaç örnek stil tutulur; böylece kullanımda olan bir sesin silinmesi fark edilir.</summary>
/// <param name="Name">Sesin gördüğü halde adı.</param>
/// <param name="Health">Sesin okunabilirliği: eldeki SET dosyalarıyla doğrulanan
/// durum — fabrika sesi elimizde olmadığı için NotChecked, kullanıcı sesi boş/okunmuyorsa Missing.</param>
/// <param name="Status">Kullanıcı sesi ise dosyası ve program numarası; fabrika sesi ise
/// "fabrika (ROM)".</param>
public sealed record SoundUsage(
	SoundRef Sound, string Name, HealthStatus Health, string Status, int StyleCount, int TrackCount,
	IReadOnlyList<string> Examples);

/// <summary>Bir SOUND sesinin kullanım raporu (STYLE bankalarındaki sesler) ve bir stilin parça dökümü.
/// Hem sesler ağacının "kullanımda mı?" uyarısı hem de bileşen ağacının parça listesi
/// düğümleri besleniyor — aynı okumayı iki yerde yapmamak için birleştirildi.
/// Dosyalar salt okunur; her çağrıda diskten okunur.</summary>
public static class SoundUsageReport
{
	/// <summary>Bir parçada çalan sesin satırı: parça sırası, parça adı, ses ve durumu;
	/// aynı parçada birden çok ses varsa elemanlar listesi, yoksa boş.</summary>
	public sealed record TrackInfo(
		int SelectionIndex, string Track, SoundRef Sound, string Name, HealthStatus Health, string Status,
		string Elements = "");

	/// <summary>STYLE klasöründeki tüm bankaları tarar; her ses için kullanıldığı stil ve parça sayısını
	/// ve en çok altı örnek stili toplar. Sorunlu sesler önce, sonra en çok kullanılanlar gelir.</summary>
	public static IReadOnlyList<SoundUsage> Collect(string root)
	{
		Dictionary<SoundRef, (HashSet<string> Styles, int Tracks, List<string> Examples)> uses = new();
		string styleDir = Path.Combine(root, "STYLE");
		if (Directory.Exists(styleDir))
		{
			foreach (string path in Directory.GetFiles(styleDir, "*.STY", Fs.Ci))
			{
				KorfDocument? doc = StyleTransfer.TryLoad(path, out _);
				if (doc == null) continue;
				string bank = Path.GetFileNameWithoutExtension(path);
				foreach (KorfItem style in doc.Items.Where(i => i.Kind == KorfKind.StyleHeader))
				{
					// A kind-2 item in the same slot supplies the display name; without one the
					// style item's own name is used.
					string styleName = doc.Items.FirstOrDefault(i => i.Kind == KorfKind.Style && i.Slot == style.Slot)?.Name ?? style.Name;
					// Grouping by sound and track name counts a sound once per track, however many
					// elements of that track play it.
					foreach (var g in StyleSoundUses.Read(doc, (int)style.Slot).Where(x => x.Played).GroupBy(x => (x.Sound, x.TrackName)))
					{
						SoundRef sound = g.Key.Sound;
						if (!uses.TryGetValue(sound, out var entry))
							uses[sound] = entry = (new HashSet<string>(), 0, new List<string>());
						// The bank name keeps equal style names in different banks apart; the slot
						// is shown one-based, so slot 0 appears as "#1".
						string label = $"{bank} #{style.Slot + 1} {styleName}";
						// Examples grow only when the style label is new, so they never repeat;
						// they stop at six while the style and track counts keep rising.
						if (entry.Styles.Add(label) && entry.Examples.Count < 6) entry.Examples.Add(label);
						// The tuple is a value copy, so it must be written back or the track count
						// is lost; the set and list are shared references and keep their
						// additions.
						uses[sound] = (entry.Styles, entry.Tracks + 1, entry.Examples);
					}
				}
			}
		}
		Func<SoundRef, (string Name, HealthStatus Health, string Status)> describe = Describer(root);
		List<SoundUsage> result = new List<SoundUsage>();
		foreach ((SoundRef sound, var entry) in uses)
		{
			(string name, HealthStatus health, string status) = describe(sound);
			result.Add(new SoundUsage(sound, name, health, status, entry.Styles.Count, entry.Tracks, entry.Examples));
		}
		// Sorunlu sesler önce; aynı durumdakiler arasında en çok stilde kullanılan önce.
		return result.OrderBy(x => x.Health switch
		{
			HealthStatus.Missing => 0,
			HealthStatus.Unknown => 1,
			HealthStatus.Ok => 2,
			_ => 3,
		}).ThenByDescending(x => x.StyleCount).ToList();
	}

	/// <summary>Bir bankadaki stilin parçalarında çalan sesler: önce stil verisindeki parçalar
	/// (aynı parçada birden çok ses varsa elemanlarıyla), sonra stil verisinde olmayan parçalar.</summary>
	public static IReadOnlyList<TrackInfo> TracksOf(string root, string bankFile, int slot)
	{
		KorfDocument? doc = StyleTransfer.TryLoad(Path.Combine(root, bankFile), out _);
		// A missing bank, or a slot with no kind-7 item, gives an empty list rather than an error.
		if (doc == null || !doc.Items.Any(i => i.Kind == KorfKind.StyleHeader && i.Slot == slot)) return Array.Empty<TrackInfo>();
		Func<SoundRef, (string Name, HealthStatus Health, string Status)> describe = Describer(root);
		List<StyleSoundUse> plays = StyleSoundUses.Read(doc, slot).Where(u => u.Played).ToList();
		List<TrackInfo> result = new List<TrackInfo>();
		// Stil verisindeki parçalar.
		foreach (var g in plays.Where(u => u.InStyleData).GroupBy(u => u.Track).OrderBy(g => g.Key))
		{
			// Parçadaki her ses ayrı satır; en küçük eleman sırasına göre.
			List<IGrouping<SoundRef, StyleSoundUse>> byZone = g.GroupBy(u => u.Sound).OrderBy(z => z.Min(u => u.Element)).ToList();
			foreach (var z in byZone)
			{
				(string name, HealthStatus health, string status) = describe(z.Key);
				// Element lists are filled in only when the track holds more than one sound.
				result.Add(new TrackInfo(g.Key, z.First().TrackName, z.Key, name, health, status, byZone.Count > 1 ? StyleSoundUses.ElementList(z) : ""));
			}
		}
		// Stil verisinde olmayan parçalar.
		foreach (StyleSoundUse u in plays.Where(u => !u.InStyleData).OrderBy(u => u.Track))
		{
			(string name, HealthStatus health, string status) = describe(u.Sound);
			result.Add(new TrackInfo(u.Track, u.TrackName, u.Sound, name, health, status));
		}
		return result;
	}

	/// <summary>Eldeki SET dosyalarına göre "bu seste ne var" belirleyicisi. SOUND klasöründeki bank
	/// dosyaları her belirleyicide bir kez açılıp saklanır. Hem sesler raporu hem parça dökümü aynı kuralı
	/// kullanır, bu yüzden de tek yerde: ayrılsaydılar her sesin açıklaması iki türlü yazılırdı.</summary>
	public static Func<SoundRef, (string Name, HealthStatus Health, string Status)> Describer(string root)
	{
		UserBankMap map = UserBankMap.For(root);
		Dictionary<string, KorfDocument?> pcgs = new(StringComparer.OrdinalIgnoreCase);
		// Failed loads and absent files are cached as null too, so each bank file is tried at most
		// once per describer, whatever the letter case of its name.
		KorfDocument? Pcg(string f) => pcgs.TryGetValue(f, out KorfDocument? known) ? known
			: pcgs[f] = File.Exists(Path.Combine(root, "SOUND", f)) ? StyleTransfer.TryLoad(Path.Combine(root, "SOUND", f), out _) : null;
		return r =>
		{
			if (!r.IsUser)
			{
				// Fabrika sesleri SET'te yok; yalnız GM adı gösterilir, doğrulanamaz.
				return (GmSoundNames.For(r.Msb, r.Lsb, r.Program) ?? (r.IsDrum ? Loc.T("fabrika davul seti") : Loc.T("fabrika sesi")),
					HealthStatus.NotChecked, Loc.T("fabrika (ROM)"));
			}
			string? file = map.FileFor(r.Msb, r.Lsb);
			if (file == null) return ("", HealthStatus.Unknown, Loc.T("bilinmeyen kullanıcı bankı"));
			string sf = Path.GetFileNameWithoutExtension(file);
			// These checks run before any bank file is opened; an unmapped bank or unverified
			// layout gives Unknown, never Missing.
			if (!map.Contains(file)) return ("", HealthStatus.Unknown, Loc.T("{0} bu SET'te yok (klavyedeki kullanılır)", sf));
			if (!map.IsKnownLayout) return ("", HealthStatus.Unknown, Loc.T("bu modelin bank eşlemesi doğrulanmadı"));
			KorfItem? prog = Pcg(file)?.Items.FirstOrDefault(i => i.Slot == r.Program);
			// Program is zero-based here; program 0 is shown as "#1".
			if (prog == null) return ("", HealthStatus.Missing, Loc.T("{0} #{1} boş", sf, r.Program + 1));
			// On Pa800 a foreign format is Missing, elsewhere Unknown; Pa800 also reports Ok
			// only for this one block type.
			bool pa = map.Layout == SoundBankLayout.Pa800;
			return PcgProgramFormats.IsForeign(prog.BlockType)
				? (prog.Name, pa ? HealthStatus.Missing : HealthStatus.Unknown, (pa ? Loc.T("uyumsuz") : Loc.T("başka")) + " format " + prog.BlockTypeHex)
				: pa && prog.BlockType != SetLayoutRules.Pa800ProgramType
					? (prog.Name, HealthStatus.Unknown, Loc.T("farklı tip {0}", prog.BlockTypeHex))
					: (prog.Name, HealthStatus.Ok, $"{sf} #{r.Program + 1}");
		};
	}
}
