using System;
using System.Windows;
using ZalvoFen.Wpf.ViewModels;

namespace ZalvoFen.Wpf
{
    public partial class MainShellWindow : Window
    {
        /// <summary>
        /// The view model comes from the caller, and the XAML bindings resolve against it once
        /// DataContext is set.
        /// </summary>
        public MainShellWindow(MainShellViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }

        protected override void OnClosed(EventArgs e)
        {
            // The base call runs first so Closed handlers still fire before the process ends.
            base.OnClosed(e);
            // Force shutdown of the application to close any hidden background windows/threads
            Environment.Exit(0);
        }
    }
}
