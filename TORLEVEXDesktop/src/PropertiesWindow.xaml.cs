using System.Linq;
using System.Windows;
using TORLEVEX.Engine;

namespace TORLEVEX.Desktop;

/// <summary>
/// A read-only sheet of an entry: its rows grouped under their sections, in the order given.
/// Shows an entry's properties and the sounds it uses (or where a sound is used).
/// </summary>
public partial class PropertiesWindow : Window
{
    public PropertiesWindow(string name, IReadOnlyList<PropertyRow> rows, string? windowTitle = null)
    {
        InitializeComponent();
        Title = windowTitle ?? name;
        Heading.Text = name;
        Sections.ItemsSource = rows.GroupBy(r => r.Section).ToList();
    }
}
