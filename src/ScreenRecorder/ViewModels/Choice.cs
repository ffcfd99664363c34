using ScreenRecorder.Services;

namespace ScreenRecorder.ViewModels;

/// <summary>
/// One option in a settings picker.
///
/// <paramref name="Value"/> is what the option stands for, and <paramref name="Label"/>
/// is the text that the picker shows for it.
/// </summary>
public sealed record Choice<T>(T Value, string Label)
{
    /// <summary>
    /// A record's default ToString lists every member; returning Label makes a picker that displays
    /// items as text show just the label.
    /// </summary>
    public override string ToString() => Label;
}

/// <summary>
/// One swatch in the settings page's background picker: the fill to draw it
/// with and the name a screen reader gives it, since a colour on its own
/// says nothing to anyone who cannot see it.
/// </summary>
public sealed record ColorChoice(string Hex, string Name);
