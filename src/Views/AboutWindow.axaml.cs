/*
 * Builds the about window from its XAML layout and gives it a new AboutViewModel as data context.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using LordaBex.ViewModels;

namespace LordaBex.Views;

public class AboutWindow : Window
{ 
    public AboutWindow()
    {
        InitializeComponent();
        DataContext = new AboutViewModel();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// The constructor's argument-free call resolves to the private overload, not this one.
    /// </summary>
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
