namespace TORLEVEX.Desktop;

using TORLEVEX.Core.Localization;

/// <summary>One row in the bank bar: a real bank with room, or a ghost row for a place that exists but has no set file yet. There is one slot per sound, so the capacity is the number of sounds.</summary>
public sealed class BankRow(string title, string rel, int capacity, int used, string shortName, bool isPlace = false) : Observable
{
    private bool _isCurrent;

    public string Title { get; } = title;
    /// <summary>The bank's path relative to the SET: a bank file such as "STYLE\USER01.STY" or a bank folder such as "PAD\BANK01"; for a place, the path its first copy creates.</summary>
    public string Rel { get; } = rel;
    public int Capacity { get; } = capacity;
    public int Used { get; } = used;
    /// <summary>Short name for the bank bar and messages: "Fav 3" or "User 2" for a numbered bank file of a SET, "DK 2" or "USER 5" for a sound bank of a SOLMEREX; any other bank keeps its own name.</summary>
    public string Short { get; } = shortName;
    /// <summary>A place with no bank file yet: the first copy dropped there creates it.</summary>
    public bool IsPlace { get; } = isPlace;
    /// <summary>
    /// A place row has no real counts, so it shows the "new" text instead of used/capacity.
    /// </summary>
    public string UsedText => IsPlace ? Loc.X("new") : $"{Used}/{Capacity}";
    public bool IsUser => Short.StartsWith("User", StringComparison.Ordinal);
    public string Tip => IsPlace
        ? Loc.F("{0} is not in this set yet: drop sounds here and the first copy creates it (from the source's {1}, same bank number)", Title, Title)
        : Loc.F("{0} - {1} of {2} slots used. Drop boxes here: they go to its first free slots.", Title, Used, Capacity);
    public bool IsCurrent { get => _isCurrent; set => Set(ref _isCurrent, value); }
}

/// <summary>One page selector button (P1…Px, depending on the size of the set).</summary>
public sealed class PageItem(int index) : Observable
{
    private bool _isCurrent;

    public int Index { get; } = index;
    /// <summary>
    /// Index is zero-based and the label one-based, so index 0 shows "P1".
    /// </summary>
    public string Label => "P" + (Index + 1);
    public bool IsCurrent { get => _isCurrent; set => Set(ref _isCurrent, value); }
}

/// <summary>One cell of the grid (occupied or empty), with its state for the view.</summary>
public sealed class SlotTile : Observable
{
    private bool _selected;
    private bool _dimmed;
    private bool _hasMissing;
    private TORLEVEX.Engine.ItemUsage? _usage;
    private string _usageText = "";

    public SlotTile(SlotPanel owner, int slot, TORLEVEX.Engine.SetItem? item, int pageSize)
    {
        Owner = owner;
        Slot = slot;
        Item = item;
        // Page is the zero-based page index from integer division. With a page size of 16, slot 37
        // lands on page 2, shown as P3. A page size of zero throws.
        Page = slot / pageSize;
    }

    public SlotPanel Owner { get; }
    public int Slot { get; }
    public int Number => Slot + 1; // 1..128
    public int Page { get; }
    public TORLEVEX.Engine.SetItem? Item { get; }
    public string Name => Item?.Name ?? "";
    public bool IsEmpty => Item == null;
    public bool IsSelected { get => _selected; set => Set(ref _selected, value); }
    public bool IsDimmed { get => _dimmed; set => Set(ref _dimmed, value); }

    /// <summary>Where and how many times the item is used, filled by the view after each load.</summary>
    public TORLEVEX.Engine.ItemUsage? Usage
    {
        get => _usage;
        set
        {
            // When Set reports no change, this returns early, so the badge and the warning flag
            // are only recomputed when the usage actually changes.
            if (!Set(ref _usage, value)) return;
            // Unknown usage gives an empty badge even when Count is set. A count of 1 takes the
            // singular text.
            UsageText = value is { Known: true } u ? (u.Count == 1 ? Loc.X("1 sound") : Loc.F("{0} sounds", u.Count)) : "";
            HasMissing = value is { Known: true, Missing: > 0 };
            Raise(nameof(MissingTip));
        }
    }

    /// <summary>Used-by badge on the card ("3 sounds"); empty = unused or unknown.</summary>
    public string UsageText { get => _usageText; private set => Set(ref _usageText, value); }
    /// <summary>A program references sounds that are not in the set: warning dot + tooltip.</summary>
    public bool HasMissing { get => _hasMissing; private set => Set(ref _hasMissing, value); }
    /// <summary>
    /// This reads _usage directly and stays empty unless Missing is above zero, so its text matches
    /// HasMissing.
    /// </summary>
    public string MissingTip => _usage is { Missing: > 0 } u
        ? Loc.F("{0} of the {1} sounds it uses are not in this set: the keyboard may play a wrong sound", u.Missing, u.Count) : "";
}

/// <summary>What is being dragged: the source panel and its tiles.</summary>
public sealed record DragPayload(SlotPanel Source, IReadOnlyList<SlotTile> Tiles);
