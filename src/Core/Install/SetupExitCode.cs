namespace SuiteSetup.Core.Install
{
    /// <summary>Codici di uscita del programma di installazione (64 è di ElevatedUninstall).</summary>
    public enum SetupExitCode
    {
        Success = 0,
        Failed = 1,
        Cancelled = 2,
        InvalidArguments = 3,
        PackageDamaged = 4,
        NotInstalled = 5,
        NeedsElevation = 6
    }

    /// <summary>Per chi è l'installazione: l'utente o tutto il PC.</summary>
    public enum InstallScope
    {
        CurrentUser,
        AllUsers
    }

    /// <summary>Cosa fare dei programmi aperti che tengono i file.</summary>
    public enum RunningAppsChoice
    {
        Close,
        Retry,
        Cancel
    }
}
