using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace TORLEVEX.Desktop;

/// <summary>
/// Arrastrar y soltar del mapa vivo: pescar un tile lo lleva consigo y, con
/// Ctrl apretado, copia en vez de mover (sin cuadro de confirmación). Soltar
/// en un tile escribe en el banco de ese tile; soltar en un ladrillo del
/// sample bank copia o mueve al rango entero.
/// </summary>
public static class TileDrag {
    /// <summary>
    /// Drops read only this format, so data dragged in from other programs gets
    /// DragDropEffects.None and is ignored.
    /// </summary>
    const string Format = "TorlevexSlots";

    public static readonly DependencyProperty EnabledProperty =
        DependencyProperty.RegisterAttached("Enabled", typeof(bool), typeof(TileDrag),
            new PropertyMetadata(false, OnEnabled));

    public static bool GetEnabled(DependencyObject d) => (bool)d.GetValue(EnabledProperty);
    public static void SetEnabled(DependencyObject d, bool value) => d.SetValue(EnabledProperty, value);

    static void OnEnabled(DependencyObject d, DependencyPropertyChangedEventArgs e) {
        // Handlers are wired only on Buttons, and only when the value becomes true.
        if(d is not Button button || e.NewValue is not true) return;
        button.AllowDrop = true;
        // The press point is taken in the Preview phase, so the drag threshold is measured from it
        // even if the button handles the click itself.
        button.PreviewMouseLeftButtonDown += (_, args) => _pressed = args.GetPosition(button);
        button.PreviewMouseLeftButtonUp += (_, _) => _pressed = null;
        button.PreviewMouseMove += OnMove;
        button.DragOver += (_, args) => Over(args);
        button.Drop += OnDrop;
        // Doble clic = renombrar: el clic simple sigue haciendo lo de siempre
        // y el doble clic además abre el cuadro, solo en tiles con contenido.
        button.MouseDoubleClick += (_, args) => {
            if(button.DataContext is not SlotTile { IsEmpty: false } tile) return;
            if(tile.Owner.Host?.RenameCommand is not { } cmd || !cmd.CanExecute(tile)) return;
            args.Handled = true;
            cmd.Execute(tile);
        };
    }

    public static readonly DependencyProperty BankDropProperty =
        DependencyProperty.RegisterAttached("BankDrop", typeof(bool), typeof(TileDrag),
            new PropertyMetadata(false, OnBankDrop));

    public static bool GetBankDrop(DependencyObject d) => (bool)d.GetValue(BankDropProperty);
    public static void SetBankDrop(DependencyObject d, bool value) => d.SetValue(BankDropProperty, value);

    static void OnBankDrop(DependencyObject d, DependencyPropertyChangedEventArgs e) {
        if(d is not Button button || e.NewValue is not true) return;
        button.AllowDrop = true;
        button.DragOver += (_, args) => Over(args);
        button.Drop += (_, args) => {
            // The drop is marked handled even when rejected, so it never bubbles to an enclosing
            // drop target.
            args.Handled = true;
            if(button.DataContext is not BankRow row) return;
            if(args.Data.GetData(Format) is not DragPayload payload) return;
            // The walk starts at the button itself and takes the first SlotPanel DataContext up
            // the tree. If there is none, the drop does nothing. A null tile means the whole row
            // range.
            for(DependencyObject at = button; at != null; at = VisualTreeHelper.GetParent(at)) {
                if(at is FrameworkElement el && el.DataContext is SlotPanel panel) {
                    panel.Host?.Drop(payload, panel, null, row, Ctrl(args));
                    return;
                }
            }
        };
    }

    /// <summary>
    /// One shared press point for all tiles; a single mouse presses only one at a time.
    /// </summary>
    static Point? _pressed;

    /// <summary>
    /// Ctrl is read on each DragOver and Drop, so it can be toggled mid-drag to switch between copy
    /// and move.
    /// </summary>
    static bool Ctrl(DragEventArgs e) => (e.KeyStates & DragDropKeyStates.ControlKey) != 0;

    static void Over(DragEventArgs args) {
        args.Effects = args.Data.GetDataPresent(Format)
            ? (Ctrl(args) ? DragDropEffects.Copy : DragDropEffects.Move)
            : DragDropEffects.None;
        args.Handled = true;
    }

    static void OnMove(object sender, MouseEventArgs e) {
        if(sender is not Button button || button.DataContext is not SlotTile tile || tile.IsEmpty
            || _pressed is not { } start || e.LeftButton != MouseButtonState.Pressed) return;
        var p = e.GetPosition(button);
        if(Math.Abs(p.X - start.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(p.Y - start.Y) < SystemParameters.MinimumVerticalDragDistance) return;
        // Clearing the press point first stops moves during or after this drag from starting
        // another; DoDragDrop blocks until the drop ends.
        _pressed = null;
        var tiles = tile.Owner.PickForDrag(tile);
        DragDrop.DoDragDrop(button, new DataObject(Format, new DragPayload(tile.Owner, tiles)),
            DragDropEffects.Move | DragDropEffects.Copy);
    }

    static void OnDrop(object sender, DragEventArgs e) {
        e.Handled = true;
        if(sender is not Button button || button.DataContext is not SlotTile target) return;
        if(e.Data.GetData(Format) is not DragPayload payload) return;
        // El banco nunca se decide por la posición del mouse: siempre el de
        // este tile.
        if(target.Owner.Bank is not { } bank) return;
        target.Owner.Host?.Drop(payload, target.Owner, target, bank, Ctrl(e));
    }
}
