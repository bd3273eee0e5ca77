using System.Windows.Controls;

namespace TORLEVEX.Desktop.Views;

/// <summary>The Memory page: the SET's samples against the keyboard's sample RAM, for every model.</summary>
public partial class MemoryPage : UserControl
{
    public MemoryPage() => InitializeComponent();
}
