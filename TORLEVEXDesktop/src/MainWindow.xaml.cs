/*
 * Defines view models shared by the main window. SetVm wraps an opened set with its recognised
 * keyboard profile and a one-line summary built once. NavItem pairs a page with a title and an
 * optional rule, and Refresh re-evaluates that rule against the active set.
 */
using System;
using TORLEVEX.Core.Explorer;
using TORLEVEX.Core.KeyboardModel;
using TORLEVEX.Core.Localization;
using TORLEVEX.Engine;

namespace TORLEVEX.Desktop;

// ---- shared view models ----------------------------------------------

public sealed class SetVm : Observable
{
    public SetVm(OpenedSet set, bool isPa4x)
    {
        Set = set;
        IsPa4x = isPa4x;
        Recognition = SetRecognizer.Recognize(set);
        // An uncertain recognition adds " (?)" after the profile name.
        var model = Recognition.Profile is { } p ? p.DisplayName + (Recognition.NeedsCheck ? " (?)" : "") : Loc.X("keyboard not recognized");
        var s = set.Summary;
        Detail = Loc.F("{0} · {1} styles · {2}", model, s.Styles ?? 0, Mb(s.TotalBytes));
    }

    public OpenedSet Set { get; }
    public SetRecognition Recognition { get; }
    public bool IsPa4x { get; }
    public string Name => Set.Name;
    public string Detail { get; }

    private bool _isActive;
    public bool IsActive { get => _isActive; set => Set<bool>(ref _isActive, value); }

    /// <summary>
    /// Divides by 1,048,576 and keeps at most one decimal, so 3,670,016 bytes gives "3.5 MB" and
    /// exactly 1,048,576 gives "1 MB".
    /// </summary>
    private static string Mb(long? bytes) => bytes is { } b ? $"{b / 1_048_576.0:0.#} MB" : Loc.X("size unknown");
}

public sealed class NavItem : Observable
{
    private readonly Func<SetVm, bool> _visibleFor;

    /// <summary>
    /// Without a rule the item is always visible, and every item starts visible before the first
    /// Refresh.
    /// </summary>
    public NavItem(string title, PageVm page, Func<SetVm, bool> visibleFor = null)
    {
        _visibleFor = visibleFor;
        _isVisible = true;
        Title = title;
        // Title keeps the untranslated text, and Label holds its localised form.
        Label = Loc.X(title);
        Page = page;
    }

    public string Title { get; }
    public string Label { get; }
    public PageVm Page { get; }

    private bool _isCurrent;
    public bool IsCurrent { get => _isCurrent; set => Set(ref _isCurrent, value); }

    private bool _isVisible;
    public bool IsVisible { get => _isVisible; private set => Set(ref _isVisible, value); }

    public void Refresh(SetVm active) => IsVisible = _visibleFor?.Invoke(active) ?? true;
}
