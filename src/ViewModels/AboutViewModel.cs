using System.Diagnostics;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;

namespace LordaBex.ViewModels;

/// <summary>
/// View model for the About window: its links hand their URL to the desktop's URL opener.
/// </summary>
public class AboutViewModel : ViewModelBase
{
    public ICommand OpenUrl { get; } = new RelayCommand<string>(url =>
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }));
}
