/*
 * Builds a separate install environment for each test: a unique temp folder, a unique registry
 * subkey under the current user, redirected shortcut and local app data folders, a log file and a
 * placeholder setup.exe. Tests build packages with MakePack and open them with Open or Engine,
 * which keep each package so Dispose can close it. Requests and path helpers all point under Root,
 * so every file lands in the temp folder. Start runs a long-lived process from a chosen path so
 * code that looks for running programs has one to find. Dispose undoes everything and must run
 * once per instance.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using SuiteSetup.Core.Infrastructure;
using SuiteSetup.Core.Install;
using SuiteSetup.Core.Localization;
using SuiteSetup.Core.Packaging;
using Xunit;

// Loc è globale e il registro di Mono sta in file: un test alla volta.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SuiteSetup.Tests
{
    /// <summary>Cartella temporanea, registro di prova e pacchetti fatti con PackWriter; tutto tolto in Dispose.</summary>
    public sealed class TestSetup : IDisposable
    {
        private readonly List<IDisposable> _open = [];
        private readonly List<Process> _running = [];

        public TestSetup()
        {
            // Loc is global, so English is set here to keep message assertions stable whatever an
            // earlier test chose; Dispose resets it as well.
            Loc.SetLanguage("en");
            // A fresh GUID per instance keeps every test's files apart, even when a previous run
            // left a folder behind.
            Root = Path.Combine(Path.GetTempPath(), "suitesetup-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Root);
            RegistryPath = @"Software\SuiteSetupTests\" + Guid.NewGuid().ToString("N");
            // Must come after Root and RegistryPath are set, because MakeEnv reads both.
            Env = MakeEnv();
            Log = new SetupLog(Path.Combine(Root, "setup.log"));
            SetupExe = Path.Combine(Root, "setup.exe");
            // A placeholder of 3000 bytes, each byte the low 8 bits of its index, so the values 0
            // to 255 repeat; SetupPackage.Open receives it together with the pack.
            File.WriteAllBytes(SetupExe, Enumerable.Range(0, 3000).Select(i => (byte)i).ToArray());
        }

        public string Root { get; }
        public string RegistryPath { get; }
        public InstallEnvironment Env { get; }
        public SetupLog Log { get; }
        public string SetupExe { get; }
        public string Dir => Path.Combine(Root, "apps", "MasterKontact");

        /// <summary>Le opzioni con cui SetupCommandLine crea lo stesso ambiente di prova.</summary>
        public string[] TestArgs =>
        [
            "--registry-path", RegistryPath,
            "--shortcuts-dir", Path.Combine(Root, "shortcuts"),
            "--localappdata-dir", Path.Combine(Root, "localappdata"),
            "--log", Log.Path,
        ];

        /// <summary>
        /// Elevation is never required for all-users installs here, so tests can use that scope
        /// without admin rights; when freeSpace is null, the real DiskSpace.Available is used.
        /// </summary>
        public InstallEnvironment MakeEnv(bool elevated = false, string process = "", Func<string, long?>? freeSpace = null) => new()
        {
            RegistryOverridePath = RegistryPath,
            ShortcutsOverrideRoot = Path.Combine(Root, "shortcuts"),
            LocalAppDataOverride = Path.Combine(Root, "localappdata"),
            RequireElevationForAllUsers = false,
            ElevatedProcess = elevated,
            CurrentProcessPath = process,
            FreeSpace = freeSpace ?? DiskSpace.Available,
        };

        /// <summary>Un pacchetto con i file richiesti di ogni prodotto (id:versione) più gli extra dati.</summary>
        public string MakePack(string suiteVersion, string[] products, params string[] extraFiles)
        {
            var sources = new List<PackSource>();
            var folder = Path.Combine(Root, "src-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            foreach (var spec in products)
            {
                // Each spec is "id:version", e.g. "bacnet:1.0" gives id "bacnet" and version
                // "1.0"; a spec without a colon throws on index 1.
                var id = spec.Split(':')[0];
                var version = spec.Split(':')[1];
                var product = SuiteProducts.Find(id)!;
                // Extra files belong to a product when they start with its id and a slash;
                // "bacnet/readme.txt" adds "readme.txt" to bacnet, and the prefix is stripped.
                foreach (var name in product.RequiredFiles.Concat(extraFiles.Where(f => f.StartsWith(id + "/")).Select(f => f.Substring(id.Length + 1))))
                {
                    // The id prefix keeps products that share a file name from overwriting each
                    // other's source file.
                    var source = Path.Combine(folder, id + "-" + name);
                    // The content names product, version and file, so an update from 1.0 to 2.0
                    // produces different bytes.
                    File.WriteAllText(source, $"{id} {version} {name}");
                    sources.Add(new PackSource(id, version, product.FolderName + "\\" + name, source));
                }
            }

            var pack = Path.Combine(Root, "pack-" + Guid.NewGuid().ToString("N") + ".bin");
            // The stream is closed before the path is returned, so the pack can be opened again at
            // once.
            using (var output = File.Create(pack))
                PackWriter.Write(output, suiteVersion, sources);
            return pack;
        }

        public SetupPackage Open(string pack)
        {
            var package = SetupPackage.Open(SetupExe, pack);
            _open.Add(package);
            return package;
        }

        public InstallEngine Engine(string pack, InstallEnvironment? env = null)
        {
            var package = Open(pack);
            // Each call opens its own package, so two engines never share one; env falls back to
            // the default Env.
            return new InstallEngine(package.Pack, package.Uninstaller, env ?? Env, Log);
        }

        /// <summary>
        /// Always installs into Dir with Start Menu shortcuts and English; tests change other
        /// fields with a `with` expression.
        /// </summary>
        public InstallRequest Request(InstallScope scope, params string[] ids) => new()
        {
            Scope = scope,
            Directory = Dir,
            Components = ids,
            StartMenuShortcuts = true,
            Language = "en",
        };

        public string ProductFile(string id, string? name = null)
        {
            var product = SuiteProducts.Find(id)!;
            return Path.Combine(Dir, product.FolderName, name ?? product.ExeName);
        }

        public string StartMenuLink(InstallScope scope, string id) =>
            Path.Combine(Env.StartMenuFolder(scope), SuiteProducts.Find(id)!.ShortcutName + ".lnk");

        public string PathValue(InstallScope scope)
        {
            using var key = Env.OpenEnvironmentKey(scope, false);
            // The raw Path value is read without expanding variables; a missing key or value gives
            // "".
            return key?.GetValue("Path", "", RegistryValueOptions.DoNotExpandEnvironmentNames) as string ?? "";
        }

        /// <summary>Un programma aperto da exe (una copia di sleep); in Dispose si termina se ancora aperto.</summary>
        public Process Start(string exe)
        {
            // Overwriting lets the same path be started again; the copy sleeps 60 seconds, which
            // outlasts a test.
            File.Copy("/bin/sleep", exe, true);
            var process = Process.Start(new ProcessStartInfo(exe, "60") { UseShellExecute = false })!;
            _running.Add(process);
            // Gives the new process time to start before the test looks for running programs.
            Thread.Sleep(300);
            return process;
        }

        public void Dispose()
        {
            foreach (var item in _open)
                item.Dispose();
            // Only processes still running are killed, and each is waited for so its file can be
            // deleted below.
            foreach (var process in _running.Where(p => !p.HasExited))
            {
                process.Kill();
                process.WaitForExit();
            }
            // false means no error when a test never wrote to the registry.
            Registry.CurrentUser.DeleteSubKeyTree(RegistryPath, false);
            Directory.Delete(Root, true);
            Loc.SetLanguage("en");
        }
    }
}
