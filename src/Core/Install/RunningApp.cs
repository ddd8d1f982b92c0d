namespace SuiteSetup.Core.Install
{
    /// <summary>Chi tiene aperto il file da sostituire: processo, eseguibile e nome da mostrare.</summary>
    public sealed record RunningApp(int ProcessId, string ExePath, string DisplayName);
}
