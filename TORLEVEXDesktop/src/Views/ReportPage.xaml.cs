using System.Windows.Controls;

namespace TORLEVEX.Desktop.Views;

/// <summary>The Report page: the SET's contents as text, with a button to save it.</summary>
public partial class ReportPage : UserControl
{
    public ReportPage() => InitializeComponent();
}
