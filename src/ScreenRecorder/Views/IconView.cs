using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ScreenRecorder.Views;

/// <summary>
/// A drawn icon: a geometry with a stroke thickness, a fill and an optional crossed-out state.
/// It takes no focus and no hit testing.
/// </summary>
public sealed class IconView : Control
{
    public static readonly DependencyProperty DataProperty =
        DependencyProperty.Register(nameof(Data), typeof(Geometry), typeof(IconView));

    public static readonly DependencyProperty StrokeThicknessProperty =
        DependencyProperty.Register(nameof(StrokeThickness), typeof(double), typeof(IconView),
            new PropertyMetadata(1.8));

    public static readonly DependencyProperty FillProperty =
        DependencyProperty.Register(nameof(Fill), typeof(Brush), typeof(IconView));

    /// <summary>Marks the icon as crossed out; False by default.</summary>
    public static readonly DependencyProperty CrossedOutProperty =
        DependencyProperty.Register(nameof(CrossedOut), typeof(bool), typeof(IconView),
            new PropertyMetadata(false));

    static IconView()
    {
        // Invisible to input.
        FocusableProperty.OverrideMetadata(typeof(IconView),
            new FrameworkPropertyMetadata(false));
        IsHitTestVisibleProperty.OverrideMetadata(typeof(IconView),
            new FrameworkPropertyMetadata(false));
    }

    public Geometry? Data
    {
        get => (Geometry?)GetValue(DataProperty);
        set => SetValue(DataProperty, value);
    }

    public double StrokeThickness
    {
        get => (double)GetValue(StrokeThicknessProperty);
        set => SetValue(StrokeThicknessProperty, value);
    }

    public Brush? Fill
    {
        get => (Brush?)GetValue(FillProperty);
        set => SetValue(FillProperty, value);
    }

    public bool CrossedOut
    {
        get => (bool)GetValue(CrossedOutProperty);
        set => SetValue(CrossedOutProperty, value);
    }
}
