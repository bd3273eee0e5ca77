using System.Windows.Controls;

namespace TORLEVEX.Desktop.Views;

/// <summary>A write's result: its outcome in green or red, its issues, and the folder and SET to open.</summary>
public partial class ResultCardView : UserControl
{
    public ResultCardView() => InitializeComponent();
}
