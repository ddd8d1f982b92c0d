/*
 * Builds the first-run language picker, with one option per language that Loc lists. The current
 * language, or else the system language, is flagged as suggested. Selecting an option stores its
 * code in ChosenCode and then raises Chosen, so handlers can read the choice from the view model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SuiteSetup.App.Mvvm;
using SuiteSetup.Core.Localization;

namespace SuiteSetup.App.ViewModels
{
    public sealed class LanguageOption
    {
        public LanguageOption(LanguageInfo language, bool isSuggested)
        {
            Language = language;
            IsSuggested = isSuggested;
        }

        public LanguageInfo Language { get; }
        public string Code => Language.Code;
        public string NativeName => Language.NativeName;
        public string EnglishName => Language.EnglishName;
        public bool IsSuggested { get; }
        public string AutomationId => "Lang_" + Code;
    }

    /// <summary>Scelta della lingua: una riga per ciascuna lingua disponibile, con quella suggerita in evidenza.</summary>
    public sealed class LanguageViewModel : ViewModelBase
    {
        public LanguageViewModel(string current = null)
        {
            // An explicit current code wins over the system language. The match in the next step
            // is an exact, case-sensitive string comparison, so a code that differs only in case
            // flags nothing.
            var suggested = current ?? Loc.SystemLanguage().Code;

            Options = Loc.Languages.Select(l => new LanguageOption(l, l.Code == suggested)).ToList();
            SelectCommand = new RelayCommand(p =>
            {
                // Parameters that are not a LanguageOption are ignored: ChosenCode stays unchanged
                // and Chosen is not raised.
                if (p is LanguageOption option)
                {
                    ChosenCode = option.Code;
                    Chosen?.Invoke(this, EventArgs.Empty);
                }
            });
        }

        public event EventHandler Chosen;

        public IReadOnlyList<LanguageOption> Options { get; }
        public RelayCommand SelectCommand { get; }
        public string ChosenCode { get; private set; }

        // Sempre tutte e sei: l'utente non ha ancora una lingua.
        public string WindowTitle => "MasterKontact";
        public string Heading => "Choose your language · Elige tu idioma · Sprache wählen · Scegli la lingua · Choisissez votre langue · 选择语言";
        public string Hint => "MasterKontact · BACnet · SNMP · Modbus · OPC UA";
    }
}
