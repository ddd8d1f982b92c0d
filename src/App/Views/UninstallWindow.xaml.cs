/*
 * Hosts the uninstall view model and supplies the prompts it calls: the confirmation, the language
 * picker and the running-apps dialog, each owned by this window. The view model closes the window
 * through CloseRequested.
 */
using System.Windows;
using SuiteSetup.App.Mvvm;
using SuiteSetup.App.ViewModels;
using SuiteSetup.Core.Install;

namespace SuiteSetup.App.Views;

public partial class UninstallWindow : Window
{
    private readonly UninstallViewModel _viewModel;

    public UninstallWindow(UninstallViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;

        viewModel.Confirm = message => UiServices.Confirm(message, this);
        viewModel.AskLanguage = () => UiServices.AskLanguage(this);
        viewModel.AskRunningApps = apps =>
        {
            // Owned by this window so the prompt stays on top of it; its Choice is read after
            // ShowDialog returns.
            var w = new RunningAppsWindow(apps) { Owner = this };
            w.ShowDialog();
            return w.Choice;
        };

        viewModel.CloseRequested += (_, _) => Close();
    }

    private void OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        // The check also applies to the Close triggered by CloseRequested, because Close raises
        // Closing too.
        if (_viewModel.IsWorking)
            e.Cancel = true;   // do not abandon a half-removed suite
    }
}
