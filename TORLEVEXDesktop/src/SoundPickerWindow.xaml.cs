using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TORLEVEX.Core.Editing;
using TORLEVEX.Engine;
using Loc = TORLEVEX.Core.Localization.Loc;

namespace TORLEVEX.Desktop;

/// <summary>
/// A list of what is already on the keyboard, for when the sound wanted is one of those.
/// The filter is what you find once there are six hundred of them, because the rest of
/// the app shows sounds beside their numbers and the pickers do too, but typing a name
/// is how somebody who does not know the basses by number finds the bass.</summary>
public partial class SoundPickerWindow : Window
{
    private readonly IReadOnlyList<SetSound> _all;
    private readonly OpenedSet _set;

    public SoundPickerWindow(OpenedSet set, string track, string current)
    {
        InitializeComponent();
        _set = set;
        // The full list is read once, and every filter starts from it, so clearing the filter
        // brings back all sounds.
        _all = StyleWriteService.SetSounds(set);
        Heading.Text = Loc.F("{0}: now {1}", track, current);
        List.ItemsSource = _all;
    }

    /// <summary>The sound that was picked.</summary>
    public SoundRef? Chosen { get; private set; }

    /// <summary>The name that was picked, for showing before the set is written.</summary>
    public string ChosenName { get; private set; } = "";

    private void OnFilter(object sender, TextChangedEventArgs e)
    {
        var q = Filter.Text.Trim();
        // Blank or spaces-only text shows the whole list. Otherwise it keeps the labels containing
        // the text, ignoring case, so "bass" also matches "Fretless Bass".
        List.ItemsSource = q.Length == 0
            ? _all
            : _all.Where(s => s.Label.Contains(q, System.StringComparison.OrdinalIgnoreCase)).ToList();
    }

    private void OnDouble(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Double-clicking empty space does nothing. A typed address still takes precedence over
        // the clicked item.
        if (List.SelectedItem is not null) OnOk(sender, e);
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        // An address, when one is typed, wins: it is the precise thing and the list is
        // only how somebody who does not have it would find one.
        if (Address.Text.Trim().Length > 0)
        {
            if (!SoundRef.TryParse(Address.Text, out var typed))
            {
                MessageBox.Show(this, Loc.X("Write the address as three numbers like 121/0/33 (bank MSB / LSB / program)."),
                    Title);
                // Returning without a DialogResult keeps the window open so the address can be
                // corrected, and Chosen keeps its earlier value.
                return;
            }
            Chosen = typed;
            // The name is looked up from the set because a typed address need not be the list's
            // selection.
            ChosenName = StyleWriteService.Describe(_set, typed);
        }
        else if (List.SelectedItem is SetSound picked)
        {
            Chosen = picked.Address;
            ChosenName = picked.Name;
        }
        else
        {
            MessageBox.Show(this, Loc.X("Pick a sound in the list, or type an address."), Title);
            return;
        }
        // Chosen is set on every path that gets here.
        DialogResult = true;
    }
}
