using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace TORLEVEX.Desktop;

/// <summary>Base of every view model: property change notification for the bindings.</summary>
public abstract class Observable : INotifyPropertyChanged
{
    /// <inheritdoc/>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Stores the value and raises the change. Returns false, raising nothing, when the value is equal
    /// to the one held.
    /// </summary>
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Raise(name);
        return true;
    }

    /// <summary>Raises the change of the named property (null or empty: all of them).</summary>
    protected void Raise(string? name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
