using System.Windows.Controls;
using System.Windows.Data;

namespace ScreenRecorder.Views;

public partial class CursorHighlightPanel : UserControl
{
    public CursorHighlightPanel()
    {
        InitializeComponent();
    }

    /// <summary>Outline width from a size: 11% of it, but at least 2.</summary>
    public static readonly IValueConverter RingThickness = new Map(v => Math.Max(2, v / 2.0 * 0.22));

    /// <summary>Outline opacity from a value: the value times 1.6, capped at 1.0.</summary>
    public static readonly IValueConverter RingOpacity = new Map(v => Math.Min(1.0, v * 1.6));

    sealed class Map(Func<double, double> map) : IValueConverter
    {
        public object Convert(object value, Type targetType, object? parameter,
            System.Globalization.CultureInfo culture)
            => map(System.Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture));

        public object ConvertBack(object value, Type targetType, object? parameter,
            System.Globalization.CultureInfo culture)
            => Binding.DoNothing;
    }
}
