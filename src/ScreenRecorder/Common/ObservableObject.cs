using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ScreenRecorder.Common;

/// <summary>
/// Base for anything a window binds to: raises PropertyChanged only when a value really changes,
/// so bindings and the settings guards are not woken for nothing.
/// </summary>
public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Stores the value and announces it; false when it was already that value.</summary>
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;

        field = value;
        OnPropertyChanged(name!);
        return true;
    }

    protected void OnPropertyChanged(string name) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
