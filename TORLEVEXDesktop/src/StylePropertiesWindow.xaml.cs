/*
 * Binds the window to its view model, sets a localised title, and runs InitAsync on load and
 * Release on close.
 */
namespace TORLEVEX.Desktop;

public partial class StylePropertiesWindow
{
    public StylePropertiesWindow(StylePropertiesVm vm)
    {
        InitializeComponent();
        DataContext = vm;
        Title = Core.Localization.Loc.F("Style properties - {0}", vm.StyleName);

        Closed += (_, _) => vm.Release();
        Loaded += async (_, _) => await vm.InitAsync();
    }
}
