using System.Windows.Markup;
using TORLEVEX.Core.Localization;

namespace TORLEVEX.Desktop;

/// <summary>
/// <c>{local:L Styles}</c>: a programmer-English literal, translated at the
/// moment the markup is built.
/// </summary>
[MarkupExtensionReturnType(typeof(string))]
public sealed class LExtension(string text) : MarkupExtension
{
    public string Text { get; } = text;

    /// <summary>
    /// Translated once when the markup is built, so text already shown does not follow a later
    /// language change.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider) => Loc.X(Text);
}
