/*
 * Installs, modifies and uninstalls the suite, taking every machine location from
 * InstallEnvironment. Install validates the request, waits for open programs, extracts every file
 * as a .new sibling, and then swaps them in. After that it deletes files the old version had and
 * the new one lacks, removes deselected products, and writes the registry entry, shortcuts, Path
 * and event sources. Uninstall removes the chosen products and rewrites or deletes the registry
 * entry, leaving Uninstall.exe alone while it is running. Fatal checks throw the SetupException
 * built by Fail, while IO, access and security failures are gathered as warnings in a Tally that
 * becomes the returned InstallOutcome.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using Microsoft.Win32;
using SuiteSetup.Core.Infrastructure;
using SuiteSetup.Core.Localization;
using SuiteSetup.Core.Packaging;

namespace SuiteSetup.Core.Install
{
    /// <summary>Installa, modifica e disinstalla la suite attraverso InstallEnvironment.</summary>
    public sealed class InstallEngine
    {
        /// <summary>Margine di spazio libero oltre a quello richiesto, come nel wizard.</summary>
        private const long SpaceMargin = 16L << 20;

        /// <summary>
        /// One total budget for Close: all asked programs share a single deadline before the ones
        /// still open are killed.
        /// </summary>
        private static readonly TimeSpan CloseTimeout = TimeSpan.FromSeconds(15);

        /// <summary>
        /// Null when no package is loaded; PackComponents then yields nothing, so InPack is false
        /// for every product and Install refuses any request before it reaches _pack!.
        /// </summary>
        private readonly PackReader? _pack;
        private readonly UninstallerSource _uninstaller;
        private readonly InstallEnvironment _env;
        private readonly SetupLog _log;

        public InstallEngine(PackReader? pack, UninstallerSource uninstaller, InstallEnvironment env, SetupLog log)
        {
            _pack = pack;
            _uninstaller = uninstaller;
            _env = env;
            _log = log;
        }

        /// <summary>Chiesto quando programmi aperti tengono i file; senza risposta vale Cancel.</summary>
        public Func<IReadOnlyList<RunningApp>, RunningAppsChoice>? OnRunningApps { get; set; }

        /// <summary>L'installazione nel registro, con i soli prodotti noti i cui file richiesti ci sono.</summary>
        public InstalledSuite? FindInstalled()
        {
            // FindAny reads the suite from the registry. The with-copy keeps only components whose
            // id is a known product and whose every RequiredFiles entry exists under
            // Directory\FolderName, so a product whose files are gone counts as not installed.
            var suite = SuiteRegistry.FindAny(_env);
            return suite == null ? null : suite with
            {
                Components = suite.Components.Where(c => SuiteProducts.Find(c.Id) is { } p
                    && p.RequiredFiles.All(f => File.Exists(Path.Combine(suite.Directory, p.FolderName, f)))).ToList(),
            };
        }

        /// <summary>
        /// True when the package has at least one component whose id matches the product, compared
        /// case-insensitively.
        /// </summary>
        public bool InPack(SuiteProduct p) => PackComponents(p).Any();

        /// <summary>
        /// Sum of the lengths of all the product's package components; zero when the product is not
        /// in the package.
        /// </summary>
        public long PackLength(SuiteProduct p) => PackComponents(p).Sum(c => c.Length);

        /// <summary>Lo spazio che serve: i componenti scelti più Uninstall.exe.</summary>
        public long RequiredBytes(IReadOnlyList<SuiteProduct> selection) => selection.Sum(PackLength) + _uninstaller.Length;

        /// <summary>Per un'installazione dell'utente, la chiave d'errore se la cartella sta in Programmi.</summary>
        public string? UserFolderError(string folder, bool maintenance)
        {
            // In manutenzione la cartella è quella già in uso.
            if (maintenance) return null;
            // The parent of the all-users default folder is taken as Program Files. A per-user
            // folder inside it or equal to it gets the error key, and an empty parent disables the
            // check.
            var programFiles = Path.GetDirectoryName(_env.DefaultDirectory(InstallScope.AllUsers));
            return !string.IsNullOrEmpty(programFiles) && InstallPaths.IsInsideOrEqual(folder, programFiles!)
                ? "path.err.userInProgramFiles"
                : null;
        }

        /// <summary>
        /// Throws SetupException for failed checks and OperationCanceledException when the
        /// running-programs prompt is refused or the token fires during extraction. After
        /// extraction nothing is cancellable, and per-file failures only become warnings in the
        /// outcome.
        /// </summary>
        public InstallOutcome Install(InstallRequest request, IProgress<InstallProgress>? progress = null, CancellationToken cancellation = default)
        {
            Report(progress, 0, Loc.T("progress.checking"));
            _log.Info($"Installazione: ambito {request.Scope}, cartella {request.Directory}, componenti {string.Join(", ", request.Components)}");

            // 1. Controlli.
            if (_env.NeedsElevation(request.Scope))
                throw Fail(SetupExitCode.NeedsElevation, Loc.T("err.needsElevation"));
            // Validate returns an error key or null; its out value is the folder every later step
            // uses instead of the raw request.Directory.
            var pathError = InstallPaths.Validate(request.Directory, out var dir);
            if (pathError != null)
                throw Fail(SetupExitCode.InvalidArguments, Loc.F(pathError, request.Directory));
            // Finds the first requested id that is not a known product or has nothing in the
            // package. Passing this means every selected product is in a non-null package.
            var unknown = request.Components.FirstOrDefault(id => SuiteProducts.Find(id) is not { } p || !InPack(p));
            if (unknown != null)
                throw Fail(SetupExitCode.InvalidArguments, Loc.F("err.componentNotInPackage", unknown));
            // Sorted maps the ids to products; an empty result, including a request with no
            // components, is refused here.
            var selection = SuiteProducts.Sorted(request.Components);
            if (selection.Count == 0)
                throw Fail(SetupExitCode.InvalidArguments, Loc.T("err.noComponents"));
            var installed = FindInstalled();
            // Changes are allowed only in place. An existing installation with another scope, or
            // in a folder that is not the same path, is refused with its folder in the message.
            if (installed != null && (installed.Scope != request.Scope || !InstallPaths.SamePath(installed.Directory, dir)))
                throw Fail(SetupExitCode.InvalidArguments, Loc.F("err.installedElsewhere", installed.Directory));
            var required = RequiredBytes(selection);
            // When FreeSpace gives no number, the check is skipped. Otherwise SpaceMargin adds 16L
            // << 20 = 16 MiB, so 100 MiB required needs at least 116 MiB free.
            if (_env.FreeSpace(dir) is long free && free < required + SpaceMargin)
                throw Fail(SetupExitCode.Failed, Loc.F("err.noSpace", Loc.FormatSize(required), Loc.FormatSize(free), dir));

            // 2. Programmi aperti, di quelli scelti e di quelli installati.
            var installedProducts = installed == null ? [] : SuiteProducts.Sorted(installed.Components.Select(c => c.Id));
            // New and already installed products are both checked, because Install overwrites the
            // first and may delete files of the second; Distinct lists each product once.
            WaitForRunningApps(dir, selection.Concat(installedProducts).Distinct());

            // 3. Estrazione accanto ai file, come <nome>.new; un errore o un annullamento lascia tutto com'era.
            var names = selection.ToDictionary(p => p.Id, _ => new List<string>());
            // staged holds final paths that exist only as path + .new at this point. names
            // gathers, per product, the file names extracted; they are recorded in the registry
            // and compared with the old list below.
            var staged = Extract(dir, selection, required, names, progress, cancellation);

            // 4. Da qui non si annulla più.
            Report(progress, 0.92, Loc.T("progress.finishing"));
            // Tally gathers what the remaining steps report; IO, access and security failures from
            // here on become warnings instead of undoing the install.
            var tally = new Tally();
            // Each staged .new replaces its target in extraction order, so Uninstall.exe, staged
            // last, is swapped in last.
            foreach (var target in staged)
                Replace(target, tally.Warnings);
            foreach (var product in selection)
            {
                var old = installed?.Find(product.Id)?.Files ?? [];
                // Files the previous install recorded for this product but this extraction did not
                // produce are deleted, compared case-insensitively; a product new to the folder
                // has an empty old list.
                foreach (var name in old.Except(names[product.Id], StringComparer.OrdinalIgnoreCase))
                    DeleteFile(Path.Combine(dir, product.FolderName, name), tally.Warnings);
            }

            // Products installed before but no longer selected are removed completely, with
            // removeData false, so their data folders are kept and reported.
            var removed = installedProducts.Except(selection).ToList();
            foreach (var product in removed)
                RemoveProduct(installed!, product, false, tally);

            // 5. La voce del registro.
            var registerEvents = request.Scope == InstallScope.AllUsers || _env.ElevatedProcess;
            // EventSourceRegistered stays true when an earlier install registered sources, even if
            // this run cannot register, but only while some selected product has an event source.
            // Each component's version comes from the package entry for the product's exe, falling
            // back to its first package component.
            var suite = new InstalledSuite
            {
                Directory = dir,
                Version = _pack!.SuiteVersion,
                Scope = request.Scope,
                StartMenuShortcuts = request.StartMenuShortcuts,
                DesktopShortcuts = request.DesktopShortcuts,
                Language = request.Language,
                EventSourceRegistered = (registerEvents || installed?.EventSourceRegistered == true) && selection.Any(p => p.EventSource != null),
                Components = selection.Select(p => new InstalledComponent(p.Id, (_pack.Find(p.Id, p.RelativeExePath) ?? PackComponents(p).First()).Version)
                {
                    // The exact names extracted now; the next install compares against them and
                    // RemoveProduct deletes them.
                    Files = names[p.Id],
                }).ToList(),
            };
            // Written only after every swap and removal, so the entry lists the names actually
            // extracted.
            SuiteRegistry.Write(_env, suite);
            _log.Info($"Voce del registro scritta: {suite.Version}, {suite.Scope}, {suite.Directory}");

            // 6. Collegamenti.
            UpdateShortcuts(suite, selection, tally.Warnings);

            // 7. Path.
            EditPath(request.Scope, selection.Where(p => p.AddFolderToPath).Select(p => Path.Combine(dir, p.FolderName)), []);

            // 8. Origine del Visualizzatore eventi.
            if (registerEvents)
            {
                // registerEvents is true for an all-users install or an elevated process;
                // otherwise no source is created here.
                foreach (var product in selection.Where(p => p.EventSource != null))
                {
                    Try(() =>
                    {
                        using var events = _env.OpenEventLogApplicationKey(true)!;
                        using var source = events.CreateSubKey(product.EventSource!);
                        // EventMessageFile points at EventLogMessages.dll in the directory of the
                        // running .NET runtime and is stored as REG_EXPAND_SZ.
                        source.SetValue("EventMessageFile", Path.Combine(RuntimeEnvironment.GetRuntimeDirectory(), "EventLogMessages.dll"), RegistryValueKind.ExpandString);
                        _log.Info($"Origine eventi {product.EventSource} registrata");
                    }, Loc.F("warn.eventSource", product.EventSource!), tally.Warnings);
                }
            }

            Report(progress, 1, Loc.T("progress.done"));
            _log.Info("Installazione completata" + (removed.Count > 0 ? "; rimossi: " + string.Join(", ", removed.Select(p => p.DisplayName)) : string.Empty));
            // The outcome lists the products removed because they were deselected; an install
            // never leaves the uninstaller pending.
            return tally.Outcome(removed, false);
        }

        /// <summary>
        /// Throws NotInstalled when FindInstalled finds nothing, and Cancelled when the
        /// running-programs prompt is refused; after that, failures only add warnings.
        /// </summary>
        public InstallOutcome Uninstall(UninstallRequest request, IProgress<InstallProgress>? progress = null)
        {
            Report(progress, 0, Loc.T("progress.checking"));
            var installed = FindInstalled() ?? throw Fail(SetupExitCode.NotInstalled, Loc.T("err.notInstalled"));
            // Without request.Components every installed product is removed. Requested ids that
            // are not installed are dropped by the Has filter.
            var products = SuiteProducts.Sorted((request.Components ?? installed.Components.Select(c => c.Id)).Where(installed.Has));
            _log.Info($"Disinstallazione di {string.Join(", ", products.Select(p => p.DisplayName))} da {installed.Directory}; dati: {(request.RemoveData ? "cancellati" : "tenuti")}");

            try
            {
                WaitForRunningApps(installed.Directory, products);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is turned into a SetupException with the Cancelled exit code here,
                // whereas Install lets OperationCanceledException reach its caller.
                throw Fail(SetupExitCode.Cancelled, Loc.T("uninstall.cancelled"));
            }

            var tally = new Tally();
            for (var i = 0; i < products.Count; i++)
            {
                // Removal progress spans 0 to 0.9. With 3 products, 0, 0.3 and 0.6 are reported
                // before each removal.
                Report(progress, 0.9 * i / products.Count, Loc.F("progress.removing", products[i].DisplayName));
                RemoveProduct(installed, products[i], request.RemoveData, tally);
            }

            Report(progress, 0.92, Loc.T("progress.finishing"));
            // Installed components not among products survive. If any remain, only the registry
            // entry is rewritten; otherwise the suite key, Start menu folder, Uninstall.exe and
            // install folder go.
            var remaining = installed.Components.Where(c => !products.Any(p => p.Id == c.Id)).ToList();
            var pending = false;
            if (remaining.Count > 0)
            {
                SuiteRegistry.Write(_env, installed with { Components = remaining });
                _log.Info("Voce del registro riscritta con: " + string.Join(", ", remaining.Select(c => c.Id)));
            }
            else
            {
                _env.DeleteSuiteKey(installed.Scope);
                _log.Info("Voce del registro tolta");
                // Deleted only if empty, so any shortcut that could not be deleted keeps the
                // folder.
                DeleteEmptyFolder(_env.StartMenuFolder(installed.Scope), tally.Warnings);
                var uninstaller = Path.Combine(installed.Directory, SuiteProducts.UninstallerName);
                // Il processo in corso, o quello che attende questo elevato, è quell'Uninstall.exe: lo
                // cancella SelfDelete dopo l'uscita.
                pending = InstallPaths.SamePath(_env.CurrentProcessPath, uninstaller)
                          || RunningApps.Find([(uninstaller, SuiteProducts.UninstallerName)]).Count > 0;
                // pending is true when this process is the installed Uninstall.exe or another
                // process runs it; then the file is kept and reported in the outcome, otherwise it
                // is deleted now.
                if (!pending)
                    DeleteFile(uninstaller, tally.Warnings);
                // The install folder goes only when nothing is left in it, so kept data folders or
                // a pending Uninstall.exe keep it.
                DeleteEmptyFolder(installed.Directory, tally.Warnings);
            }

            Report(progress, 1, Loc.T("progress.uninstallDone"));
            _log.Info("Disinstallazione completata");
            // Reports the products removed and whether Uninstall.exe still awaits deletion.
            return tally.Outcome(products, pending);
        }

        /// <summary>I prodotti di before che ora non sono più installati.</summary>
        public IReadOnlyList<SuiteProduct> RemovedSince(InstalledSuite before)
        {
            var now = FindInstalled();
            // A product of before counts as removed when the current scan lacks it, including when
            // nothing is installed anymore and now is null.
            return SuiteProducts.Sorted(before.Components.Select(c => c.Id)).Where(p => now?.Has(p.Id) != true).ToList();
        }

        /// <summary>Cancella i dati nell'area dell'utente; un messaggio per ogni cartella rimasta.</summary>
        public IReadOnlyList<string> DeleteUserData(IEnumerable<SuiteProduct> products)
        {
            // One warning per user-data folder that could not be deleted; folders that do not
            // exist are skipped silently.
            var errors = new List<string>();
            foreach (var product in products)
                DeleteFolder(Path.Combine(_env.LocalAppData, product.LocalDataFolder), errors);
            return errors;
        }

        /// <summary>
        /// A product may have several package components, matched by id case-insensitively; with no
        /// package the result is empty.
        /// </summary>
        private IEnumerable<PackComponent> PackComponents(SuiteProduct p) =>
            _pack?.Components.Where(c => string.Equals(c.Id, p.Id, StringComparison.OrdinalIgnoreCase)) ?? [];

        /// <summary>
        /// Loops until none of the products' executables is running. Each round asks OnRunningApps:
        /// Cancel or no handler throws OperationCanceledException, and Close asks the programs to
        /// exit and kills them at the deadline. Any other choice just scans again.
        /// </summary>
        private void WaitForRunningApps(string dir, IEnumerable<SuiteProduct> products)
        {
            // Each RelativePaths entry of each product is resolved under dir and paired with the
            // display name shown to the user.
            var targets = products.SelectMany(p => p.RelativePaths.Select(r => (Exe: Path.Combine(dir, r), App: p.DisplayName))).ToList();
            while (true)
            {
                var running = RunningApps.Find(targets);
                if (running.Count == 0) return;

                // With no handler the answer is Cancel, so files in use are never overwritten
                // unattended.
                var choice = OnRunningApps?.Invoke(running) ?? RunningAppsChoice.Cancel;
                _log.Info($"Programmi aperti: {string.Join(", ", running.Select(a => $"{a.DisplayName} (PID {a.ProcessId})"))}; scelta: {choice}");
                if (choice == RunningAppsChoice.Cancel)
                    throw new OperationCanceledException();
                if (choice == RunningAppsChoice.Close)
                    RunningApps.Close(running, CloseTimeout, _log);
            }
        }

        /// <summary>I file estratti come .new (il loro percorso finale), Uninstall.exe per ultimo.</summary>
        private List<string> Extract(string dir, IReadOnlyList<SuiteProduct> selection, double total, Dictionary<string, List<string>> names,
            IProgress<InstallProgress>? progress, CancellationToken cancellation)
        {
            // created records folders this call made, outermost first; staged records targets
            // whose .new may exist. Both are used to undo a failed extraction.
            var created = new List<string>();
            var staged = new List<string>();
            // Bytes of fully extracted components, the base for progress within the current one.
            long done = 0;
            try
            {
                foreach (var product in selection)
                {
                    var folder = Path.Combine(dir, product.FolderName);
                    CreateFolder(folder, created);
                    foreach (var component in PackComponents(product))
                    {
                        cancellation.ThrowIfCancellationRequested();
                        // NameInFolder returns null for a path outside the product folder; that
                        // counts as a corrupt package and rolls back like any other failure.
                        var name = ProgramFiles.NameInFolder(product, component.RelativePath)
                                   ?? throw new PackCorruptException($"Componente {component.Id}: {component.RelativePath} fuori dalla cartella {product.FolderName}");
                        var text = Loc.F("progress.extracting", name);
                        var start = done;
                        // Extraction maps to 0.02–0.90: fraction = 0.02 + 0.88 * bytes / total.
                        // With total 200 MB and 50 MB done, 0.02 + 0.88 * 0.25 = 0.24. Total
                        // includes Uninstall.exe, so components end slightly below 0.9.
                        Report(progress, 0.02 + 0.88 * start / total, text);
                        names[product.Id].Add(name);
                        var target = Path.Combine(folder, name);
                        // Added before writing starts, so a failure partway through still deletes
                        // the partial .new.
                        staged.Add(target);
                        // FileMode.Create overwrites a .new left by an earlier run; FileShare.None
                        // keeps others from opening it while it is written.
                        using (var output = new FileStream(target + ".new", FileMode.Create, FileAccess.Write, FileShare.None))
                            _pack!.Extract(component, output, bytes => Report(progress, 0.02 + 0.88 * (start + bytes) / total, text), cancellation);
                        done += component.Length;
                    }
                }

                cancellation.ThrowIfCancellationRequested();
                Report(progress, 0.9, Loc.F("progress.extracting", SuiteProducts.UninstallerName));
                var uninstaller = Path.Combine(dir, SuiteProducts.UninstallerName);
                // Uninstall.exe goes into the install root, not a product folder, and is always
                // the last staged entry.
                staged.Add(uninstaller);
                using (var output = new FileStream(uninstaller + ".new", FileMode.Create, FileAccess.Write, FileShare.None))
                    _uninstaller.CopyTo(output);
                _log.Info($"Estratti {staged.Count} file in {dir}");
                return staged;
            }
            catch (Exception ex)
            {
                // Any exception, cancellation included, deletes every .new written and then the
                // created folders. Cleanup warnings go to a throwaway list and the original
                // exception is rethrown.
                _log.Error("Estrazione interrotta: si torna come prima", ex);
                var ignored = new List<string>();
                foreach (var target in staged)
                    DeleteFile(target + ".new", ignored);
                // Reverse order removes inner folders before their parents; each goes only if
                // empty.
                for (var i = created.Count - 1; i >= 0; i--)
                    DeleteEmptyFolder(created[i], ignored);
                throw;
            }
        }

        /// <summary>Crea folder e le cartelle sopra che mancano, annotandole in ordine.</summary>
        private static void CreateFolder(string folder, List<string> created)
        {
            var missing = new Stack<string>();
            // Walks up from folder, pushing each level that does not exist, until it reaches an
            // existing one or the root.
            for (var f = folder; !string.IsNullOrEmpty(f) && !Directory.Exists(f); f = Path.GetDirectoryName(f))
                missing.Push(f);
            // A Stack enumerates last pushed first, so the outermost missing folder is created
            // first. For D:\A\B\C with only D:\ present, the order is D:\A, D:\A\B, D:\A\B\C.
            foreach (var f in missing)
            {
                Directory.CreateDirectory(f);
                created.Add(f);
            }
        }

        /// <summary>Il vecchio file diventa .old, il .new prende il suo posto, il .old si cancella.</summary>
        private void Replace(string target, List<string> warnings)
        {
            var old = target + ".old";
            if (File.Exists(target))
            {
                // An .old left by an earlier run is removed first, because File.Move fails when
                // the destination exists.
                if (File.Exists(old))
                    File.Delete(old);
                File.Move(target, old);
            }

            File.Move(target + ".new", target);
            // If deleting the .old fails, it stays with a warning; the new file is already in
            // place.
            DeleteFile(old, warnings);
        }

        /// <summary>File, collegamenti, Path, origine eventi, dati (solo con removeData) e cartella vuota di un prodotto.</summary>
        private void RemoveProduct(InstalledSuite installed, SuiteProduct product, bool removeData, Tally tally)
        {
            _log.Info($"Rimozione di {product.DisplayName}");
            var folder = Path.Combine(installed.Directory, product.FolderName);
            // Uses the file list recorded at install; without a registry component entry it falls
            // back to the product's RequiredFiles.
            foreach (var file in installed.Find(product.Id)?.Files ?? product.RequiredFiles)
                DeleteFile(Path.Combine(folder, file), tally.Warnings);
            // Every name in AllNames is removed from both the Start menu and the desktop of the
            // installation's scope.
            DeleteShortcuts(installed.Scope, product.AllNames, tally.Warnings);

            if (product.AddFolderToPath)
                EditPath(installed.Scope, [], [folder]);
            // Only when the registry says sources were registered. DeleteSubKeyTree with false
            // does not throw for a missing source, and a missing Application key is skipped by ?.
            if (installed.EventSourceRegistered && product.EventSource != null)
            {
                Try(() =>
                {
                    using var events = _env.OpenEventLogApplicationKey(true);
                    events?.DeleteSubKeyTree(product.EventSource, false);
                    _log.Info($"Origine eventi {product.EventSource} tolta");
                }, Loc.F("warn.eventSource", product.EventSource), tally.Warnings);
            }

            // The product's own data folder inside its program folder: deleted with removeData,
            // otherwise reported as kept.
            var data = Path.Combine(folder, SuiteProducts.DataFolderName);
            if (Directory.Exists(data))
            {
                if (removeData)
                    DeleteFolder(data, tally.Warnings);
                else
                    tally.KeptData.Add(data);
            }

            // In un processo elevato LocalAppData può essere di un altro account: lì non si tocca.
            var userData = Path.Combine(_env.LocalAppData, product.LocalDataFolder);
            // When elevated, nothing is deleted here; the product goes into LeftFor and the folder
            // into KeptUserData, so the caller sees them in the outcome.
            if (removeData && _env.ElevatedProcess)
            {
                tally.LeftFor.Add(product);
                tally.KeptUserData.Add(userData);
            }
            else if (removeData)
            {
                DeleteFolder(userData, tally.Warnings);
            }
            else if (Directory.Exists(userData))
            {
                // Without removeData, an existing user-data folder is only reported as kept.
                tally.KeptData.Add(userData);
            }

            // Removed only when empty, so a kept data folder keeps the product folder.
            DeleteEmptyFolder(folder, tally.Warnings);
        }

        private void UpdateShortcuts(InstalledSuite suite, IEnumerable<SuiteProduct> products, List<string> warnings)
        {
            var menu = _env.StartMenuFolder(suite.Scope);
            var desktop = _env.Desktop(suite.Scope);
            // Legacy Start menu folders of the scope are deleted whole before the current
            // shortcuts are written.
            foreach (var legacy in _env.LegacyStartMenuFolders(suite.Scope).Where(Directory.Exists))
                DeleteFolder(legacy, warnings);

            foreach (var product in products)
            {
                // Shortcuts under the product's other names go; the current name is handled below.
                DeleteShortcuts(suite.Scope, product.AllNames.Where(n => n != product.ShortcutName), warnings);

                var exe = Path.Combine(suite.Directory, product.FolderName, product.ExeName);
                // Each shortcut location is paired with the suite's choice for it: a shortcut is
                // written when wanted and deleted otherwise.
                foreach (var (folder, wanted) in new[] { (menu, suite.StartMenuShortcuts), (desktop, suite.DesktopShortcuts) })
                {
                    var link = Path.Combine(folder, product.ShortcutName + ".lnk");
                    if (!wanted)
                        DeleteFile(link, warnings);
                    else
                        Try(() =>
                        {
                            Directory.CreateDirectory(folder);
                            // The shortcut's working folder is the exe's own folder; the folder is
                            // created first, because it may not exist yet.
                            ShellLink.Write(link, exe, Path.GetDirectoryName(exe)!);
                        }, Loc.F("warn.shortcut", link), warnings);
                }
            }

            // With Start menu shortcuts off, the folder is usually empty by now and is removed.
            DeleteEmptyFolder(menu, warnings);
        }

        /// <summary>I collegamenti con quei nomi nel menu Start e sulla scrivania dell'ambito.</summary>
        private void DeleteShortcuts(InstallScope scope, IEnumerable<string> names, List<string> warnings)
        {
            foreach (var name in names)
            {
                DeleteFile(Path.Combine(_env.StartMenuFolder(scope), name + ".lnk"), warnings);
                DeleteFile(Path.Combine(_env.Desktop(scope), name + ".lnk"), warnings);
            }
        }

        /// <summary>Aggiunge e toglie cartelle dal valore Path dell'ambito, letto senza espandere.</summary>
        private void EditPath(InstallScope scope, IEnumerable<string> add, IReadOnlyList<string> remove)
        {
            using var key = _env.OpenEnvironmentKey(scope, true)!;
            // Read with DoNotExpandEnvironmentNames and written back as REG_EXPAND_SZ, so entries
            // such as %SystemRoot% keep their variables; empty entries from ";;" are dropped.
            var parts = (key.GetValue("Path", string.Empty, RegistryValueOptions.DoNotExpandEnvironmentNames) as string ?? string.Empty)
                .Split([';'], StringSplitOptions.RemoveEmptyEntries).ToList();
            // Comparison uses SamePath, and folders already present are not added again. With Path
            // A;B, removing B and adding C gives A;C.
            var changed = parts.RemoveAll(p => remove.Any(r => InstallPaths.SamePath(p, r))) > 0;
            foreach (var folder in add.ToList().Where(f => !parts.Any(p => InstallPaths.SamePath(p, f))))
            {
                parts.Add(folder);
                changed = true;
            }

            // Nothing is written or broadcast when no entry was removed or added.
            if (!changed) return;
            key.SetValue("Path", string.Join(";", parts), RegistryValueKind.ExpandString);
            _log.Info($"Path ({scope}) aggiornato: {string.Join(";", parts)}");
            _env.NotifyEnvironmentChanged();
        }

        private void DeleteFile(string file, List<string> warnings)
        {
            // A missing file is not a warning; only a failed delete is.
            if (File.Exists(file))
                Try(() => File.Delete(file), Loc.F("warn.fileNotDeleted", file), warnings);
        }

        private void DeleteFolder(string folder, List<string> warnings)
        {
            // Deletes the whole tree; a missing folder is skipped.
            if (Directory.Exists(folder))
                Try(() => Directory.Delete(folder, true), Loc.F("warn.folderNotDeleted", folder), warnings);
        }

        private void DeleteEmptyFolder(string folder, List<string> warnings)
        {
            // A folder with any file or subfolder is left without a warning.
            if (Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any())
                Try(() => Directory.Delete(folder), Loc.F("warn.folderNotDeleted", folder), warnings);
        }

        /// <summary>Un problema che non ferma l'operazione: avviso e riga nel log.</summary>
        private void Try(Action action, string warning, List<string> warnings)
        {
            // Only IO, access and security exceptions become warnings; any other exception
            // propagates and aborts the operation.
            try
            {
                action();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
            {
                _log.Warn($"Non riuscito: {ex.Message}");
                warnings.Add(warning);
            }
        }

        /// <summary>
        /// Logs and returns rather than throws, so callers write throw Fail(...) and the compiler
        /// sees the branch end.
        /// </summary>
        private SetupException Fail(SetupExitCode code, string message)
        {
            _log.Error($"Controllo non superato ({code}): {message}");
            return new SetupException(code, message);
        }

        private static void Report(IProgress<InstallProgress>? progress, double fraction, string text) =>
            progress?.Report(new InstallProgress(fraction, text));

        /// <summary>Quello che un'operazione raccoglie per InstallOutcome.</summary>
        private sealed class Tally
        {
            /// <summary>
            /// Warnings are non-fatal messages. KeptData holds data folders left in place, and
            /// KeptUserData holds user-data folders not touched in an elevated process. LeftFor
            /// lists the products those user-data folders belong to.
            /// </summary>
            public List<string> Warnings { get; } = [];
            public List<string> KeptData { get; } = [];
            public List<string> KeptUserData { get; } = [];
            public List<SuiteProduct> LeftFor { get; } = [];

            public InstallOutcome Outcome(IReadOnlyList<SuiteProduct> removed, bool pending) => new()
            {
                Removed = removed,
                Warnings = Warnings,
                UninstallerPending = pending,
                UserDataLeftFor = LeftFor,
                KeptDataFolders = KeptData,
                KeptUserDataFolders = KeptUserData,
            };
        }
    }
}
