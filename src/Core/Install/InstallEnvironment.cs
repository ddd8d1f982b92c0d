using Microsoft.Win32;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using SuiteSetup.Core.Infrastructure;

namespace SuiteSetup.Core.Install
{
    /// <summary>Tutto ciò che il motore usa dell'ambiente di installazione del PC, raccolto di qui.</summary>
    public sealed class InstallEnvironment
    {
        /// <summary>Alberatura del disinstallatore sotto ogni chiave (64 bit).</summary>
        public const string UninstallKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";

        /// <summary>Variabili dell'utente del PC.</summary>
        public const string UserEnvironmentKeyPath = "Environment";

        /// <summary>Variabili di sistema del PC.</summary>
        public const string SystemEnvironmentKeyPath = @"SYSTEM\CurrentControlSet\Control\Session Manager\Environment";

        /// <summary>Origini del Visualizzatore eventi.</summary>
        public const string EventLogApplicationKeyPath = @"SYSTEM\CurrentControlSet\Services\EventLog\Application";

        /// <summary>PC reale.</summary>
        public static InstallEnvironment System { get; } = new InstallEnvironment();

        /// <summary>Chiave sotto la quale provarsi, nei test.</summary>
        /// <remarks>
        /// Dove in produzione stanno le due alberature del registro (HKCU e HKLM a 64 bit) qui ce n'è una
        /// sola, con il nome dell'ambito in coda.
        /// </remarks>
        public string? RegistryOverridePath { get; init; }

        /// <summary>Cartelle del menu e della scrivania al posto di quelle di Windows, nei test.</summary>
        public string? ShortcutsOverrideRoot { get; init; }

        /// <summary>AppData\Local al posto di quello vero, nei test.</summary>
        public string? LocalAppDataOverride { get; init; }

        /// <summary>True nei test, dove registro, cartelle e variabili stanno a parte.</summary>
        public bool IsTest => RegistryOverridePath != null;

        /// <summary>Se per tutti gli utenti va chiesto di diventare amministratori (UAC).</summary>
        public bool RequireElevationForAllUsers { get; init; } = true;

        /// <summary>Lo SID a cui va data la scrittura.</summary>
        public SecurityIdentifier? TrustedFolderUser => RequireElevationForAllUsers ? null : CurrentUser;

        /// <summary>Eseguibile avviato (da riavviare a privilegi alzati).</summary>
        public string CurrentProcessPath { get; init; } =

            Process.GetCurrentProcess().MainModule?.FileName ?? string.Empty;

        /// <summary>Processo già a privilegi alzati.</summary>
        public bool ElevatedProcess { get; init; } = Elevation.IsElevated;

        /// <summary>L'utente che sta facendo l'installazione.</summary>
        public SecurityIdentifier? CurrentUser { get => _currentUser ??= CurrentUserSid(); init => _currentUser = value; }
        private SecurityIdentifier? _currentUser;

        /// <summary>
        /// Runs on the first read of CurrentUser, unless an initializer set it.
        /// </summary>
        private static SecurityIdentifier? CurrentUserSid()
        {
            using var identity = WindowsIdentity.GetCurrent();
            return identity.User;
        }

        /// <summary>Un ambiente di prova, con registro e cartelle sotto i percorsi dati.</summary>
        /// <remarks>
        /// RequireElevationForAllUsers resta spento perché il motore non provi mai ad alzarsi a
        /// privilegi.
        /// </remarks>
        public static InstallEnvironment ForTests(string registryPath, string root) => new()
        {
            RegistryOverridePath = registryPath,
            ShortcutsOverrideRoot = Path.Combine(root, "shortcuts"),
            LocalAppDataOverride = Path.Combine(root, "localappdata"),
            RequireElevationForAllUsers = false,
            ElevatedProcess = false,
        };

        /// <summary>Tutto il PC: serve Amministratore per scriverci.</summary>
        public bool NeedsElevation(InstallScope scope) => scope == InstallScope.AllUsers && RequireElevationForAllUsers && !ElevatedProcess;

        /// <summary>Spazio libero su una cartella, in byte (null se sconosciuto).</summary>
        public Func<string, long?> FreeSpace { get; init; } = DiskSpace.Available;

        /// <summary>
        /// Chiave dell'uninstallazione del prodotto. Serve aprirla per scrivere (writable); scrivere
        /// dove non si può dà IOException/UnauthorizedAccess.
        /// </summary>
        public RegistryKey? OpenSuiteKey(InstallScope scope, bool writable)
        {
            // The returned subkey has its own handle, so disposing the root here leaves it open;
            // the caller owns it and must dispose it.
            using var root = OpenRoot(scope);
            // In tests this becomes RegistryOverridePath\<scope>\ClientProtocolli, so per-user and
            // per-machine entries stay apart under the single HKCU tree.
            var path = UninstallPath(scope) + @"\ClientProtocolli";

            // Writable creates the key if it is missing; read-only returns null when it is absent.
            return writable ? root.CreateSubKey(path, true) : root.OpenSubKey(path, false);
        }

