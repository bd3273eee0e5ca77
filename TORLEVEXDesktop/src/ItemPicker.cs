using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Data;
using TORLEVEX.Core.Catalog;
using TORLEVEX.Core.Localization;
using TORLEVEX.Engine;

namespace TORLEVEX.Desktop;

/// <summary>A category and its display name.</summary>
public sealed record CategoryChoice(SetCategory Category, string Name)
{
    /// <summary>
    /// Name is an English key, translated on every read.
    /// </summary>
    public string Title => Loc.X(Name);

    /// <summary>Compact label for the strip of category tabs.</summary>
    public string Tab => Category switch
    {
        SetCategory.Style => Loc.X("STYLE"),
        SetCategory.Performance => Loc.X("KBD SET"),
        SetCategory.Pad => Loc.X("PAD"),
        SetCategory.Sound => Loc.X("SOUND"),
        _ => Title.ToUpperInvariant(),
    };
}

/// <summary>A bank in the bank list; a null path stands for all banks.</summary>
public sealed record BankChoice(string Title, string? Rel);

/// <summary>One row of the item list.</summary>
public sealed class ItemVm : Observable
{
    private bool _picked;

    public ItemVm(SetItem item) => Item = item;

    public SetItem Item { get; }

    public string Name => Item.Name;

    /// <summary>The bank the item lives in, so the user knows where to put it.</summary>
    public string Where => Loc.F("{0} · slot {1}", Item.BankName, Item.Slot + 1);

    /// <summary>Only meaningful when several items can be put at once.</summary>
    public bool Picked { get => _picked; set => Set(ref _picked, value); }
}

/// <summary>
/// The shared category & bank & item browser: pick a style, a kit, a pad, a
/// sound, or several of them, from anywhere, without knowing a single bank name.
/// </summary>
public sealed class ItemPicker : Observable
{
    private readonly bool _allowAllBanks;
    private string _search = "";
    private string _summary = "";
    private ItemVm? _selected;
    private OpenedSet? _set;
    private CategoryChoice _category;
    private BankChoice? _bank;

    public IReadOnlyList<CategoryChoice> Categories { get; } =
    [
        new CategoryChoice(SetCategory.Style, "Styles"),
        new CategoryChoice(SetCategory.Performance, "Keyboard sets"),
        new CategoryChoice(SetCategory.Pad, "Pads"),
        new CategoryChoice(SetCategory.Sound, "Sounds"),
    ];

    public ObservableCollection<ItemVm> Items { get; } = [];
    public IReadOnlyList<BankChoice> Banks { get; private set; } = [];

    /// <summary>Whether the category picker is shown at all.</summary>
    public bool ShowCategories { get; init; } = true;

    /// <summary>Whether each row gets a check box.</summary>
    public bool ShowChecks { get; init; } = true;

    public ItemPicker(bool allowAllBanks)
    {
        _allowAllBanks = allowAllBanks;
        // Starts on Styles, the first entry.
        _category = Categories[0];

        View = CollectionViewSource.GetDefaultView(Items);
        // This test must match the count in UpdateSummary, or the summary disagrees with the
        // visible rows.
        View.Filter = o => o is ItemVm i && (_search.Length == 0
            || i.Name.Contains(_search, StringComparison.OrdinalIgnoreCase));
    }

    public ICollectionView View { get; }

    public event Action? Changed;

    public OpenedSet? Source => _set;

    public CategoryChoice Category
    {
        get => _category;
        set
        {
            // A new category rebuilds the bank list, which resets the bank and reloads items.
            if (Set(ref _category, value)) LoadBanks();
        }
    }

    public BankChoice? Bank
    {
        get => _bank;
        set
        {
            if (Set(ref _bank, value)) LoadItems();
        }
    }

    public string Search
    {
        get => _search;
        set
        {
            if (Set(ref _search, value))
            {
                View.Refresh();
                UpdateSummary();
            }
        }
    }

    /// <summary>"24 of 291 styles".</summary>
    public string Summary { get => _summary; private set => Set(ref _summary, value); }

    /// <summary>The item under the caret, for the Apply/OK buttons.</summary>
    public ItemVm? Selected
    {
        get => _selected;
        set
        {
            if (Set(ref _selected, value)) Raise(nameof(SelectedText));
        }
    }

    /// <summary>The selected item with its bank and slot.</summary>
    public string SelectedText => _selected is null ? ""
        : Loc.F("{0}  ·  {1}, slot {2}", _selected.Name, _selected.Item.BankName, _selected.Item.Slot + 1);

    /// <summary>The checked items.</summary>
    public IEnumerable<ItemVm> Picked => Items.Where(i => i.Picked);

    /// <summary>Show the banks and items of an opened set.</summary>
    public void Load(OpenedSet set)
    {
        // The set must be stored before LoadBanks runs. The current category is kept.
        _set = set;
        LoadBanks();
    }

    /// <summary>Show one category.</summary>
    public void SelectCategory(SetCategory category) =>
        Category = Categories.First(c => c.Category == category);

    private void LoadBanks()
    {
        var banks = new List<BankChoice>();
        if (_set is not null)
        {
            // "All banks" comes first with a null path, so it becomes the default bank.
            if (_allowAllBanks)
                banks.Add(new BankChoice(Loc.X("All banks"), null));
            foreach (var bank in _set.Banks(_category.Category))
                banks.Add(new BankChoice($"{bank.FileName} ({bank.Entries.Count})", _set.RelPath(bank)));
        }

        Banks = banks;
        Raise(nameof(Banks));

        // Writing the field instead of using the Bank setter makes the items reload exactly once
        // below, even when the new first bank equals the old one. With no set, the bank list is
        // empty and this is null.
        _bank = banks.FirstOrDefault();
        Raise(nameof(Bank));

        LoadItems();
    }

    private void LoadItems()
    {
        // The selection is cleared before the rows go, so it never points at a removed item.
        Selected = null;
        Items.Clear();
        if (_set is not null && _bank is not null)
            foreach (var item in _set.Items(_category.Category, _bank.Rel, false))
                Items.Add(new ItemVm(item));

        // Re-applies the current search to the new rows.
        View.Refresh();
        UpdateSummary();
        // Fires after every item reload, including those caused by category or bank changes.
        Changed?.Invoke();
    }

    private void UpdateSummary()
    {
        // Counts over Items with the same test as View.Filter. Example: 24 of 291 rows match.
        var shown = Items.Count(i => _search.Length == 0
            || i.Name.Contains(_search, StringComparison.OrdinalIgnoreCase));

        // Without a set the summary is empty. Any category not listed is reported as sounds.
        Summary = _set is null ? "" : _category.Category switch
        {
            SetCategory.Style => Loc.F("{0} of {1} styles", shown, Items.Count),
            SetCategory.Performance => Loc.F("{0} of {1} keyboard sets", shown, Items.Count),
            SetCategory.Pad => Loc.F("{0} of {1} pads", shown, Items.Count),
            _ => Loc.F("{0} of {1} sounds", shown, Items.Count),
        };
    }
}
