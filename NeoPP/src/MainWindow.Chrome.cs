using System.Windows;

namespace NeoPP;

/// <summary>Die Knöpfe der eigenen Titelleiste; Ziehen und Doppelklick übernimmt WindowChrome.</summary>
public partial class MainWindow
{
    private void OnMinimize(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    private void OnMaximize(object sender, RoutedEventArgs e)
        => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

    private void OnCloseWindow(object sender, RoutedEventArgs e) => Close();
}
