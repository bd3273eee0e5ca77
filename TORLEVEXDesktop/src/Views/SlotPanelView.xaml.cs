using System.Windows.Controls;

namespace TORLEVEX.Desktop.Views;

/// <summary>One column of the Copy and Browse pages: a <see cref="SlotPanel"/> with its set, banks,
/// pages of boxes and sample memory.</summary>
public partial class SlotPanelView : UserControl
{
    public SlotPanelView() => InitializeComponent();
}
