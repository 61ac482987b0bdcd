using System.Windows;
using Microsoft.Extensions.DependencyInjection;

namespace ZalvoFen.Wpf.Services
{
    /// <summary>
    /// Resolves view models and windows from the container. Each one gets a scope of its own, so a
    /// screen or window has its own unit of work: a window's scope ends when the window closes, the
    /// shell screen's scope when the shell moves to the next screen.
    /// </summary>
    public class NavigationService : INavigationService
    {
        private readonly IServiceScopeFactory _scopeFactory;
        private IServiceScope? _screenScope;

        public NavigationService(IServiceScopeFactory scopeFactory)
        {
            _scopeFactory = scopeFactory;
        }

        public TViewModel NavigateTo<TViewModel>() where TViewModel : class
            => (TViewModel)NavigateTo(typeof(TViewModel));

        public object NavigateTo(Type viewModelType)
        {
            var scope = _scopeFactory.CreateScope();
            object viewModel;
            try
            {
                viewModel = scope.ServiceProvider.GetRequiredService(viewModelType);
            }
            catch
            {
                scope.Dispose();
                throw;
            }

            // The screen being left goes with its scope (its unit of work and, if disposable, itself).
            _screenScope?.Dispose();
            _screenScope = scope;
            return viewModel;
        }

        public TWindow CreateWindow<TWindow>() where TWindow : Window
        {
            var scope = _scopeFactory.CreateScope();
            var window = scope.ServiceProvider.GetRequiredService<TWindow>();
            window.Closed += (_, _) => scope.Dispose();
            return window;
        }

        public TService CreateForWindow<TService>(Window owner) where TService : class
        {
            var scope = _scopeFactory.CreateScope();
            var service = scope.ServiceProvider.GetRequiredService<TService>();
            owner.Closed += (_, _) => scope.Dispose();
            return service;
        }
    }
}
