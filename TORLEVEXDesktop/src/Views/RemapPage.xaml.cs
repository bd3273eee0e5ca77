using System.Windows.Controls;

namespace TORLEVEX.Desktop.Views;

/// <summary>The Fix sounds page: the sound pairs, the sounds the SET uses, the checked plan and its result.</summary>
public partial class RemapPage : UserControl
{
    public RemapPage() => InitializeComponent();
}
