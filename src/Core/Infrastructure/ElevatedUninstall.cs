using SuiteSetup.Core.Install;

namespace SuiteSetup.Core.Infrastructure
{
    /// <summary>Il passaggio dei dati dell'utente dalla disinstallazione elevata all'istanza che l'ha avviata.</summary>
    public static class ElevatedUninstall
    {
        /// <summary>Il figlio elevato ha lasciato dati nell'area dell'utente: li cancella il padre.</summary>
        public const int UserDataLeftCode = 64;

        public static int ExitCode(bool elevated, InstallOutcome outcome) =>
            elevated && outcome.UserDataLeftFor.Count > 0 ? UserDataLeftCode : (int)SetupExitCode.Success;
    }
}
