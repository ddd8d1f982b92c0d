using System.Collections.Generic;

namespace SuiteSetup.Core.Install
{
    /// <summary>Cosa installare, dove e con quali scelte.</summary>
    public sealed record InstallRequest
    {
        public InstallScope Scope { get; init; }
        public string Directory { get; init; } = string.Empty;
        public IReadOnlyList<string> Components { get; init; } = [];
        public bool StartMenuShortcuts { get; init; }
        public bool DesktopShortcuts { get; init; }
        public string Language { get; init; } = string.Empty;
    }

    /// <summary>Cosa disinstallare: Components null vuol dire tutto quello che è installato.</summary>
    public sealed class UninstallRequest
    {
        public IReadOnlyList<string>? Components { get; init; }
        public bool RemoveData { get; init; }
    }

    /// <summary>Com'è andata un'installazione o una disinstallazione.</summary>
    public sealed class InstallOutcome
    {
        public IReadOnlyList<SuiteProduct> Removed { get; init; } = [];
        public IReadOnlyList<string> Warnings { get; init; } = [];
        /// <summary>L'Uninstall.exe in esecuzione va cancellato dopo l'uscita (SelfDelete).</summary>
        public bool UninstallerPending { get; init; }
        /// <summary>Prodotti i cui dati nell'area dell'utente restano all'istanza senza diritti.</summary>
        public IReadOnlyList<SuiteProduct> UserDataLeftFor { get; init; } = [];
        public IReadOnlyList<string> KeptDataFolders { get; init; } = [];
        public IReadOnlyList<string> KeptUserDataFolders { get; init; } = [];
    }

    /// <summary>Avanzamento: Fraction da 0 a 1, Text tradotto.</summary>
    public sealed record InstallProgress(double Fraction, string Text);
}
