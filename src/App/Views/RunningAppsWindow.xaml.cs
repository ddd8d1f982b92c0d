/*
 * Lists running applications by display name and stores the user's answer in Choice. Each button
 * sets Choice and then DialogResult, which closes the dialog.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using SuiteSetup.Core.Install;

namespace SuiteSetup.App.Views;

public partial class RunningAppsWindow : Window
{
    /// <summary>
    /// Defaults to Cancel, so closing the window from its title bar counts as Cancel.
    /// </summary>
    public RunningAppsChoice Choice { get; private set; } = RunningAppsChoice.Cancel;

    public RunningAppsWindow(IReadOnlyList<RunningApp> apps)
    {
        InitializeComponent();
        // Entries that share a display name are shown only once.
        AppList.ItemsSource = apps.Select(a => a.DisplayName).Distinct().ToList();
    }

    private void OnClose(object sender, RoutedEventArgs e) => Done(RunningAppsChoice.Close);
    private void OnRetry(object sender, RoutedEventArgs e) => Done(RunningAppsChoice.Retry);
    private void OnCancel(object sender, RoutedEventArgs e) => Done(RunningAppsChoice.Cancel);

    private void Done(RunningAppsChoice choice)
    {
        Choice = choice;
        DialogResult = true;
    }
}
