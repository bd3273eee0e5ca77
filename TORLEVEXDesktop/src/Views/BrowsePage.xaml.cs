using System.Windows.Controls;

namespace TORLEVEX.Desktop.Views;

/// <summary>The Browse page: the same two columns and info sheet as the Copy page, read only, with
/// a shortcut to Copy.</summary>
public partial class BrowsePage : UserControl
{
    public BrowsePage() => InitializeComponent();
}
