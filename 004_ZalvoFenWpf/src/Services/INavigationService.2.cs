using Microsoft.Extensions.DependencyInjection;

namespace ZalvoFen.Wpf.Services;

public interface INavigationService
{
    /// <summary>
    /// Resolves the view model and makes it current; the returned instance is the one shown.
    /// </summary>
    TViewModel NavigateTo<TViewModel>() where TViewModel : class;
    object NavigateTo(Type viewModelType);
    TWindow CreateWindow<TWindow>() where TWindow : System.Windows.Window;

    /// <summary>
    /// Resolves a service (typically a ViewModel) for use by the given owner Window,
    /// e.g. a window launched with ShowDialog().
    /// </summary>
    TService CreateForWindow<TService>(System.Windows.Window owner) where TService : class;
}
