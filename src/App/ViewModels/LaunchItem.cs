/*
 * Describes one application offered for launch on the finish page. Its checkbox starts unchecked,
 * its label is a localized text naming the product, and Exe holds the value passed at
 * construction.
 */
using SuiteSetup.App.Mvvm;
using SuiteSetup.Core.Install;
using SuiteSetup.Core.Localization;

namespace SuiteSetup.App.ViewModels
{
    /// <summary>Applicazione da proporre dopo l'installazione.</summary>
    public sealed class LaunchItem : ViewModelBase
    {
        private bool _isChecked;

        public LaunchItem(SuiteProduct product, string exe)
        {
            Product = product;
            Exe = exe;
        }

        public SuiteProduct Product { get; }
        public string Exe { get; }
        public string Text => Loc.F("finish.launch", Product.DisplayName);
        public string AutomationId => "Launch_" + Product.Id;

        public bool IsChecked
        {
            get => _isChecked;
            set => SetProperty(ref _isChecked, value);
        }
    }
}
