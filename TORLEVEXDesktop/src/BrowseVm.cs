using System.Windows.Input;

namespace TORLEVEX.Desktop;

/// <summary>The Browse page — hosts the two-side list built by <see cref="CopyVm"/> and
/// offers a shortcut to the Copy page.</summary>
public sealed class BrowseVm : PageVm
{
    public BrowseVm(MainViewModel main) : base(main)
    {
        CopyPageCommand = new Cmd(_ => Main.Go(Main.Copy), null);
    }

    public override string Title => "Browse";

    /// <summary>The copy workflow — bound directly by Browse's body view for the two-side
    /// browser columns and the Copy-page shortcut.</summary>
    public CopyVm Copy => Main.Copy;

    /// <summary>Jump to the Copy page (to run the copy).</summary>
    public ICommand CopyPageCommand { get; }

    /// <summary>
    /// Browse keeps no list of its own. Showing it re-arms the shared copy workflow, so Browse and
    /// Copy always show the same state, and OnSetsChangedAsync can reuse this.
    /// </summary>
    public override Task OnShownAsync() => Main.Copy.OnShownAsync();

    /// <summary>Call this after the SET list underneath the browser has been rebuilt
    /// externally to refresh the browser list without hopping pages. This simply re-arms
    /// the shared copy workflow.</summary>
    public Task OnSetsChangedAsync() => OnShownAsync();
}
