using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace TORLEVEX.Desktop.Views;

/// <summary>The SET Explorer page; its data context is the <see cref="ExplorerVm"/>.</summary>
public partial class ExplorerView : UserControl
{
    public ExplorerView() => InitializeComponent();

    private void OnDouble(object sender, MouseButtonEventArgs e)
    {
        // A row marks its mouse-down handled, so the row is taken from the clicked element;
        // a double-click on empty space, the header or the scroll bar opens nothing.
        if (ItemsControl.ContainerFromElement(List, (DependencyObject)e.OriginalSource) is ListViewItem { DataContext: ExplorerRow row }
            && DataContext is ExplorerVm vm)
            vm.ChooseCommand.Execute(row);
    }
}
