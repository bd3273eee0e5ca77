/*
 * Measures how much sample memory the active SET uses against each known keyboard model's RAM, and
 * turns the result into a headline, a capped percent with a tone, one row per model and extra
 * notes. OnShownAsync reads the SET off the UI thread through MemoryService.Read, then clears and
 * refills Rows and Notes from that view. If the active SET changed while measuring, it runs again
 * for the new one.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using TORLEVEX.Core.KeyboardModel;
using TORLEVEX.Engine;

namespace TORLEVEX.Desktop;

public sealed class MemoryVm : PageVm {
    public ObservableCollection<ModelRow> Rows { get; } = new();
    public ObservableCollection<string> Notes { get; } = new();

    public MemoryVm(MainViewModel main) : base(main) { }
    public override string Title => "Memory";

    string _headline = "", _detail = "";
    double _percent;
    // "ok" | "warn" | "bad" | "dim" (lo mismo que el resto de las barras).
    string _tone = "dim";

    public string Headline { get => _headline; private set => Set(ref _headline, value); }
    public string Detail { get => _detail; private set => Set(ref _detail, value); }
    public double Percent { get => _percent; private set => Set(ref _percent, value); }
    public string Tone { get => _tone; private set => Set(ref _tone, value); }

    public override async Task OnShownAsync() {
        var set = Main.Active?.Set;
        // With no active SET it returns early, so the previous rows and headline stay on screen.
        if(set is null) return;
        await RunAsync(async () => {
            Info("Measuring the samples…");
            // Leer la SET y medir los samples cuesta tiempo: corre en secundario.
            var view = await Task.Run(() => MemoryService.Read(set));
            Rows.Clear(); Notes.Clear();
            var a = view.Analysis;
            // Ends with a plain period unless a refusal exists and the unused figure is an upper
            // bound or the layout is unverified; only then is the "at most" caveat with the
            // refusal text added.
            Detail = $"Samples in this SET: {Mb(a.PcmBytes):0.#} MB in {a.Samples} sample(s). "
                + $"{Mb(a.UnusedBytes):0.#} MB of them are used by no sound"
                + (a.Refused is { } && !a.UnusedIsUpperBound && !a.UnverifiedLayout
                    ? "." : a.Refused is { }
                    ? $" (at most; shown for information only: {a.Refused})."
                    : ".");

            var cur = view.Current;
            if(cur is { Known: true }) {
                // FreeMb is negative when the SET does not fit, so it is negated: -3.2 shows "3.2
                // MB too much".
                Headline = $"{cur.Model.DisplayName} ({cur.RamMb} MB): {Mb(cur.PcmBytes):0.#} MB used, "
                    + (cur.Fits ? $"{cur.FreeMb:0.#} MB free" : $"{-cur.FreeMb:0.#} MB too much");
                // UsedPercent can pass 100 when over budget; the bar is capped at 100.
                Percent = System.Math.Min(100, cur.UsedPercent);
                // Warn means the SET fits only once unused samples are removed.
                Tone = cur.Fits ? "ok" : cur.FitsWithoutUnused ? "warn" : "bad";
                if(cur.CompressedWarning is { } cw) Notes.Add(cw);
                if(cur.DecompressedNote is { } dn) Notes.Add(dn);
            } else {
                Headline = "Keyboard model not detected: see the table for every model.";
                Percent = 0;
                Tone = "dim";
            }
            // Unknown models are skipped, and rows are listed by ascending RAM.
            foreach(var f in view.AllModels.Where(f => f.Known).OrderBy(f => f.RamMb))
                Rows.Add(new ModelRow(f.Model.DisplayName, $"{f.RamMb} MB", f.Fits
                        ? $"fits · {f.FreeMb:0.#} MB free"
                        : f.FitsWithoutUnused
                            ? $"over by {-f.FreeMb:0.#} MB · fits once unused samples are removed"
                            : $"over by {-f.FreeMb:0.#} MB",
                    f.Fits ? "ok" : f.FitsWithoutUnused ? "warn" : "bad",
                    System.Math.Min(100, f.UsedPercent)));
            if(view.Report.DisputedNotes is { Length: > 0 } disputed)
                Notes.Add(disputed);
            Info("Done. Nothing was changed.");
        });
        // Si se cambió de pestaña arriba, el motor ya devolvió lo de la SET
        // elegida ahora: se mide esa, no la que se soltó.
        if(ActiveChangedFrom(set)) await OnShownAsync();
    }

    /// <summary>
    /// Binary megabytes: 1048576 bytes gives 1.0.
    /// </summary>
    internal static double Mb(long bytes) => bytes / (1024.0 * 1024.0);
}
