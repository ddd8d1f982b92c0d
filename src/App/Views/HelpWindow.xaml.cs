/*
 * Code-behind for a help dialog whose button simply closes it.
 */
using System.Windows;

namespace SuiteSetup.App.Views;

public partial class HelpWindow : Window
{
    public HelpWindow()
    {
        InitializeComponent();
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();
}
