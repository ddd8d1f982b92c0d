using System.Runtime.CompilerServices;
using SuiteSetup.Core.Infrastructure;

namespace SuiteSetup.App;

/// <summary>
/// Arms the Windows DLL-search hardening (<see cref="SafeDllSearch"/>) as soon
/// as the module is initialized.
/// </summary>
internal static class SafeStartup
{
    /// <summary>
    /// Runs before any other code of this assembly, including OnStartup.
    /// </summary>
    [ModuleInitializer]
    internal static void Initialize() => SafeDllSearch.Apply();
}
