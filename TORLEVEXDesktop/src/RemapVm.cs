using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Input;
using TORLEVEX.Core.Catalog;
using TORLEVEX.Core.Editing;
using TORLEVEX.Core.Localization;
using TORLEVEX.Engine;
using Microsoft.Win32;

namespace TORLEVEX.Desktop;

/// <summary>
/// Fix sounds: one sound gets used in place of another, everywhere it is used in this one SET
/// (styles, keyboard sets, pads). The result is written as a new SET; the loaded SET is not altered.
/// </summary>
public sealed class RemapVm : PageVm
{
    private SoundRemapPlan? _plan;                 // the checked plan waiting to be written as a new SET
    private OpenedSet? _planSet;                   // the SET that was checked, so the plan cannot be applied elsewhere
    private string? _refusal;                      // why the SET cannot be changed at all
    private ResultCard? _result;
    private Func<SoundRef, (string Name, HealthStatus Health, string Detail)>? _describe;
    private bool _styles = true;
    private bool _keyboardSets = true;
    private bool _pads = true;
    private string _summary = "";

    public RemapVm(MainViewModel main) : base(main)
    {
        Pairs = new[] { new PairVm { Number = 1 }, new PairVm { Number = 2 }, new PairVm { Number = 3 }, new PairVm { Number = 4 } };
        PlanCommand = new Cmd(
            _ => _ = PlanAsync(),
            _ => !Busy && _refusal == null);
        CreateCommand = new Cmd(
            _ => _ = CreateAsync(),
            _ => !Busy && _plan is { CanApply: true } && _planSet == Main.Active?.Set);
        UseAsFromCommand = new Cmd(p =>
        {
            if (p is not UsageRow row)
                return;
            // Fill an empty pair first; otherwise reuse the first.
            var target = Pairs.FirstOrDefault(x => x.From.Length == 0) ?? Pairs[0];
            target.From = row.Address;
        }, null);
        ChooseToCommand = new Cmd(_ => ChooseTo(), _ => !Busy && Main.Active != null);

        // A checked plan was made from what the boxes held, so any edit to a pair drops it.
        foreach (PairVm pair in Pairs)
            pair.PropertyChanged += (_, _) => ClearPlan();

        // The labels under the first pair follow what is in its boxes.
        Pairs[0].PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(PairVm.From))
                Raise(nameof(FromLabel));
            else if (e.PropertyName == nameof(PairVm.To))
                Raise(nameof(ToLabel));
        };
    }

    public ICommand ChooseToCommand { get; }

    /// <summary>The pairs after the first; the first pair sits beside the picker with its labels.</summary>
    public IEnumerable<PairVm> ExtraPairs => Pairs.Skip(1);

    public override string Title => "Fix sounds";

    /// <summary>Four pairs.</summary>
    public IReadOnlyList<PairVm> Pairs { get; }
    public ICommand PlanCommand { get; }
    public ICommand CreateCommand { get; }
    public ICommand UseAsFromCommand { get; }

    /// <summary>The sounds this SET uses, with the slots that use them.</summary>
    public ObservableCollection<UsageRow> Usage { get; } = new();

    /// <summary>
    /// Setting a row fills the first "Instead of" box with that sound; reading it always gives nothing.
    /// </summary>
    public UsageRow? PickedUsage
    {
        // Always reading back null, together with the Raise below, clears the list selection after
        // each pick. This lets the same row be clicked again to refill the box.
        get => null;
        set
        {
            if (value == null)
                return;
            Pairs[0].From = value.Address;
            Raise(nameof(PickedUsage));
        }
    }

    /// <summary>What "Instead of" is now: a sound the SET uses (name and program number, from the list),
    /// or the three numbers, or a hint.</summary>
    public string FromLabel => Label(Pairs[0].From, Loc.X("Click a sound in the list on the right."));

    /// <summary>What "Use" is now.</summary>
    public string ToLabel => Label(Pairs[0].To, Loc.X("Press \"Choose sound…\", or type three numbers like 121/64/116 in the box."));

    private string Label(string address, string empty)
    {
        // Whitespace-only input counts as empty here and shows the hint.
        if (address.Trim().Length == 0)
            return empty;
        if (!SoundRef.TryParse(address, out SoundRef at))
            return address + "  " + Loc.X("(write it as three numbers: bank MSB / LSB / program)");
        string name = _describe?.Invoke(at).Name ?? "";
        return name.Length > 0 ? $"{name}   ({at})" : at.ToString();
    }

    /// <summary>The sound picker; whatever is chosen is what "Use" becomes.</summary>
    private void ChooseTo()
    {
        OpenedSet? set = Main.Active?.Set;
        if (set == null)
            return;
        string replacing = Pairs[0].From.Length > 0 ? Loc.F("replacing {0}", FromLabel) : Loc.X("the new sound");
        var window = new SoundPickerWindow(set, Loc.X("Sound to use instead"), replacing)
        {
            Owner = System.Windows.Application.Current.MainWindow,
        };
        if (window.ShowDialog() == true && window.Chosen is { } chosen)
            Pairs[0].To = chosen.ToString();
    }

    private RemapScopes Scopes =>
        (Styles ? RemapScopes.Style : 0)
        | (KeyboardSets ? RemapScopes.Performance : 0)
        | (Pads ? RemapScopes.Pad : 0);

    public bool Styles
    {
        get => _styles;
        // A plan was checked for specific scopes, so changing any tick invalidates it.
        set { if (Set(ref _styles, value)) ClearPlan(); }
    }

    public bool KeyboardSets
    {
        get => _keyboardSets;
        set { if (Set(ref _keyboardSets, value)) ClearPlan(); }
    }

    public bool Pads
    {
        get => _pads;
        set { if (Set(ref _pads, value)) ClearPlan(); }
    }

    /// <summary>How many places the checked plan would change.</summary>
    public string Summary { get => _summary; private set => Set(ref _summary, value); }

    public ObservableCollection<string> Changes { get; } = new();
    public ObservableCollection<string> Problems { get; } = new();

    /// <summary>Why the open SET cannot be changed at all; empty when it can.</summary>
    public string? Refusal { get => _refusal; private set { Set(ref _refusal, value); Raise(nameof(HasRefusal)); } }
    public bool HasRefusal => _refusal != null;

    public ResultCard? Result { get => _result; private set => Set(ref _result, value); }

    public override async Task OnShownAsync()
    {
        OpenedSet? set = Main.Active?.Set;
        if (set == null)
            return;
        ClearPlan();
        await RunAsync(async () =>
        {
            Info("Reading the sounds used in this SET…");
            (string? refusal, List<UsageRow> rows) = await Task.Run(() =>
            {
                string? why = RemapService.Refusal(set);
                if (why != null)
                    return (why, new List<UsageRow>());
                Func<SoundRef, (string Name, HealthStatus Health, string Detail)> describe = SoundUsageReport.Describer(set.Root);
                // Usage is counted across all three places regardless of the ticks, most-used
                // sound first.
                List<UsageRow> list = RemapService.Usage(set, RemapScopes.Style | RemapScopes.Performance | RemapScopes.Pad)
                    .OrderByDescending(kv => kv.Value)
                    .Select(kv => new UsageRow(kv.Key.ToString(), describe(kv.Key).Name, kv.Value))
                    .ToList();
                // The describer is only kept when the SET can be changed, so with a refusal the
                // labels show bare numbers.
                _describe = describe;
                return (null, list);
            });
            Refusal = refusal == null ? null : Loc.Auto(refusal);
            Usage.Clear();
            foreach (UsageRow r in rows)
                Usage.Add(r);
            Info(refusal ?? "Click the bad sound in the list, then choose the sound to use instead.");
        });
        // Another SET was opened meanwhile: read that one instead.
        if (ActiveChangedFrom(set))
            await OnShownAsync();
    }

    /// <summary>The checked plan belongs to one particular SET; drop it as soon as anything changes
    /// or a different SET is opened.</summary>
    private void ClearPlan()
    {
        _plan = null;
        _planSet = null;
        Changes.Clear();
        Problems.Clear();
        Summary = "";
        Result = null;
    }

    /// <summary>Check, without writing: every place that would change, and whether the rest of the
    /// file still fits afterwards.</summary>
    private async Task PlanAsync()
    {
        OpenedSet? set = Main.Active?.Set;
        if (set == null)
            return;
        var pairs = new List<RemapPair>();
        // Pairs that are switched off or have both boxes empty are skipped. Any remaining pair
        // whose sides do not both parse stops the whole check.
        foreach (PairVm row in Pairs.Where(p => p.On && (p.From.Length > 0 || p.To.Length > 0)))
        {
            if (!SoundRef.TryParse(row.From, out SoundRef from) || !SoundRef.TryParse(row.To, out SoundRef to))
            {
                Fail($"Pair {row.Number}: write each sound as three numbers like 121/64/116 (bank MSB / LSB / program), or click a sound in the list.");
                return;
            }
            pairs.Add(new RemapPair(from, to));
        }
        if (pairs.Count == 0)
        {
            Fail("Fill in at least one pair.");
            return;
        }
        if (Scopes == RemapScopes.None)
        {
            Fail("Tick at least one place to change (styles, keyboard sets, pads).");
            return;
        }
        // Capture the ticked scopes on the UI thread before handing them to the background plan.
        RemapScopes scopes = Scopes;
        await RunAsync(async () =>
        {
            SoundRemapPlan plan = await Task.Run(() => RemapService.Plan(set, pairs, scopes));
            // Planning runs off the UI thread. If another SET became active meanwhile, this plan
            // belongs to the old one and is dropped rather than shown.
            if (set != Main.Active?.Set)
            {
                ClearPlan();
                Info("The SET was changed meanwhile: press Check again.");
                return;
            }
            _plan = plan;
            _planSet = set;
            Changes.Clear();
            Problems.Clear();
            // Only the first 500 changes are listed, while Summary still reports the full count.
            foreach (SoundRemapChange change in plan.Changes.Take(500))
                Changes.Add(Loc.F("{0} · {1} slot {2} · {3}:  {4}  →  {5}", change.Scope, Path.GetFileName(change.File), change.Slot + 1, change.ItemName, change.From, change.To));
            foreach (string error in plan.Errors)
                Problems.Add(Loc.Auto(error));
            foreach (string note in plan.Warnings)
                Problems.Add(Loc.F("Note: {0}", Loc.Auto(note)));
            // The "nothing to change" text only appears when there are also no errors. Errors with
            // no changes read as "0 place(s)".
            Summary = plan.Changes.Count == 0 && plan.Errors.Count == 0
                ? Loc.X("No place uses these sounds: nothing to change.")
                : Loc.F("{0} place(s) will change.", plan.Changes.Count);
            Info(plan.CanApply ? "Checked. Nothing has been written yet." : "The check found a problem.");
            // _plan is a plain field with no change notification, so WPF must be told to re-ask
            // CreateCommand whether it can run.
            CommandManager.InvalidateRequerySuggested();
        });
    }

    /// <summary>Write the new SET into a folder the user chooses.</summary>
    private async Task CreateAsync()
    {
        // Take local copies so that a ClearPlan during the folder dialog or the write cannot swap
        // the plan or SET out from under Apply.
        SoundRemapPlan? plan = _plan;
        OpenedSet? set = _planSet;
        // Repeat the command's guard here, because the SET may have changed between enabling the
        // button and pressing it.
        if (plan == null || !plan.CanApply || set == null || set != Main.Active?.Set)
            return;
        // The licence is checked before asking for a folder, so an unlicensed user is never shown
        // the dialog.
        if (!LicenceWindow.EnsureLicensed())
            return;
        var dlg = new OpenFolderDialog
        {
            Title = Loc.X("Choose the folder where the NEW SET will be created"),
        };
        if (dlg.ShowDialog() != true)
            return;
        string parent = dlg.FolderName;
        await RunAsync(async () =>
        {
            Info("Writing the new SET and checking it…");
            CopyResult result = await Task.Run(() => RemapService.Apply(set, plan, parent));
            Result = ResultCard.From(Main, "Fix sounds finished", result);
            Info(result.Success ? "Done." : "The new SET did not pass the check and was not kept.");
        });
    }
}
