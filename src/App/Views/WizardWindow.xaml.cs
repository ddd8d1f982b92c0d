/*
 * Hosts the wizard view model and supplies its UI callbacks: the confirmation and language dialogs
 * and a modal running-apps window, each owned by this window. A close requested by the view model
 * sets a flag so OnClosing lets it through. Any other close is cancelled unless CanClose agrees.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using SuiteSetup.App.ViewModels;
using SuiteSetup.Core.Install;

namespace SuiteSetup.App.Views
{
    /// <summary>Finestra del setup. Code-behind sottile: il comportamento sta nel ViewModel.</summary>
    public partial class WizardWindow : Window
    {
        private readonly WizardViewModel _viewModel;
        private bool _closeRequested;

        public WizardWindow(WizardViewModel viewModel)
        {
            InitializeComponent();
            _viewModel = viewModel;
            DataContext = viewModel;

            viewModel.Confirm = message => Mvvm.UiServices.Confirm(message, this);
            viewModel.AskRunningApps = AskRunningApps;
            viewModel.AskLanguage = () => Mvvm.UiServices.AskLanguage(this);
            viewModel.CloseRequested += (_, _) =>
            {
                _closeRequested = true;
                Close();
            };
        }

        private RunningAppsChoice AskRunningApps(IReadOnlyList<RunningApp> apps)
        {
            var window = new RunningAppsWindow(apps) { Owner = this };
            // ShowDialog blocks until the window closes, so the caller gets the user's choice
            // synchronously.
            window.ShowDialog();
            return window.Choice;
        }

        /// <summary>
        /// StartPassive runs only once the window has loaded.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e) => _viewModel.StartPassive();

        private void OnClosing(object sender, CancelEventArgs e)
        {
            if (!_closeRequested && !_viewModel.CanClose())
                e.Cancel = true;
        }
    }
}
