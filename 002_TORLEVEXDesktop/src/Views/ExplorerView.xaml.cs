using System.Windows.Controls;

namespace TORLEVEX.Desktop.Views;

/// <summary>The SET Explorer page; its data context is the <see cref="ExplorerVm"/>.</summary>
public partial class ExplorerView : UserControl
{
    public ExplorerView() => InitializeComponent();
}
