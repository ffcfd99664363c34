/*
 * Guide dialog whose bindings read the given recording settings. Its Close button just closes it.
 */
using System.Windows;

using ScreenRecorder.Models;

namespace ScreenRecorder.Views;

/// <summary>Guide dialog, bound to the recording settings.</summary>
public partial class GuideWindow : Window
{
    public GuideWindow(RecordingSettings settings)
    {
        InitializeComponent();
        DataContext = settings;
    }

    void OnCloseClick(object sender, RoutedEventArgs e) => Close();
}
