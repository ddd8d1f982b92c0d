/*
 * Runs the setup program from start to exit code. It parses the command line, opens the log,
 * settles the UI language and opens the setup package. It then sends control to the install or the
 * uninstall flow. Each flow either shows a WPF window in a loop that reopens when the user
 * switches language, or drives the engine directly in silent and passive modes. The SetupExitCode
 * that comes back is handed to Shutdown as the process exit code. The fields _log and _quiet are
 * set inside Run and read by the error handlers, so errors raised before they are set are not
 * logged but are still shown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using SuiteSetup.App.Mvvm;
using SuiteSetup.App.ViewModels;
using SuiteSetup.App.Views;
using SuiteSetup.Core.Infrastructure;
using SuiteSetup.Core.Install;
using SuiteSetup.Core.Localization;
using SuiteSetup.Core.Packaging;

namespace SuiteSetup.App;

public partial class App : Application
{
    /// <summary>
    /// Null until Run creates it. Code that can run before that point uses _log?, and code that
    /// runs only afterwards uses _log!.
    /// </summary>
    private SetupLog? _log;
    /// <summary>
    /// Starts false, so a message box is shown for any failure that happens before Run reads the
    /// quiet flag from the command line, or from the raw arguments when parsing fails.
    /// </summary>
    private bool _quiet;

    /// <summary>
    /// Test only: when true, <c>OnStartup</c> returns before parsing the
    /// command line or touching the UI.
    /// </summary>
    internal static bool SkipStartupForTests { get; set; }

    /// <summary>Versione del programma di installazione (informazionale).</summary>
    public static string SetupVersion =>
        typeof(App).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion?.Split('+')[0] ?? "?";

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Tests set this to build the Application without running setup; returning here skips both
        // Run and Shutdown.
        if (SkipStartupForTests) return;
        // Hooked before Run, so exceptions raised on the dispatcher while a dialog's nested loop
        // is running are caught by OnUnhandledException.
        DispatcherUnhandledException += OnUnhandledException;

        SetupExitCode code;
        try
        {
            // Run returns a code for every expected outcome; only exceptions it lets through reach
            // this catch and become Failed.
            code = Run(e.Args);
        }
        catch (Exception ex)
        {
            _log?.Error("Errore imprevisto", ex);
            if (!_quiet)
                UiServices.ShowError(Loc.F("err.unexpected", ex.Message));
            code = SetupExitCode.Failed;
        }

        _log?.Info($"Fine, codice di uscita {(int)code} ({code})");
        // The enum's integer value is the process exit code that a silent caller reads; for
        // example, a cancelled language picker ends the process with Cancelled.
        Shutdown((int)code);
    }

    /// <summary>Percorso dell'eseguibile.</summary>
    private static string SelfPath =>
        System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName
        ?? typeof(App).Assembly.Location;

    /// <summary>
    /// The order of steps matters here. The log needs the parsed command line for its file, the
    /// language must be set before any localized message is shown, and the package is opened only
    /// after that, so its damage error appears translated.
    /// </summary>
    private SetupExitCode Run(string[] args)
    {
        SetupCommandLine cmd;
        try
        {
            cmd = SetupCommandLine.Parse(args);
        }
        catch (CommandLineException ex)
        {
            // Parsing failed, so neither a language nor the quiet flag is known. The system
            // language is used, and the raw arguments are scanned for quiet or q after stripping
            // any leading dashes or slashes, so '/Q' and '--quiet' both count.
            Loc.SetLanguage(Loc.SystemLanguage().Code);
            _quiet = args.Any(a => a.TrimStart('-', '/').Equals("quiet", StringComparison.OrdinalIgnoreCase)
                                || a.TrimStart('-', '/').Equals("q", StringComparison.OrdinalIgnoreCase));
            // No log file could be read from the arguments, so the log is built with null for its
            // file and the invalid arguments are still recorded.
            _log = new SetupLog(null);
            _log.StartSession(SetupVersion, args);
            _log.Error($"Argomenti non validi: {ex.Message}");
            if (!_quiet)
                UiServices.ShowError(ex.UserMessage + "\n\n" + Loc.T("args.seeHelp"));
            return SetupExitCode.InvalidArguments;
        }
        _quiet = cmd.Quiet;
        _log = new SetupLog(cmd.LogFile);
        _log.StartSession(SetupVersion, args);

        _log.Info($"Exe: {SelfPath}; DLL cercate solo in System32: {(SafeDllSearch.Applied ? "sì" : "no")}; diritti di amministratore: {(Elevation.IsElevated ? "sì" : "no")}");

        var env = cmd.CreateEnvironment();
        if (env.IsTest)
            _log.Info($"Ambiente di prova: registro HKCU\\{env.RegistryOverridePath}, collegamenti in {env.ShortcutsOverrideRoot}");

        // The language is chosen in this order: --lang from the command line, then the installed
        // suite's recorded language if Loc.Find recognizes it, and then, below, the system
        // language or the picker.
        var installed = SuiteRegistry.FindAny(env);
        var language = cmd.Language
            ?? Loc.Find(installed?.Language)?.Code;

        if (language is null)
        {
            // These modes must not stop on a dialog, so they take the system language: quiet,
            // passive, uninstall, help, and an instance relaunched with --elevated, which already
            // received --lang from its parent.
            if (cmd.Quiet || cmd.Passive || cmd.Uninstall || cmd.Help || cmd.Elevated)
            {
                language = Loc.SystemLanguage().Code;
            }
            else
            {
                var languageModel = new LanguageViewModel(null);
                var languageWindow = new LanguageWindow(languageModel);
                // If the picker is closed without confirming, or no code was chosen, the whole
                // setup is cancelled before anything else happens.
                if (languageWindow.ShowDialog() != true || languageModel.ChosenCode is null)
                {
                    _log.Info("Nessuna lingua scelta: installazione annullata");
                    return SetupExitCode.Cancelled;
                }
                language = languageModel.ChosenCode;
            }
        }

        Loc.SetLanguage(language);
        _log.Info($"Lingua: {Loc.CurrentCode}");

        // Help is handled after the language is set, so the window appears localized. In quiet
        // mode nothing is shown, and the result is still Success.
        if (cmd.Help)
        {
            if (!cmd.Quiet)
                new HelpWindow().ShowDialog();
            return SetupExitCode.Success;
        }

        SetupPackage package;
        try
        {
            package = SetupPackage.Open(SelfPath, cmd.PayloadFile);
        }
        catch (Exception ex) when (ex is PackCorruptException or IOException or UnauthorizedAccessException)
        {
            _log.Error("Pacchetto non leggibile", ex);
            Fail(Loc.T("err.packageDamaged"));
            // Corrupt, unreadable or access-denied packages end with a dedicated code rather than
            // the generic Failed; any other exception goes up to OnStartup.
            return SetupExitCode.PackageDamaged;
        }

        // The package is disposed at the end of this block, and the context built from it is used
        // only inside the block.
        using (package)
        {
            if (package.Pack is { } pack)
                _log.Info($"Pacchetto {pack.SuiteVersion}: " +
                          string.Join(", ", pack.Components.Select(c => $"{c.Id} {c.Version} {c.RelativePath} ({c.Length} byte)")));

            var ctx = new SetupContext(cmd, _log, env, package);

            // With no Pack, the uninstall flow runs even when --uninstall was not given.
            return cmd.Uninstall || package.Pack is null
                ? RunUninstall(ctx, args)
                : RunInstall(ctx);
        }
    }

    /// <summary>
    /// Install flow: GUI wizard (passive or not) or silent run.
    /// </summary>
    private SetupExitCode RunInstall(SetupContext ctx)
    {
        var cmd = ctx.CommandLine;

        // Each pass builds a fresh wizard. A non-null ChosenLanguage means the user asked to
        // switch language: Loc is switched and the wizard reopens with the previous view model as
        // carryOver. A null value means the wizard is finished, and its ExitCode is the result.
        if (!cmd.Quiet)
        {
            WizardViewModel? carryOver = null;
            while (true)
            {
                var viewModel = new WizardViewModel(ctx, cmd.Passive, carryOver);
                var window = new WizardWindow(viewModel);
                // Points MainWindow at each new window so it follows the reopened wizard.
                MainWindow = window;
                window.ShowDialog();

                if (viewModel.ChosenLanguage is null)
                    return viewModel.ExitCode;
                ChangeLanguage(viewModel.ChosenLanguage);
                carryOver = viewModel;
            }
        }

        var existing = ctx.Installed;
        // The silent path falls back in order: the command line, then the installed suite, then a
        // default. A quiet rerun over an existing install therefore keeps its scope and folder;
        // with no --scope and nothing installed, CurrentUser and that scope's default directory
        // are used.
        var scope = cmd.Scope ?? existing?.Scope ?? InstallScope.CurrentUser;

        // A fresh install's component ids are deduplicated case-insensitively. Start menu
        // shortcuts are turned off only by NoStartMenu, and otherwise the installed choice is
        // kept, defaulting to on; desktop shortcuts are added if requested or already present,
        // defaulting to off.
        var request = new InstallRequest
        {
            Scope = scope,
            Directory = cmd.Directory ?? existing?.Directory ?? ctx.Env.DefaultDirectory(scope),

            // A repair keeps what is installed, completed by its companions
            // found in the package; a fresh install takes the whole package.
            Components = cmd.Components
                         ?? existing?.Components.Select(c => c.Id)
                                      .WithCompanions(ctx.Engine.InPack)
                         ?? ctx.Package.Pack!.Components.Select(c => c.Id).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),

            StartMenuShortcuts = !cmd.NoStartMenu && (existing?.StartMenuShortcuts ?? true),
            DesktopShortcuts   = cmd.DesktopShortcuts || (existing?.DesktopShortcuts ?? false),
            Language           = Loc.CurrentCode
        };

        // A silent install cannot prompt about running applications, so the engine gets a fixed
        // answer instead of a dialog.
        ctx.Engine.OnRunningApps = QuietRunningApps(cmd);

        try
        {
            var outcome = ctx.Engine.Install(request);
            // Warnings are only logged; they leave the exit code at Success.
            foreach (var warning in outcome.Warnings)
                _log!.Warn(warning);
            return SetupExitCode.Success;
        }
        catch (SetupException ex)
        {
            // A SetupException carries its own exit code, an OperationCanceledException becomes
            // Cancelled, and any other exception reaches OnStartup and becomes Failed.
            return ex.Code;
        }
        catch (OperationCanceledException)
        {
            return SetupExitCode.Cancelled;
        }
    }

    private SetupExitCode RunUninstall(SetupContext ctx, string[] args)
    {
        var cmd = ctx.CommandLine;
        var installed = ctx.Installed;

        // Checked first, because every later step needs the installed suite's scope and directory.
        if (installed is null)
        {
            _log!.Error("Disinstallazione: la suite non risulta installata");
            Fail(Loc.T("err.notInstalled"));
            return SetupExitCode.NotInstalled;
        }

        if (ctx.Env.NeedsElevation(installed.Scope))
        {
            // Quiet mode cannot show the elevation prompt, and an instance already relaunched with
            // --elevated that still lacks rights must not relaunch again, so both end with
            // NeedsElevation.
            if (cmd.Quiet || cmd.Elevated)
            {
                _log!.Error("Disinstallazione per tutti gli utenti senza diritti di amministratore");
                Fail(Loc.T("err.needsElevation"));
                return SetupExitCode.NeedsElevation;
            }

            // The child receives the original arguments plus --elevated and --uninstall,
            // deduplicated case-insensitively. The current language is added unless an exact
            // --lang was given. For example, ['--passive'] becomes ['--passive', '--elevated',
            // '--uninstall', '--lang', code].
            var arguments = args.Concat(["--elevated", "--uninstall"])
                                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (!args.Any(a => a.Equals("--lang", StringComparison.OrdinalIgnoreCase)))
                arguments.AddRange(["--lang", Loc.CurrentCode]);

            _log!.Info("Riavvio con i diritti di amministratore per disinstallare");
            // True when the running executable is the installed Uninstall.exe, compared with
            // InstallPaths.SamePath rather than by plain string equality; RunElevated receives the
            // inverse.
            var selfDelete = InstallPaths.SamePath(SelfPath, Path.Combine(installed.Directory, "Uninstall.exe"));
            int? child = UiServices.RunElevated(arguments, !selfDelete, _log);
            // Null means the elevated process did not run, which is treated as a cancel. Any child
            // code other than UserDataLeftCode is passed through unchanged.
            if (child is null) return SetupExitCode.Cancelled;
            if (child != ElevatedUninstall.UserDataLeftCode)
                return (SetupExitCode)child.Value;

            // UserDataLeftCode means the elevated child left the per-user data for this unelevated
            // instance to delete.
            return DeleteUserDataAfterElevation(ctx, installed);
        }

        bool uninstallerPending;
        SetupExitCode result;

        // Quiet / passive.
        if (cmd.Quiet || cmd.Passive)
        {
            // Both quiet and passive run the engine directly; the components and the data removal
            // come only from the command line.
            ctx.Engine.OnRunningApps = QuietRunningApps(cmd);
            try
            {
                var outcome = ctx.Engine.Uninstall(new UninstallRequest
                {
                    Components = cmd.Components,
                    RemoveData = cmd.RemoveData
                });
                uninstallerPending = outcome.UninstallerPending;
                result = UninstallResult(cmd, outcome);
            }
            catch (SetupException ex)
            {
                return ex.Code;
            }
        }
        else
        {
            // GUI. "Cambia lingua" closes the window, which reopens in the new language.
            UninstallViewModel? carryOver = null;
            while (true)
            {
                var viewModel = new UninstallViewModel(ctx, carryOver);
                var window = new UninstallWindow(viewModel);
                MainWindow = window;
                window.ShowDialog();

                if (viewModel.ChosenLanguage is null)
                {
                    uninstallerPending = viewModel.UninstallerPending;
                    // A nonzero ExitCode, or a missing Outcome, is returned as is. Otherwise
                    // UninstallResult decides the code, for example turning it into
                    // UserDataLeftCode for an elevated instance.
                    result = viewModel.ExitCode != 0 || viewModel.Outcome is null
                        ? viewModel.ExitCode
                        : UninstallResult(cmd, viewModel.Outcome);
                    break;
                }

                ChangeLanguage(viewModel.ChosenLanguage);
                carryOver = viewModel;
            }
        }

        // This runs last, after every window has closed, because a running executable cannot
        // delete itself; removal of Uninstall.exe and its folder is handed to SelfDelete.Schedule.
        if (uninstallerPending)
        {
            // Moves the working directory out of the install folder so this process does not keep
            // it in use.
            Environment.CurrentDirectory = Environment.SystemDirectory;
            SelfDelete.Schedule(Path.Combine(installed.Directory, "Uninstall.exe"), installed.Directory, _log!);
        }

        return result;
    }

    /// <summary>
    /// Exit code of a quiet or interactive uninstall: 64 means the user data
    /// was left to the instance without administrator rights; user-data folders
    /// that could not be deleted are logged.
    /// </summary>
    private SetupExitCode UninstallResult(SetupCommandLine cmd, InstallOutcome outcome)
    {
        // The two logging branches exclude each other: when the data was handed to the unelevated
        // instance, KeptUserDataFolders is not reported.
        int code = ElevatedUninstall.ExitCode(cmd.Elevated, outcome);
        if (code == ElevatedUninstall.UserDataLeftCode)
        {
            _log!.Info("Dati nell'area dell'utente lasciati all'istanza senza diritti: " +
                       string.Join(", ", outcome.UserDataLeftFor.Select(p => p.DisplayName)));
        }
        else if (outcome.KeptUserDataFolders.Count > 0)
        {
            _log!.Warn("Dati nell'area dell'utente non cancellati (diritti di amministratore): " +
                       string.Join(", ", outcome.KeptUserDataFolders));
        }

        return (SetupExitCode)code;
    }

    /// <summary>
    /// After the elevated uninstall left the user data to this instance, deletes
    /// it with this account's rights.
    /// </summary>
    private SetupExitCode DeleteUserDataAfterElevation(SetupContext ctx, InstalledSuite before)
    {
        // The products are found by comparing against the suite as read before the relaunch, so
        // only what the elevated child removed has its per-user data deleted here.
        var products = ctx.Engine.RemovedSince(before);
        _log!.Info("Dati nell'area dell'utente da cancellare senza diritti: " +
                   string.Join(", ", products.Select(p => p.DisplayName)));

        var errors = ctx.Engine.DeleteUserData(products);
        foreach (var error in errors)
            _log.Warn(error);

        // Deletion errors do not change the Success code. Quiet mode never reaches this method,
        // because it fails earlier with NeedsElevation, so only passive mode has to suppress the
        // message.
        if (errors.Count > 0 && !ctx.CommandLine.Passive)
            UiServices.ShowError(string.Join("\n", errors));

        return SetupExitCode.Success;
    }

    /// <summary>
    /// In silent mode running applications are closed once when the command line
    /// asks for it; otherwise the operation is cancelled.
    /// </summary>
    private static Func<IReadOnlyList<RunningApp>, RunningAppsChoice> QuietRunningApps(SetupCommandLine cmd)
    {
        // Captured by the lambda and shared by all of its calls for one operation. The first
        // report answers Close when CloseApps is set, and every later report, or every report when
        // CloseApps is not set, answers Cancel, so a silent run cannot keep closing applications
        // that are still running.
        bool closed = false;
        return _ =>
        {
            if (cmd.CloseApps && !closed)
            {
                closed = true;
                return RunningAppsChoice.Close;
            }
            return RunningAppsChoice.Cancel;
        };
    }

    private void ChangeLanguage(string code)
    {
        Loc.SetLanguage(code);
        _log!.Info($"Lingua cambiata: {Loc.CurrentCode}");
    }

    /// <summary>
    /// Only the message is suppressed in quiet mode; callers still return their own exit code.
    /// </summary>
    private void Fail(string message)
    {
        if (!_quiet)
            UiServices.ShowError(message);
    }

    private void OnUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        _log?.Error("Errore non gestito nell'interfaccia", e.Exception);
        // Marking the exception handled keeps the application running, so the open dialog and the
        // exit-code flow carry on after the error is logged and shown.
        e.Handled = true;
        if (!_quiet)
            UiServices.ShowError(Loc.F("err.unexpected", e.Exception.Message));
    }
}
