/*
 * Code-behind for the main view. The view's layout comes from its XAML markup. A folder choice is
 * saved to the configuration and then pushed into the `MainViewModel` held as the data context.
 * The About button opens a modal dialog owned by the window that hosts the view.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using LordaBex.ViewModels;

namespace LordaBex.Views;

public class MainView : UserControl
{
    /// <summary>
    /// Indents a record node by its depth in the tree.
    /// </summary>
    public static FuncValueConverter<int, Thickness> Indent { get; } = new(level => new Thickness(level * 16, 0, 0, 0));

    public MainView()
    {
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// `async void` because it is an event handler, so callers such as tests can only observe its
    /// effect by polling the view model afterwards.
    /// </summary>
    private async void ChooseFolder_Click(object sender, RoutedEventArgs e)
    {
        var folders = await TopLevel.GetTopLevel(this).StorageProvider.OpenFolderPickerAsync(
            new FolderPickerOpenOptions { Title = "Choose the database folder" });
        // The picker returns an empty list when nothing is chosen, and a folder may have no local
        // path; both cases end here with nothing saved or changed.
        var path = folders.Count > 0 ? folders[0].TryGetLocalPath() : null;
        if (path == null) return;
        // The path is written to the configuration before the view model sees it. The cast below
        // requires the data context to be a `MainViewModel`, otherwise it throws.
        App.OverrideConfig("DbPath", path);
        ((MainViewModel)DataContext).BasePath = path;
    }

    private void About_Click(object sender, RoutedEventArgs e)
    {
        // The dialog is owned by the hosting window, which is why it shows up in that window's
        // `OwnedWindows`. The cast requires the view to sit inside a `Window`.
        new AboutWindow().ShowDialog((Window)TopLevel.GetTopLevel(this));
    }
}
