using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Interop;

namespace TORLEVEX.Desktop;

/// <summary>
/// Paletas clara y oscura intercambiables: cada clave es un recurso de la
/// aplicación que se reemplaza entero al cambiar de tema.
/// </summary>
public static class AppTheme {
    /// <summary>
    /// Apply sets only the keys in the chosen palette, so a key missing from one palette keeps the
    /// other theme's brush. TitleBar reads "Bg", "Text" and "Line" by index, and a missing key
    /// there throws past its catch filter.
    /// </summary>
    static readonly Dictionary<string, string> Light = new() {
        ["Bg"] = "#E4E2DD",
        ["Panel"] = "#F3F2EF",
        ["PanelDeep"] = "#EAE8E3",
        ["Panel2"] = "#DAD7D0",
        ["Line"] = "#BDB9AF",
        ["Text"] = "#1F1E1B",
        ["Dim"] = "#68645B",
        ["Accent"] = "#1456D6",
        ["AccentDark"] = "#FFFFFF",
        ["Ok"] = "#2F8F4E",
        ["Warn"] = "#A8730F",
        ["Bad"] = "#C23B32",
        ["Hover"] = "#ECEAE5",
        ["Selected"] = "#D9E3F7",
        ["Surface"] = "#EFEDE9",
        ["Field"] = "#FBFAF8",
        ["SoftOk"] = "#E3EFE4",
        ["SoftBad"] = "#F5E2E0",
        ["SoftWarn"] = "#F6ECD2",
        ["WarnText"] = "#6B4A0A",
        ["SoftAccent"] = "#DCE6F8",
        ["Dash"] = "#B3AEA3",
        ["Thumb"] = "#B5B0A5",
        ["TrackBg"] = "#D9D6CF",
    };

    // Negros reales, no gris pizarra: el fondo es el más oscuro de todos y
    // las capas que suben por encima van con tonos más claros.
    static readonly Dictionary<string, string> Dark = new() {
        ["Bg"] = "#16171A",
        ["Panel"] = "#1F2024",
        ["PanelDeep"] = "#1A1B1E",
        ["Panel2"] = "#2B2D33",
        ["Line"] = "#3C3F47",
        ["Text"] = "#E8E6E1",
        ["Dim"] = "#9A978F",
        ["Accent"] = "#4C86F0",
        ["AccentDark"] = "#FFFFFF",
        ["Ok"] = "#4CC77A",
        ["Warn"] = "#DDA23A",
        ["Bad"] = "#EF6B63",
        ["Hover"] = "#272A30",
        ["Selected"] = "#22345A",
        ["Surface"] = "#24262B",
        ["Field"] = "#121316",
        ["SoftOk"] = "#17301F",
        ["SoftBad"] = "#3A1E1E",
        ["SoftWarn"] = "#35301A",
        ["WarnText"] = "#EBCF93",
        ["SoftAccent"] = "#1E2C4A",
        // Las divisorias y los track de Dash hacia abajo no reutilizan un
        // color más oscuro que Line: serían casi invisibles sobre Panel y Bg.
        ["Dash"] = "#4A4D56",
        ["Thumb"] = "#4A4D56",
        ["TrackBg"] = "#2E3037",
    };

    /// <summary>
    /// Cada ventana que se carga recibe el color de la barra de título del
    /// sistema según el tema vigente.
    /// </summary>
    static AppTheme() {
        // The handler exists only once the static constructor has run, on first use of AppTheme.
        // Windows loaded before that get their title bar only from a later Apply.
        System.Windows.EventManager.RegisterClassHandler(
            typeof(System.Windows.Window),
            System.Windows.FrameworkElement.LoadedEvent,
            new System.Windows.RoutedEventHandler((s, _) => {
                if(s is System.Windows.Window w) TitleBar(w, IsDark);
            }));
    }

    public static bool IsDark { get; private set; }

    /// <summary>Si la preferencia guardada es el tema oscuro.</summary>
    public static bool SavedIsDark => string.Equals(UserSettings.Theme, "dark", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// This must run on the UI thread with Application.Current set. Swapping resource entries
    /// updates DynamicResource references; StaticResource ones keep the old brush.
    /// </summary>
    public static void Apply(bool dark, bool remember = false) {
        IsDark = dark;
        var src = dark ? Dark : Light;
        var res = Application.Current.Resources;
        foreach(var (key, hex) in src) {
            var b = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
            // A frozen brush is immutable, so it can be shared by every element and thread without
            // change tracking.
            b.Freeze();
            res[key] = b; // reemplaza el SolidColorBrush original
        }
        foreach(System.Windows.Window w in Application.Current.Windows)
            TitleBar(w, dark);
        // The choice is saved only when remember is true, so applying the saved theme at startup
        // does not write it back.
        if(remember) UserSettings.Theme = dark ? "dark" : "light";
    }

    // Dwm mide COLORREF como COLORREF(MAKEARGB(0,R,G,B)), o sea al revés de
    // lo que cuesta recordar: primero rojo, luego verde y al final azul
    // (0x00BBGGRR).
    static int ColorRef(string hex) {
        var c = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex);
        // Alpha is dropped. For example, "#1456D6" gives R=0x14, G=0x56, B=0xD6, which becomes
        // 0x00D65614.
        return c.R | c.G << 8 | c.B << 16;
    }

    static void TitleBar(Window window, bool dark) {
        try {
            var hwnd = new WindowInteropHelper(window).Handle;
            // Before the HWND exists the handle is zero; the Loaded class handler applies the
            // colours later.
            if(hwnd == IntPtr.Zero) return; // aún no realizada; se aplica en Loaded
            int value = dark ? 1 : 0;
            // 20 = DWMWA_USE_IMMERSIVE_DARK_MODE (Win10 2004+); 19 es el valor
            // del mismo atributo en builds anteriores.
            if(DwmSetWindowAttribute(hwnd, 20, ref value, sizeof(int)) != 0)
                DwmSetWindowAttribute(hwnd, 19, ref value, sizeof(int));
            // Color propio de la barra (Win11+; en Win10 la función devuelve
            // error porque el atributo no existe y la barra sigue igual que
            // antes, sin daño).
            var p = dark ? Dark : Light;
            // The caption uses the window background, text and line colours, so the bar matches
            // the page below it.
            int captionFill = ColorRef(p["Bg"]), captionText = ColorRef(p["Text"]), border = ColorRef(p["Line"]);
            DwmSetWindowAttribute(hwnd, 35, ref captionFill, sizeof(int));
            DwmSetWindowAttribute(hwnd, 36, ref captionText, sizeof(int));
            DwmSetWindowAttribute(hwnd, 34, ref border, sizeof(int));
        } catch(Exception ex) when(ex is DllNotFoundException or EntryPointNotFoundException or InvalidOperationException) {
            // Sin dwmapi la barra sigue siendo la de Windows, que no es un problema.
        }
    }

    /// <summary>
    /// The return value is an HRESULT, where 0 means success.
    /// </summary>
    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);
}
