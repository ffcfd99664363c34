using System.ComponentModel;
using System.Windows;
using System.Windows.Input;

namespace ScreenRecorder.Views;

/// <summary>
/// Whether windows should show keyboard focus cues.
///
/// Tab and the arrow keys turn the cues on; any other key or a mouse press turns them off.
/// </summary>
public static class FocusCues
{
    static bool _show;

    public static event EventHandler<PropertyChangedEventArgs>? StaticPropertyChanged;

    public static bool Show
    {
        get => _show;
        private set
        {
            if (_show == value) return;
            _show = value;
            StaticPropertyChanged?.Invoke(null, new PropertyChangedEventArgs(nameof(Show)));
        }
    }

    /// <summary>
    /// Class handlers on Window, so every window gets them without registering each one.
    /// Handled events count too, and nothing is marked handled here.
    /// </summary>
    public static void Register()
    {
        EventManager.RegisterClassHandler(typeof(Window), UIElement.PreviewKeyDownEvent, new KeyEventHandler(
            (_, e) =>
            {
                Show = e.Key is Key.Tab or Key.Left or Key.Up or Key.Right or Key.Down;
            }), handledEventsToo: true);

        EventManager.RegisterClassHandler(typeof(Window), UIElement.PreviewMouseDownEvent, new MouseButtonEventHandler(
            (_, _) => Show = false), handledEventsToo: true);
    }
}
