using System.Windows.Controls;

namespace TORLEVEX.Desktop.Views;

/// <summary>The Convert page: the source folder, what it converts into, and the outcome.</summary>
public partial class ConvertPage : UserControl
{
    public ConvertPage() => InitializeComponent();
}
