/*
 * Reads and writes the suite's registry entry, which is also its entry in the Windows list of
 * installed programs. FindAny tries the current-user scope before the all-users one. Read treats a
 * key as an installation only when it holds a string InstallLocation, then rebuilds each component
 * from its Components subkey. Write clears and rewrites the component subkeys, and it recomputes
 * the size from the files still on disk.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace SuiteSetup.Core.Install
{
    /// <summary>
    /// La voce della suite nel registro: è anche quella dell'elenco dei programmi installati di Windows.
    /// Ogni componente ha una sottochiave Components\&lt;id&gt; con Version e Files.
    /// </summary>
    public static class SuiteRegistry
    {
        private const string ComponentsKey = "Components";

        /// <summary>Prima l'installazione dell'utente, poi quella per tutti; null se nessuna.</summary>
        public static InstalledSuite? FindAny(InstallEnvironment env) =>
            Read(env, InstallScope.CurrentUser) ?? Read(env, InstallScope.AllUsers);

        private static InstalledSuite? Read(InstallEnvironment env, InstallScope scope)
        {
            using var key = env.OpenSuiteKey(scope, false);
            // Without a string InstallLocation the scope counts as not installed, so FindAny moves
            // on to the all-users scope.
            if (key?.GetValue("InstallLocation") is not string directory) return null;

            var components = new List<InstalledComponent>();
            using (var list = key.OpenSubKey(ComponentsKey))
            {
                // A missing Components subkey gives an empty list instead of an error.
                foreach (var id in list?.GetSubKeyNames() ?? [])
                {
                    using var component = list!.OpenSubKey(id);
                    // A missing Version becomes "", and a missing or non-multi-string Files
                    // becomes an empty array.
                    components.Add(new InstalledComponent(id, component?.GetValue("Version") as string ?? string.Empty)
                    {
                        Files = component?.GetValue("Files") as string[] ?? [],
                    });
                }
            }

            // Components are sorted by their index in SuiteProducts.All: with products A, B, C,
            // component C gets 2. An unknown id gets the count of all products, so it sorts last,
            // and OrderBy keeps registry order among ties. Each flag is true only for the integer
            // 1.
            return new InstalledSuite
            {
                Directory = directory,
                Version = key.GetValue("DisplayVersion") as string ?? string.Empty,
                Scope = scope,
                StartMenuShortcuts = key.GetValue("StartMenuShortcuts") is 1,
                DesktopShortcuts = key.GetValue("DesktopShortcuts") is 1,
                Language = key.GetValue("Language") as string,
                EventSourceRegistered = key.GetValue("EventSourceRegistered") is 1,
                Components = components.OrderBy(c => SuiteProducts.All.TakeWhile(p => p.Id != c.Id).Count()).ToList(),
            };
        }

        /// <summary>Scrive (o riscrive) la voce dell'installazione.</summary>
        public static void Write(InstallEnvironment env, InstalledSuite suite)
        {
            using var key = env.OpenSuiteKey(suite.Scope, true)!;
            // The old subtree is deleted first, so components missing from suite.Components leave
            // no subkey behind. With false, a missing subtree raises no error.
            key.DeleteSubKeyTree(ComponentsKey, false);
            var uninstaller = Path.Combine(suite.Directory, SuiteProducts.UninstallerName);
            // Files are relative to the product's FolderName, or to the id for an unknown product.
            // Files no longer on disk are skipped.
            var size = suite.Components
                .SelectMany(c => (c.Files ?? []).Select(f => Path.Combine(suite.Directory, SuiteProducts.Find(c.Id)?.FolderName ?? c.Id, f)))
                .Append(uninstaller)
                .Where(File.Exists)
                .Sum(f => new FileInfo(f).Length);

            key.SetValue("DisplayName", "MasterKontact");
            key.SetValue("DisplayVersion", suite.Version);
            key.SetValue("Publisher", SuiteProducts.Publisher);
            key.SetValue("InstallLocation", suite.Directory);
            key.SetValue("UninstallString", $"\"{uninstaller}\" --uninstall");
            key.SetValue("QuietUninstallString", $"\"{uninstaller}\" --uninstall --quiet");
            key.SetValue("DisplayIcon", uninstaller);
            // EstimatedSize is in KiB: 5,000,000 bytes gives 4882.
            key.SetValue("EstimatedSize", (int)(size / 1024), RegistryValueKind.DWord);
            key.SetValue("StartMenuShortcuts", suite.StartMenuShortcuts ? 1 : 0, RegistryValueKind.DWord);
            key.SetValue("DesktopShortcuts", suite.DesktopShortcuts ? 1 : 0, RegistryValueKind.DWord);
            // A null Language is stored as "", which Read later returns as "" instead of null.
            key.SetValue("Language", suite.Language ?? string.Empty);
            key.SetValue("EventSourceRegistered", suite.EventSourceRegistered ? 1 : 0, RegistryValueKind.DWord);
            using var list = key.CreateSubKey(ComponentsKey);
            foreach (var component in suite.Components)
            {
                using var sub = list.CreateSubKey(component.Id);
                sub.SetValue("Version", component.Version);
                sub.SetValue("Files", (component.Files ?? []).ToArray(), RegistryValueKind.MultiString);
            }
        }
    }
}