        /// <summary>Toglie la chiave di disinstallazione del prodotto.</summary>
        public void DeleteSuiteKey(InstallScope scope)
        {
            using var root = OpenRoot(scope);

            // False means no exception when the key is absent, so this can run on a machine where
            // nothing was installed, or run twice.
            root.DeleteSubKeyTree(UninstallPath(scope) + @"\ClientProtocolli", false);
        }

        /// <summary>Menu «Programmi» di quell'utenza.</summary>
        public string StartMenuPrograms(InstallScope scope) => ShortcutsOverrideRoot != null

            ? Path.Combine(ShortcutsOverrideRoot, scope.ToString(), "Programs")
            : Environment.GetFolderPath(scope == InstallScope.AllUsers
                ? Environment.SpecialFolder.CommonPrograms
                : Environment.SpecialFolder.Programs);

        /// <summary>La cartella della Suite in quel menu: «MasterKontact».</summary>
        public string StartMenuFolder(InstallScope scope) => Path.Combine(StartMenuPrograms(scope), "MasterKontact");

        /// <summary>Le cartelle delle installazioni che l'hanno preceduto, da togliere.</summary>
        public IEnumerable<string> LegacyStartMenuFolders(InstallScope scope) => SuiteProducts.LegacyStartMenuFolders

            .Select(f => Path.Combine(StartMenuPrograms(scope), f));

        /// <summary>La scrivania di quell'utenza.</summary>
        public string Desktop(InstallScope scope) => ShortcutsOverrideRoot != null

            ? Path.Combine(ShortcutsOverrideRoot, scope.ToString(), "Desktop")
            : Environment.GetFolderPath(scope == InstallScope.AllUsers
                ? Environment.SpecialFolder.CommonDesktopDirectory
                : Environment.SpecialFolder.DesktopDirectory);

        /// <summary>AppData\Local di questo utente.</summary>
        public string LocalAppData => LocalAppDataOverride

            ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        /// <summary>Dove parte la cartella di installazione per quell'ambito.</summary>
        public string DefaultDirectory(InstallScope scope) => scope == InstallScope.CurrentUser

            ? Path.Combine(LocalAppData, "Programs", "MasterKontact")
            : Path.Combine(
                Environment.GetEnvironmentVariable("ProgramW6432") is { Length: > 0 }
                    ? Environment.GetEnvironmentVariable("ProgramW6432")!
                    : Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                "MasterKontact");

        /// <summary>Variabili d'ambiente dell'ambito.</summary>
        public RegistryKey? OpenEnvironmentKey(InstallScope scope, bool writable)
        {
            using var root = OpenRoot(scope);
            // In tests each scope gets its own Environment\<scope> key under the override; outside
            // tests AllUsers means the HKLM Session Manager key and CurrentUser means
            // HKCU\Environment.
            var path = RegistryOverridePath != null

                ? RegistryOverridePath + @"\Environment\" + scope
                : scope == InstallScope.AllUsers ? SystemEnvironmentKeyPath : UserEnvironmentKeyPath;

            return writable ? root.CreateSubKey(path, true) : root.OpenSubKey(path, false);
        }

        /// <summary>Le origini del Visualizzatore eventi (HKLM).</summary>
        public RegistryKey? OpenEventLogApplicationKey(bool writable)
        {
            // Outside tests this is always HKLM, whatever scope is being installed, so opening it
            // writable needs an elevated process. In tests OpenRoot returns HKCU.
            using var root = OpenRoot(InstallScope.AllUsers);
            var path = RegistryOverridePath != null

                ? RegistryOverridePath + @"\EventLog\Application"
                : EventLogApplicationKeyPath;

            return writable ? root.CreateSubKey(path, true) : root.OpenSubKey(path, false);
        }

        /// <summary>Avvisa i programmi aperti che le variabili d'ambiente sono cambiate (non nei test).</summary>
        public void NotifyEnvironmentChanged()
        {
            // Skipped in tests so an isolated run never notifies the real programs open on the PC.
            if (!IsTest)
            {
                EnvironmentBroadcast.Send();
            }
        }

        private RegistryKey OpenRoot(InstallScope scope)
        {
            // In tests both scopes map to HKCU, so tests never need administrator rights. The
            // scope is told apart by the path suffix instead.
            if (RegistryOverridePath != null)
            {
                // Registry64 reads the 64-bit view even from a 32-bit process, so keys are not
                // redirected to WOW6432Node.
                return RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
            }

            return scope == InstallScope.AllUsers

                ? RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                : RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
        }

        /// <summary>
        /// With override "T", AllUsers gives "T\AllUsers" and CurrentUser gives "T\CurrentUser".
        /// </summary>
        private string UninstallPath(InstallScope scope) => RegistryOverridePath != null

            ? RegistryOverridePath + @"\" + scope

            : UninstallKeyPath;
    }
}
