/*
 * Binds the language picker to its view model; the Chosen event sets DialogResult to true, which
 * closes the dialog and makes ShowDialog return true.
 */
using System.Windows;
using SuiteSetup.App.ViewModels;

namespace SuiteSetup.App.Views;

public partial class LanguageWindow : Window
{
    public LanguageWindow(LanguageViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        viewModel.Chosen += (_, _) => DialogResult = true;
    }

    public LanguageViewModel ViewModel => (LanguageViewModel)DataContext;
}
