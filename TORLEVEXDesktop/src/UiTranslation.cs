using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using TORLEVEX.Core.Localization;

namespace TORLEVEX.Desktop;

/// <summary>
/// The GUI is written in English (the source language of every screen). When the chosen
/// language is not English, text is translated as it appears: every <see cref="TextBlock"/>
/// when it is loaded and again whenever its text changes, every window title when the window
/// is loaded, and every string <see cref="ToolTip"/> when it opens. Each goes through
/// <see cref="Loc.Auto"/>.
/// </summary>
public static class UiTranslation
{
    /// <summary>
    /// Set once the class handlers are registered; they register once per process, and a second set
    /// would translate everything twice.
    /// </summary>
    private static bool _installed;

    public static void Install()
    {
        // In English nothing is registered, so no handler runs at all.
        if (_installed || Loc.IsEnglish)
        {
            return;
        }

        _installed = true;
        // Class handlers reach every TextBlock and Window in the app, including ones created
        // later, without touching any page.
        EventManager.RegisterClassHandler(typeof(TextBlock), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnTextBlockLoaded));
        EventManager.RegisterClassHandler(typeof(TextBlock), FrameworkElement.UnloadedEvent, new RoutedEventHandler(OnTextBlockUnloaded));
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnWindowLoaded));
        EventManager.RegisterClassHandler(typeof(FrameworkElement), ToolTipService.ToolTipOpeningEvent,
            new ToolTipEventHandler(OnToolTipOpening));
    }

    /// <summary>
    /// One shared descriptor. AddValueChanged holds the block until RemoveValueChanged runs, which
    /// is why Unloaded removes the handler.
    /// </summary>
    private static readonly DependencyPropertyDescriptor TextWatcher =
        DependencyPropertyDescriptor.FromProperty(TextBlock.TextProperty, typeof(TextBlock));

    private static void OnTextBlockLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not TextBlock block)
        {
            return;
        }

        Translate(block);

        // The text can also change after load (a bound conversion result, a state string).
        // The watcher translates whatever the text is set to. RemoveValueChanged first so Loaded
        // firing twice (a block that moves between parents) does not add the handler twice.
        TextWatcher.RemoveValueChanged(block, OnTextChanged);
        TextWatcher.AddValueChanged(block, OnTextChanged);
    }

    private static void OnTextBlockUnloaded(object sender, RoutedEventArgs e)
    {
        if (sender is TextBlock block)
        {
            TextWatcher.RemoveValueChanged(block, OnTextChanged);
        }
    }

    private static void OnTextChanged(object? sender, EventArgs e)
    {
        if (sender is TextBlock block)
        {
            Translate(block);
        }
    }

    private static void Translate(TextBlock block)
    {
        var text = block.Text;
        if (!LooksLikeText(text))
        {
            return;
        }

        var translated = Loc.Auto(text);
        if (!string.Equals(translated, text, StringComparison.Ordinal))
        {
            // SetCurrentValue keeps any binding on Text in place; a plain assignment would replace
            // it. The change re-enters OnTextChanged with the translated text, and the ordinal
            // check above ends that cycle once Loc.Auto returns its input unchanged.
            block.SetCurrentValue(TextBlock.TextProperty, translated);
        }
    }

    private static void OnWindowLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not Window window || window.Title is not { } title || !LooksLikeText(title))
        {
            return;
        }

        var translated = Loc.Auto(title);
        if (!string.Equals(translated, title, StringComparison.Ordinal))
        {
            window.Title = translated;
        }
    }

    /// <summary>Only text longer than two characters that holds a space or ends in '…' or ':' is translated; single words, numbers and icons stay untouched.</summary>
    private static bool LooksLikeText(string s)
    {
        // "OK" (two characters) and "Convert" (no space) are skipped; "Save the report" and
        // "Name:" are translated.
        return s.Length > 2 && (s.Contains(' ') || s.EndsWith('…') || s.EndsWith(':'));
    }

    private static void OnToolTipOpening(object sender, ToolTipEventArgs e)
    {
        if (sender is not FrameworkElement element || element.ToolTip is not string tooltip || !LooksLikeText(tooltip))
        {
            return;
        }

        var translated = Loc.Auto(tooltip);
        if (!string.Equals(translated, tooltip, StringComparison.Ordinal))
        {
            // The next opening sees the translated string and passes it to Loc.Auto again.
            element.SetCurrentValue(ToolTipService.ToolTipProperty, translated);
        }
    }
}
