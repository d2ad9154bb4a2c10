/*
 * Top-level window whose content and layout come from its XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace LordaBex.Views;

public class MainWindow : Window
{
    public MainWindow()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
