/*
 * Base view model; ObservableObject supplies the property change notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace LordaBex.ViewModels;

public class ViewModelBase : ObservableObject
{
}
