using System.Windows.Controls;

namespace TORLEVEX.Desktop.Views;

/// <summary>The Copy page: the TARGET and SOURCE columns of a <see cref="CopyVm"/>, its commands,
/// the info sheet and the last plan or result.</summary>
public partial class CopyPage : UserControl
{
    public CopyPage() => InitializeComponent();
}
