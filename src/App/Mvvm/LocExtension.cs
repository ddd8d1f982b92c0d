using System;
using System.Windows.Markup;
using SuiteSetup.Core.Localization;

namespace SuiteSetup.App.Mvvm
{
    /// <summary>
    /// Testo tradotto in XAML: <c>{m:Loc wizard.back}</c>. Letto una volta sola: al cambio di
    /// lingua la finestra viene ricreata.
    /// </summary>
    [MarkupExtensionReturnType(typeof(string))]
    public sealed class LocExtension : MarkupExtension
    {
        public LocExtension(string key) => Key = key;

        [ConstructorArgument("key")]
        public string Key { get; set; }

        public override object ProvideValue(IServiceProvider serviceProvider) => Loc.T(Key);
    }
}
